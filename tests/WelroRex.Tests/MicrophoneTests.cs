/*
 * Checks that MicCapture falls back to a factory-made shared capture when no direct device opens,
 * and that MicTest records through it to a WAV file with peak and RMS figures. SharedFactory is
 * static, so Dispose clears it to keep one test's factory out of the next.
 */
using NAudio.Wave;
using WelroRex.Core.Asr;

namespace WelroRex.Tests;

/// <summary>No capture device exists here, so the direct path fails and a test double stands for the shared device.</summary>
public sealed class MicrophoneTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose()
    {
        MicCapture.SharedFactory = null;
        _dir.Dispose();
    }

    private sealed class FakeSharedCapture : ISharedMicCapture
    {
        private Timer? _timer;
        public event Action<float[]>? Samples;
        public event Action<string>? Faulted;
        /// <summary>
        /// Every 25 ms the timer raises 800 samples alternating between +0.5 and -0.5, until Stop
        /// disposes it.
        /// </summary>
        public void Start() => _timer = new Timer(_ => Samples?.Invoke(Enumerable.Range(0, 800).Select(i => i % 2 == 0 ? 0.5f : -0.5f).ToArray()), null, 0, 25);
        public void Stop() => _timer?.Dispose();
        public void Dispose() { Stop(); Faulted = null; }
    }

    [Fact]
    public void WithoutADirectDeviceCaptureFallsBackToTheSharedFactory()
    {
        var asked = -2;
        MicCapture.SharedFactory = index => { asked = index; return new FakeSharedCapture(); };
        using var mic = new MicCapture(3);
        using var got = new ManualResetEventSlim();
        mic.Samples += _ => got.Set();
        mic.Start();
        Assert.True(mic.IsRunning);
        // The factory receives the device index that was given to MicCapture.
        Assert.Equal(3, asked);
        Assert.True(got.Wait(2000));

        MicCapture.SharedFactory = null;
        using var none = new MicCapture();
        string? fault = null;
        none.Faulted += message => fault = message;
        // With no factory set, Start fails: the capture is not running, and Faulted reports a
        // shared-mode message.
        none.Start();
        Assert.False(none.IsRunning);
        Assert.Contains("共享模式", fault);
    }

    [Fact]
    public void MicTestRecordsTenSecondsAndReportsPeakAndRms()
    {
        MicCapture.SharedFactory = _ => new FakeSharedCapture();
        using var test = new MicTest();
        using var done = new ManualResetEventSlim();
        (string Path, double Peak, double Rms) result = default;
        test.Done += (path, peak, rms) => { result = (path, peak, rms); done.Set(); };
        var file = _dir.File("试音.wav");
        test.Start(0, file);
        // The wait allows DurationMs plus five seconds of margin for the timer-driven samples.
        Assert.True(done.Wait(MicTest.DurationMs + 5000));

        Assert.Equal(file, result.Path);
        // A square wave of ±0.5 has both a peak and an RMS of 0.5.
        Assert.Equal(0.5, result.Peak, 3);
        Assert.Equal(0.5, result.Rms, 3);
        using var reader = new WaveFileReader(file);
        Assert.Equal(16000, reader.WaveFormat.SampleRate);
        Assert.True(reader.TotalTime >= TimeSpan.FromSeconds(3));
    }
}
