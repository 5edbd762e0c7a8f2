/*
 * Immutable record pairing recognized text with audio length, reason and time.
 */
namespace WelroRex.Core.Asr;

public sealed record AsrSegment(string Text, double AudioSeconds, string Reason, DateTimeOffset At);
