/*
 * Runs SherpaStreamingAsr, Agc and ModelLocator against model folders built in a temporary
 * directory. Audio goes in as 800-sample blocks counted at 0.05 s each. Events are collected into
 * a blocking queue, so each assertion waits for the next partial or segment.
 */
using System.Collections.Concurrent;
using WelroRex.Core.Asr;

namespace WelroRex.Tests;

public sealed class SpeechTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>A model folder of sparse files at the required sizes; the stand-in engine hears transcript.</summary>
    private string Model(string name, string? transcript = null, string? skip = null, long? encoderBytes = null)
    {
        var dir = Path.Combine(_dir.Path, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, min) in ModelLocator.Required)
        {
            if (file == skip) continue;
            using var stream = File.Create(Path.Combine(dir, file));
            // SetLength gives each file its minimum size without writing data; encoderBytes
            // replaces only the encoder file's size.
            stream.SetLength(file.StartsWith("encoder") && encoderBytes is { } bytes ? bytes : min);
        }
        if (transcript != null) File.WriteAllText(Path.Combine(dir, "transcript.txt"), transcript);
        return dir;
    }

    private static float[] Block(float level) => Enumerable.Range(0, 800).Select(i => i % 2 == 0 ? level : -level).ToArray();

    private static void Feed(SherpaStreamingAsr asr, float level, double seconds)
    {
        // One block per 0.05 s, so 0.5 s is 10 blocks and 1.0 s is 20.
        for (var i = 0; i < (int)Math.Round(seconds / 0.05); i++) asr.Feed(Block(level));
    }

    private static AsrSegment NextSegment(BlockingCollection<object> events)
    {
        while (events.TryTake(out var item, 5000)) if (item is AsrSegment segment) return segment;
        // Partials are skipped; five seconds without any event ends the wait with this exception.
        throw new TimeoutException("no segment");
    }

    [Fact]
    public void AudioGivesPartialsThenSegmentsCutByEndpointOrLength()
    {
        using var asr = new SherpaStreamingAsr(new SherpaAsrOptions { ModelDir = Model("m", "一二三四五六七八九十甲乙丙丁"), PartialGapS = 0 });
        var events = new BlockingCollection<object>();
        asr.Partial += text => events.Add(text);
        asr.Segment += segment => events.Add(segment);
        asr.Start();

        Feed(asr, 0.3f, 0.5);
        // Half a second of signal then a second of silence ends the utterance at an endpoint.
        Feed(asr, 0, 1.0);
        Assert.True(events.TryTake(out var first, 5000));
        Assert.IsType<string>(first);
        var spoken = NextSegment(events);
        Assert.Equal(("一二", "endpoint"), (spoken.Text, spoken.Reason));

        // Two seconds without a pause are cut for length, reported as 时长, and carry on through the
        // transcript.
        Feed(asr, 0.3f, 2.0);
        var cut = NextSegment(events);
        Assert.Equal("时长", cut.Reason);
        Assert.StartsWith("三四五六", cut.Text);

        asr.Stop();
        // Restarting begins a fresh stream, so the same opening text comes back.
        asr.Start();
        Feed(asr, 0.3f, 0.5);
        Feed(asr, 0, 1.0);
        Assert.Equal("一二", NextSegment(events).Text);
    }

    [Fact]
    public void ResetStreamDropsQueuedAudioAndAFullQueueDropsTheOldest()
    {
        using var asr = new SherpaStreamingAsr(new SherpaAsrOptions { ModelDir = Model("m", "一二三四五六七八九十") });
        var events = new BlockingCollection<object>();
        asr.Segment += segment => events.Add(segment);
        Feed(asr, 0.3f, 1.0);
        // Blocks fed before Start wait in the queue; ResetStream discards them, so the first
        // segment after Start is the opening text.
        asr.ResetStream();
        asr.Start();
        Feed(asr, 0.3f, 0.5);
        Feed(asr, 0, 1.0);
        Assert.Equal("一二", NextSegment(events).Text);

        using var small = new SherpaStreamingAsr(new SherpaAsrOptions { ModelDir = Model("s"), QueueCapacityBlocks = 3 });
        Feed(small, 0.3f, 0.25);
        // Five blocks go into a queue of three that is never started, so the two oldest are
        // dropped and three remain.
        Assert.Equal((2L, 3), (small.DroppedBlocks, small.PendingCount));
    }

    [Fact]
    public void StartFailsWithoutTokens()
    {
        using var asr = new SherpaStreamingAsr(new SherpaAsrOptions { ModelDir = Model("m", skip: "tokens.txt") });
        Assert.Throws<FileNotFoundException>(asr.Start);
    }

    [Fact]
    public void AgcDropsGainAtOnceRaisesItSlowlyAndHoldsItInSilence()
    {
        var agc = new Agc(target: 0.5, maxGain: 10, gate: 0.01, smooth: 0.5);
        float[] quiet = [0.25f, -0.25f];
        agc.Process(quiet);
        // From an initial gain of 1, level 0.25 asks for 0.5 / 0.25 = 2, and smoothing 0.5 moves
        // halfway to 1.5, giving 0.375.
        Assert.Equal(0.375f, quiet[0], 4);
        float[] loud = [1f, -1f];
        agc.Process(loud);
        // The louder input needs a gain of 0.5, applied at once, so the output is 0.5.
        Assert.Equal(0.5f, loud[0], 4);
        float[] silence = [0.005f];
        agc.Process(silence);
        // 0.005 is below the gate, so the gain holds at 0.5: 0.005 × 0.5 = 0.0025.
        Assert.Equal(0.0025f, silence[0], 5);
    }

    [Fact]
    public void ProbeChecksEveryFileAndItsSize()
    {
        Assert.True(ModelLocator.Probe(Model("ok")).Ok);
        var bad = ModelLocator.Probe(Model("bad", skip: "tokens.txt", encoderBytes: 20_000_000));
        Assert.False(bad.Ok);
        Assert.Contains("缺 tokens.txt", bad.Problems);
        // 20,000,000 bytes is 19.07 MiB, reported as 19.1MB.
        Assert.Contains(bad.Problems, p => p.StartsWith("encoder-epoch-99-avg-1.int8.onnx 只有 19.1MB"));
        Assert.Contains("不完整", bad.ErrorText);
    }

    [Fact]
    public void ResolveTakesTheFirstCompleteCandidateAndTheSmokeTestLoadsIt()
    {
        var complete = Model("env");
        var incomplete = Model("user", skip: "joiner-epoch-99-avg-1.int8.onnx");
        // The variable is process-wide, so its prior value is put back in finally.
        var saved = Environment.GetEnvironmentVariable("WELROREX_MODEL");
        try
        {
            // A complete folder named by WELROREX_MODEL wins over the folder passed in.
            Environment.SetEnvironmentVariable("WELROREX_MODEL", complete);
            Assert.Equal(complete, ModelLocator.Resolve(incomplete).Dir);
            Environment.SetEnvironmentVariable("WELROREX_MODEL", null);
            var probe = ModelLocator.Resolve(incomplete);
            // Without the variable, the incomplete folder is still returned but marked not Ok; a
            // folder that does not exist gives no Dir.
            Assert.Equal((incomplete, false), (probe.Dir, probe.Ok));
            Assert.Null(ModelLocator.Resolve(Path.Combine(_dir.Path, "none")).Dir);
        }
        finally { Environment.SetEnvironmentVariable("WELROREX_MODEL", saved); }

        Assert.True(ModelLocator.EngineSmokeTest(complete).Ok);
        var failed = ModelLocator.EngineSmokeTest(incomplete);
        Assert.False(failed.Ok);
        Assert.Contains("joiner", failed.Message);
    }
}
