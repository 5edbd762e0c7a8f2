// Stand-in for the sherpa-onnx streaming speech engine, which cannot run here (no native engine,
// no model). It recognizes nothing: it checks that the model files named in the configuration
// exist, then "hears" the UTF-8 text of transcript.txt beside tokens.txt (none: it hears nothing).
// While it is fed audio above a silence floor it reveals that text at a fixed rate, continuing
// across streams; a stream reaches its endpoint after Rule1MinTrailingSilence seconds of quiet
// that follow text, or once it holds Rule3MinUtteranceLength seconds of audio.
using System.Text;

namespace SherpaOnnx;

public class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
}

public class OnlineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public class OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public int Debug { get; set; }
}

public class OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; set; } = new();
    public OnlineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public int EnableEndpoint { get; set; }
    public float Rule1MinTrailingSilence { get; set; } = 2.4f;
    public float Rule3MinUtteranceLength { get; set; } = 20f;
}

public sealed class OnlineRecognizerResult(string text)
{
    public string Text { get; } = text;
}

public sealed class OnlineRecognizer : IDisposable
{
    /// <summary>Characters revealed per second of audio above the floor.</summary>
    public const double CharactersPerSecond = 4;
    /// <summary>Block RMS at or below this counts as quiet.</summary>
    public const double SilenceFloor = 0.01;

    private readonly OnlineRecognizerConfig _config;
    private readonly string _transcript;
    private int _cursor;

    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        foreach (var file in new[] { model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens })
            if (!File.Exists(file)) throw new FileNotFoundException("Failed to load model file: " + file, file);
        _config = config;
        var transcript = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(model.Tokens))!, "transcript.txt");
        _transcript = File.Exists(transcript) ? File.ReadAllText(transcript, Encoding.UTF8).Trim() : "";
    }

    public OnlineStream CreateStream() => new(_cursor);

    public bool IsReady(OnlineStream stream) => stream.Queued.Count > 0;

    public void Decode(OnlineStream stream)
    {
        var (rate, samples) = stream.Queued.Dequeue();
        double seconds = (double)samples.Length / rate, sum = 0;
        foreach (var s in samples) sum += (double)s * s;
        stream.Seconds += seconds;
        if (samples.Length > 0 && Math.Sqrt(sum / samples.Length) > SilenceFloor)
        {
            stream.Voiced += seconds;
            stream.Quiet = 0;
            var end = Math.Min(_transcript.Length, stream.Start + (int)(stream.Voiced * CharactersPerSecond + 1e-6));
            stream.Text = _transcript[stream.Start..Math.Max(stream.Start, end)];
            _cursor = Math.Max(_cursor, end);
        }
        else stream.Quiet += seconds;
    }

    public OnlineRecognizerResult GetResult(OnlineStream stream) => new(stream.Text);

    public bool IsEndpoint(OnlineStream stream) => _config.EnableEndpoint != 0
        && ((stream.Text.Length > 0 && stream.Quiet >= _config.Rule1MinTrailingSilence)
            || stream.Seconds >= _config.Rule3MinUtteranceLength);

    public void Dispose() { }
}

public sealed class OnlineStream : IDisposable
{
    internal OnlineStream(int start) => Start = start;
    internal readonly Queue<(int Rate, float[] Samples)> Queued = new();
    internal int Start;
    internal double Seconds, Voiced, Quiet;
    internal string Text = "";

    public void AcceptWaveform(int sampleRate, float[] samples) => Queued.Enqueue((sampleRate, samples));

    public void Dispose() { }
}
