/*
 * Declares the contracts for a streaming speech recognizer that is fed 16 kHz mono float samples,
 * and for a shared microphone source that pushes samples to its subscribers.
 */
namespace WelroRex.Core.Asr;

/// <summary>语音识别器：接收 16k 单声道采样，发出中间结果、分段结果与错误；Rtf 为实时率。</summary>
public interface ISpeechRecognizer : IDisposable
{
    public const double RtfBudget = 0.15;
    event Action<string> Partial;
    event Action<AsrSegment> Segment;
    event Action<string> Faulted;
    void Start(); void Stop();
    void Feed(float[] samples16kMono);
    double Rtf { get; }
}

/// <summary>共享麦克风采集：通过 Samples 事件向订阅方推送采样。</summary>
public interface ISharedMicCapture : IDisposable { event Action<float[]> Samples; event Action<string> Faulted; void Start(); void Stop(); }
