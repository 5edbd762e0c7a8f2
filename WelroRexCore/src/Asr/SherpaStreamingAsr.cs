/*
 * Streaming speech recognizer. Feed tags each audio block with the current epoch and queues it. A
 * single background thread takes blocks, discards those from an older epoch, and applies gain
 * control to a copy before feeding the sherpa-onnx stream and decoding it. It raises Partial when
 * the text changes, and cuts a Segment on an endpoint, elapsed duration, or character count,
 * replacing the stream after each cut. ResetStream bumps the epoch under the same lock used for
 * event delivery, so no event from an older epoch is raised after it returns. Stop cancels the
 * loop and releases native objects.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using SherpaOnnx;

namespace WelroRex.Core.Asr;

public sealed class SherpaAsrOptions
{
    public required string ModelDir { get; init; }
    public int NumThreads { get; init; } = 1;
    public int SampleRate { get; init; } = 16000;
    /// <summary>端点规则：尾部静音秒数 / 最长句长秒数。</summary>
    public float Rule1Silence { get; init; } = 0.9f;
    /// <summary>
    /// Both values are passed to sherpa-onnx as its endpoint rules.
    /// </summary>
    public float Rule3Len { get; init; } = 15f;
    /// <summary>
    /// Forced cuts: a segment is closed once ForceCutS seconds of audio have accumulated or its
    /// text reaches ForceCutChars characters, even without an endpoint.
    /// </summary>
    public float ForceCutS { get; init; } = 1.6f;
    public int ForceCutChars { get; init; } = 18;
    /// <summary>
    /// Minimum wall-clock seconds between two Partial events.
    /// </summary>
    public double PartialGapS { get; init; } = 0.05;
    /// <summary>队列容量按音频块计数。</summary>
    public int QueueCapacityBlocks { get; init; } = 200;
}

/// <summary>流式 zipformer（sherpa-onnx）。音频块进队列 → 专线程唯一 AcceptWaveform/Decode。</summary>
public sealed class SherpaStreamingAsr : ISpeechRecognizer
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

    private OnlineRecognizer? _recognizer;
    private OnlineStream? _stream;
    private readonly SherpaAsrOptions _opt;
    private Thread? _loop;
    private CancellationTokenSource? _cts;
    private BlockingCollection<(long Epoch, float[] Samples)> _queue;
    private long _streamEpoch;
    private readonly object _deliveryLock = new();
    private double _segS;
    private readonly Agc _agc = new(0.45, 60, 0.0003, 0.85);
    /// <summary>最近 64 段定稿。</summary>
    private readonly ConcurrentQueue<AsrSegment> _recent = new();
    /// <summary>
    /// A separate counter tracks the queue length so _recent can be trimmed to 64 entries.
    /// </summary>
    private int _recentCount;
    private string _lastPartial = "";
    private double _lastPartialTs;
    /// <summary>
    /// The tiny starting value keeps Rtf from dividing by zero before any audio is decoded.
    /// </summary>
    private double _audioS = 1e-9, _decodeS;
    private readonly object _statLock = new();
    /// <summary>
    /// Incremented with Interlocked by Feed whenever an old block is evicted.
    /// </summary>
    public long DroppedBlocks;

    public long StreamEpoch => Interlocked.Read(ref _streamEpoch);

    public void ResetStream()
    {
        // The loop checks the epoch and raises events inside this same lock. Once this returns, no
        // Partial or Segment from the earlier epoch can still be delivered.
        lock (_deliveryLock) Interlocked.Increment(ref _streamEpoch);
    }

    /// <summary>非 ASCII 路径解析：先 GetShortPathNameW，退回 ASCII 目录联接。</summary>
    internal static string EffectiveModelDir(string dir)
    {
        // A path that is all ASCII is used unchanged.
        if (dir.All(c => c < 128)) return dir;
        StringBuilder sb = new(1024);
        uint n = GetShortPathNameW(dir, sb, (uint)sb.Capacity);
        // A result of zero means failure, and a result of at least the buffer size means the
        // buffer was too small. Only a fitting, all-ASCII short path is used.
        if (n > 0 && n < sb.Capacity)
        {
            string s = sb.ToString(0, (int)n);
            if (s.All(c => c < 128)) return s;
        }
        string full = Path.GetFullPath(dir).Replace('/', '\\');
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(full))).Substring(0, 8);
        // The link name comes from the first 8 hex digits of the SHA-1 of the full path, so the
        // same model directory reuses the same junction.
        string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroRex", "model-link-" + hash);
        try
        {
            // A junction is made only if the link does not already expose tokens.txt. Paths
            // containing a quote or a percent sign are not passed to the cmd command line.
            if (!File.Exists(Path.Combine(link, "tokens.txt")) && full.IndexOfAny(new[] { '"', '%' }) < 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(link!)!);
                // Any existing link directory is deleted before mklink runs.
                if (Directory.Exists(link)) Directory.Delete(link, true);
                ProcessStartInfo psi = new("cmd.exe", $"/c mklink /J \"{link}\" \"{full}\"") { CreateNoWindow = true, UseShellExecute = false };
                using Process? proc = Process.Start(psi); proc?.WaitForExit(5000);
            }
            // The link is used only if tokens.txt is reachable through it. Otherwise, and on any
            // exception, the original directory is returned.
            if (File.Exists(Path.Combine(link, "tokens.txt"))) return link;
        }
        catch { }
        return dir;
    }

    public event Action<string>? Partial;
    public event Action<AsrSegment>? Segment;
    public event Action<string>? Faulted;
    public double Rtf { get { lock (_statLock) return _decodeS / _audioS; } }
    public int PendingCount => _queue.Count;

    public SherpaStreamingAsr(SherpaAsrOptions opt)
    {
        _opt = opt;
        _queue = new(opt.QueueCapacityBlocks);
    }

    public void Start()
    {
        // Calling Start again while a recognizer exists does nothing.
        if (_recognizer != null) return;
        // A queue completed by an earlier Stop is replaced, so a restarted loop has audio to read.
        if (_queue.IsAddingCompleted) _queue = new(_opt.QueueCapacityBlocks);
        string dir = EffectiveModelDir(_opt.ModelDir);
        string tokens = Path.Combine(dir, "tokens.txt");
        // Unlike decode errors, a missing tokens file is thrown from Start rather than raised
        // through Faulted.
        if (!File.Exists(tokens)) throw new FileNotFoundException("模型目录不完整（缺 tokens.txt）。当前: " + dir);
        OnlineRecognizerConfig config = new()
        {
            FeatConfig = new FeatureConfig { SampleRate = _opt.SampleRate },
            ModelConfig = new OnlineModelConfig
            {
                Transducer = new OnlineTransducerModelConfig
                {
                    Encoder = Path.Combine(dir, "encoder-epoch-99-avg-1.int8.onnx"),
                    Decoder = Path.Combine(dir, "decoder-epoch-99-avg-1.int8.onnx"),
                    Joiner = Path.Combine(dir, "joiner-epoch-99-avg-1.int8.onnx")
                },
                Tokens = tokens, NumThreads = _opt.NumThreads, Debug = 0
            },
            DecodingMethod = "greedy_search",
            EnableEndpoint = 1,
            Rule1MinTrailingSilence = _opt.Rule1Silence,
            Rule3MinUtteranceLength = _opt.Rule3Len
        };
        _recognizer = new OnlineRecognizer(config);
        _cts = new CancellationTokenSource();
        _stream = _recognizer.CreateStream();
        _loop = new Thread(Loop) { IsBackground = true, Name = "yeiban-asr-decode" };
        _loop.Start();
    }

    /// <summary>任意线程可调；音频块进队列（不直接碰 sherpa）。队列满时丢最旧块给新块腾位；丢块计数。</summary>
    public void Feed(float[] samples16kMono)
    {
        // The epoch is captured at feed time, so blocks fed before a ResetStream are skipped by
        // the loop.
        var item = (StreamEpoch, samples16kMono);
        // When the queue is full, the oldest block is removed and counted, then the add is
        // retried. Example: with capacity 200, feeding block 201 evicts block 1.
        while (!_queue.TryAdd(item))
        {
            if (!_queue.TryTake(out _)) break;
            Interlocked.Increment(ref DroppedBlocks);
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _queue.CompleteAdding(); }
        catch { }
        // Cancelling and completing the queue end GetConsumingEnumerable. Join waits up to 1.5 s
        // before the stream and recognizer are disposed.
        _loop?.Join(1500);
        _stream?.Dispose(); _stream = null;
        _recognizer?.Dispose(); _recognizer = null;
        _cts?.Dispose(); _cts = null;
    }

    public void Dispose() => Stop();

    private void Loop()
    {
        Stopwatch wall = Stopwatch.StartNew();
        Stopwatch decode = new();
        long epoch = StreamEpoch;
        try
        {
            foreach ((long itemEpoch, float[] samples) in _queue.GetConsumingEnumerable(_cts!.Token))
            {
                if (itemEpoch != StreamEpoch) continue; // 已作废的音频直接丢弃
                // The first block of a new epoch discards all stream and partial state, so no text
                // carries over.
                if (epoch != itemEpoch)
                {
                    // 新一代音频 → 新建 stream
                    _stream!.Dispose();
                    _stream = _recognizer!.CreateStream();
                    _segS = 0; _lastPartial = ""; _lastPartialTs = 0;
                    epoch = itemEpoch;
                }
                decode.Restart();
                // Gain control works on a copy, leaving the caller's array untouched.
                float[] samplesCopy = (float[])samples.Clone();
                _agc.Process(samplesCopy);
                _stream!.AcceptWaveform(_opt.SampleRate, samplesCopy);
                while (_recognizer!.IsReady(_stream)) _recognizer.Decode(_stream);
                double nowS = wall.Elapsed.TotalSeconds;
                // Example: an 800-sample block adds 0.05 s of audio, and if decoding took 0.01 s,
                // Rtf is 0.2.
                lock (_statLock) { _audioS += (double)samplesCopy.Length / _opt.SampleRate; _decodeS += decode.Elapsed.TotalSeconds; }

                string cur = _recognizer.GetResult(_stream).Text.Trim();
                // A partial is raised only when it is non-empty, differs from the last one, and at
                // least PartialGapS seconds have passed since the last one.
                if (cur.Length > 0 && cur != _lastPartial && nowS - _lastPartialTs >= _opt.PartialGapS)
                {
                    _lastPartial = cur; _lastPartialTs = nowS;
                    lock (_deliveryLock)
                    {
                        if (itemEpoch == StreamEpoch) SafeRaise(Partial, cur);
                    }
                }

                // The checks are ordered endpoint, then duration, then characters, and the chosen
                // tag is stored in the segment. _segS excludes the current block because it is
                // added only after this check.
                string? cutTag = _recognizer.IsEndpoint(_stream) ? "endpoint"
                                 : _segS >= _opt.ForceCutS ? "时长"
                                 : cur.Length >= _opt.ForceCutChars ? "字数"
                                 : null;
                if (cutTag != null)
                {
                    // A cut with empty text emits no segment, but the stream is still replaced.
                    if (cur.Length > 0)
                    {
                        AsrSegment seg = new(cur, _segS, cutTag, DateTimeOffset.Now);
                        _recent.Enqueue(seg);
                        // Keeps at most 64 recent segments by dropping the oldest one.
                        if (Interlocked.Increment(ref _recentCount) > 64 && _recent.TryDequeue(out _)) Interlocked.Decrement(ref _recentCount);
                        lock (_deliveryLock)
                        {
                            if (itemEpoch == StreamEpoch) SafeRaise(Segment, seg);
                        }
                    }
                    _stream.Dispose();
                    _stream = _recognizer.CreateStream();
                    _segS = 0; _lastPartial = "";
                }
                // After a cut, the duration count restarts at the current block's length.
                _segS += (double)samplesCopy.Length / _opt.SampleRate;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { SafeRaise(Faulted, "ASR 解码线程异常: " + ex.Message); }
    }

    private void SafeRaise<T>(Action<T>? handler, T arg)
    {
        // Listener exceptions are swallowed so they cannot end the decode thread.
        try { handler?.Invoke(arg); }
        catch { } // 监听方异常不回传线程
    }
}
