/*
 * Keeps at most one reading position and raises Changed when it is captured or cleared.
 */
namespace WelroRex.Core.Questions;

public sealed record ReadingPosition(long ScriptId, long Revision, int Line, int K, double DocumentSteps, double ScrollFraction, bool AutoScroll, bool WasRunning, string Excerpt);

public sealed class ReadingBookmark
{
    public ReadingPosition? Current { get; private set; }
    public event Action? Changed;
    public bool Capture(ReadingPosition position)
    {
        // Refuses to overwrite an existing bookmark, and rejects a non-positive script id or a
        // negative Line or K.
        if (Current != null || position is not { ScriptId: > 0, Line: >= 0, K: >= 0 }) return false;
        Current = position;
        Changed?.Invoke();
        return true;
    }
    /// <summary>
    /// Returns the bookmark only when both the script id and the revision match.
    /// </summary>
    public ReadingPosition? ForContext(long scriptId, long revision) => Current is { } p && p.ScriptId == scriptId && p.Revision == revision ? p : null;
    public void Clear()
    {
        if (Current == null) return;
        Current = null;
        Changed?.Invoke();
    }
}
