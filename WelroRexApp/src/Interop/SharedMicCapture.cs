/*
 * Records a microphone through WASAPI in shared mode and delivers the audio as 16 kHz mono float
 * chunks through the Samples event, reporting errors through Faulted. Start picks the endpoint:
 * the console default for a negative index, or otherwise the single active endpoint whose name
 * prefix-matches the WaveIn product name at that index. It then chains a buffer, an optional
 * stereo downmix and a resampler. Each DataAvailable callback feeds bytes into the buffer and
 * drains the resampler. Stop and Dispose release the capture, the device and the enumerator.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WelroRex.Core.Asr;

namespace WelroRex.App.Interop;

internal sealed class SharedMicCapture(int index) : ISharedMicCapture, IDisposable
{
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private WasapiCapture? _capture;
    private BufferedWaveProvider? _buffer;
    private ISampleProvider? _resampler;
    public event Action<float[]>? Samples;
    public event Action<string>? Faulted;

    public void Start()
    {
        _enumerator = new MMDeviceEnumerator();
        if (index < 0) _device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        else
        {
            var capabilities = WaveInEvent.GetCapabilities(index);
            var name = capabilities.ProductName;
            var matches = _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Where(d => d.FriendlyName.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(d.FriendlyName, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Zero or several matching endpoints abort Start instead of recording from a guessed
            // device.
            if (matches.Length != 1) throw new InvalidOperationException("无法唯一对应所选麦克风，请检查设备名称");
            _device = matches[0];
        }
        _capture = new WasapiCapture(_device) { ShareMode = AudioClientShareMode.Shared };
        // With ReadFully false, reads return only what is buffered, so the drain loop below ends
        // once the buffer runs dry.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat) { ReadFully = false, BufferDuration = TimeSpan.FromSeconds(2) };
        ISampleProvider source = _buffer.ToSampleProvider();
        if (source.WaveFormat.Channels == 2) source = new StereoToMonoSampleProvider(source) { LeftVolume = 0.5f, RightVolume = 0.5f };
        // Formats with more than two channels pass the downmix step unchanged and are rejected
        // here.
        if (source.WaveFormat.Channels != 1) throw new InvalidOperationException("共享设备不支持单声道或双声道采集");
        _resampler = new WdlResamplingSampleProvider(source, 16000);
        _capture.DataAvailable += (_, e) =>
        {
            try
            {
                _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                // 3200 samples is 0.2 seconds of 16 kHz mono audio.
                var output = new float[3200];
                int count;
                while ((count = _resampler.Read(output, 0, output.Length)) > 0) Samples?.Invoke(output[..count]);
            }
            catch (Exception exception) { Faulted?.Invoke("共享采集异常: " + exception.Message); }
        };
        _capture.RecordingStopped += (_, e) => { if (e.Exception != null) Faulted?.Invoke("共享采集停止: " + e.Exception.Message); };
        try { _capture.StartRecording(); }
        catch (System.Runtime.InteropServices.COMException exception) when (exception.HResult == NAudio.CoreAudioApi.Interfaces.AudioClientErrorCode.DeviceInUse)
        {
            throw new InvalidOperationException("麦克风被其他软件独占，请关闭该设备的独占模式并重启占用软件后重试", exception);
        }
        RunLog.Write("MME不可用，已使用WASAPI共享模式: " + _device.FriendlyName);
    }

    public void Stop() => Dispose();
    public void Dispose()
    {
        // The finally block releases the resources even when StopRecording throws.
        try { _capture?.StopRecording(); }
        finally { _capture?.Dispose(); _capture = null; _device?.Dispose(); _device = null; _enumerator?.Dispose(); _enumerator = null; }
    }
}
