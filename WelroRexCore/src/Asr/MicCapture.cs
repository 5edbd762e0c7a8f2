/*
 * MicCapture opens a waveIn device at 16 kHz, 16-bit mono. It converts each buffer to floats and
 * raises Samples. If opening the device directly throws, it falls back to a shared capture from
 * SharedFactory and forwards that capture's Samples and Faulted events. Start reports failures
 * through Faulted instead of throwing, and Faulted is also raised when the device stops while
 * recording. MicTest drives a MicCapture for ten seconds, writing each block to a WAV file while
 * tracking peak and RMS. A lock stops the audio thread from writing while the writer is being
 * disposed.
 */
using NAudio.Wave;

namespace WelroRex.Core.Asr;

/// <summary>16k/单声道/16bit 麦克风采集；专用模式。onData 在音频线程回调（含静音帧，VAD 是消费者的事）。</summary>
public sealed class MicCapture : IDisposable
{
    private WaveInEvent? _waveIn;
    private ISharedMicCapture? _shared;
    private volatile bool _running;
    private readonly int _deviceIndex;

    /// <summary>直连设备启动失败时改用的共享采集工厂。</summary>
    public static Func<int, ISharedMicCapture>? SharedFactory { get; set; }

    public bool IsRunning => _running;
    public event Action<float[]>? Samples;
    public event Action<string>? Faulted;

    public static List<(int Index, string Name)> ListDevices()
    {
        List<(int, string)> list = [];
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            WaveInCapabilities c = WaveInEvent.GetCapabilities(i);
            list.Add((i, c.ProductName));
        }
        return list;
    }

    public MicCapture(int deviceIndex = 0) => _deviceIndex = deviceIndex;

    public void Start()
    {
        if (_running) return;
        // 50 ms buffers at 16 kHz mono 16-bit hold 800 samples, or 1600 bytes.
        _waveIn = new WaveInEvent { DeviceNumber = _deviceIndex, WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50, NumberOfBuffers = 3 };
        _waveIn.DataAvailable += OnData;
        // The local copy lets the handler tell whether the event belongs to the current device.
        // After Stop nulls _waveIn, or a restart replaces it, a late RecordingStopped is ignored.
        WaveInEvent recording = _waveIn;
        _waveIn.RecordingStopped += (_, e) =>
        {
            if (!_running || !ReferenceEquals(recording, _waveIn)) return;
            _running = false;
            Faulted?.Invoke("输入设备已停止，请检查连接后重新开始：" + e.Exception?.Message);
        };
        try
        {
            _waveIn.StartRecording();
        }
        catch (Exception directFault)
        {
            // The failed device is torn down before the fallback. _running is still false at this
            // point.
            Stop();
            try
            {
                if (SharedFactory == null) throw new InvalidOperationException("共享采集不可用");
                _shared = SharedFactory(_deviceIndex);
                _shared.Samples += s => Samples?.Invoke(s);
                _shared.Faulted += m => Faulted?.Invoke(m);
                _shared.Start();
                _running = true;
            }
            catch (Exception sharedFault)
            {
                // Clears any partly started shared capture. The error text then carries both the
                // direct and the shared failure messages.
                Stop();
                Faulted?.Invoke("采集启动失败: " + directFault.Message + "；共享模式: " + sharedFault.Message);
            }
            return;
        }
        _running = true;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Drops blocks from a device instance that has since been replaced or stopped.
        if (!_running || sender != _waveIn) return;
        int n = e.BytesRecorded / 2;
        float[] f = new float[n];
        // Each pair of bytes is read as one Int16 and divided by 32768, so -32768 maps to -1.0 and
        // 32767 to about 0.99997.
        for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
        Samples?.Invoke(f);
    }

    public void Stop()
    {
        // Cleared first so OnData and the RecordingStopped handler ignore anything raised during
        // teardown.
        _running = false;
        try { _shared?.Dispose(); } catch { }
        _shared = null;
        // The field is nulled before StopRecording, so the RecordingStopped handler's
        // ReferenceEquals check fails and no fault is reported for an intentional stop.
        WaveInEvent? w = _waveIn; _waveIn = null;
        try { w?.StopRecording(); } catch { }
        try { w?.Dispose(); } catch { }
    }

    public void Dispose() => Stop();
}

/// <summary>10s 自检录音：采集 → 计时 → 落盘 WAV；到时自停。</summary>
public sealed class MicTest : IDisposable
{
    public const int DurationMs = 10000;
    private MicCapture? _capture;
    private NAudio.Wave.WaveFileWriter? _writer;
    private readonly object _writerLock = new();
    private readonly System.Diagnostics.Stopwatch _sw = new();
    private volatile bool _running;
    private double _peak, _sumSq;
    private long _n;
    private string _outPath = "";

    public event Action<double>? Level;                 // RMS
    public event Action<string, double, double>? Done;  // 路径、峰值、RMS
    public event Action<string>? Faulted;
    public int ElapsedMs => _running ? (int)_sw.ElapsedMilliseconds : 0;
    public bool Running => _running;

    public void Start(int deviceIndex, string outPath)
    {
        if (_running) return;
        _outPath = outPath;
        _capture = new MicCapture(deviceIndex);
        _writer = new NAudio.Wave.WaveFileWriter(outPath, new NAudio.Wave.WaveFormat(16000, 16, 1));
        _peak = 0; _sumSq = 0; _n = 0;
        _capture.Samples += OnData;
        // A capture fault ends the test and is forwarded only while the test is running. Faults
        // arriving after Stop has cleared _running are ignored.
        _capture.Faulted += m => { if (!_running) return; Stop(); Faulted?.Invoke(m); };
        _sw.Restart();
        // Set before the capture starts so the first blocks are written. A start failure in
        // MicCapture arrives through the Faulted handler above.
        _running = true;
        try { _capture.Start(); }
        catch (Exception ex) { Stop(); Faulted?.Invoke("自检启动失败: " + ex.Message); }
    }

    private void OnData(float[] samples)
    {
        lock (_writerLock)
        {
            // Checked inside the lock, so once Cleanup has disposed the writer, a late block is
            // dropped instead of written.
            if (!_running || _writer == null) return;
            _writer.WriteSamples(samples, 0, samples.Length);
        }
        int n = samples.Length;
        double sumSq = 0;
        foreach (float s in samples)
        {
            sumSq += (double)s * s;
            if (Math.Abs(s) > _peak) _peak = Math.Abs(s);
        }
        _sumSq += sumSq;
        _n += n;
        // The RMS is per block, and Math.Max avoids dividing by zero on an empty block. Example:
        // 800 samples all at 0.5 give 0.5.
        Level?.Invoke(Math.Sqrt(sumSq / Math.Max(n, 1)));
        // Time is checked only when a block arrives, so Done fires with the first block at or
        // after 10000 ms. If no blocks arrive, the test does not end by itself.
        if (_sw.ElapsedMilliseconds >= DurationMs)
        {
            double rms = _n > 0 ? Math.Sqrt(_sumSq / _n) : 0;
            string path = _outPath;
            // Cleared before Cleanup so a later Stop is a no-op and Done is raised once.
            _running = false;
            Cleanup();
            Done?.Invoke(path, _peak, rms);
        }
    }

    public void Stop() { if (!_running) return; _running = false; Cleanup(); }

    private void Cleanup()
    {
        try { _capture?.Dispose(); } catch { }
        _capture = null;
        // Under the lock so a block being written on the audio thread finishes first.
        lock (_writerLock)
        {
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }
        _sw.Reset();
    }

    public void Dispose() => Stop();
}
