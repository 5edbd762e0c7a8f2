/*
 * Locates a speech model directory. Candidates are walked in a fixed order, and each is probed for
 * four required files, each with a minimum byte size. Resolve returns the first complete
 * directory. Otherwise it returns the probe of the first existing but incomplete one, or an empty
 * probe whose Dir is null. EngineSmokeTest probes a directory and then starts and stops the
 * recognizer on it, reporting the outcome and the elapsed milliseconds.
 */
namespace WelroRex.Core.Asr;

public sealed class ModelProbe
{
    public string? Dir { get; init; }
    public IReadOnlyList<string> Problems { get; init; } = [];
    public bool Ok => Dir != null && Problems.Count == 0;
    /// <summary>
    /// Empty when Ok. A null Dir means no candidate directory existed, while a set Dir lists each
    /// file problem.
    /// </summary>
    public string ErrorText => Ok ? "" : Dir == null
        ? "语音模型文件缺失，请重新安装或检查 models 目录"
        : "语音模型文件不完整，请重新安装或检查 models 目录：" + string.Join("；", Problems);
}

public static class ModelLocator
{
    public static readonly string[] ModelNames = ["zipformer-zh-en-big-int8", "zipformer-zh-14M-int8", "zipformer-zh-en-small-int8"];
    /// <summary>
    /// A file smaller than its minimum is reported as too small, not as missing.
    /// </summary>
    public static readonly (string File, long MinBytes)[] Required =
    [
        ("encoder-epoch-99-avg-1.int8.onnx", 50_000_000),
        ("decoder-epoch-99-avg-1.int8.onnx", 5_000_000),
        ("joiner-epoch-99-avg-1.int8.onnx", 1_000_000),
        ("tokens.txt", 10_000)
    ];

    /// <summary>大模型 → 小模型 → 用户选的目录 → $WELROREX_MODEL → models/ 下任意子目录。</summary>
    public static IEnumerable<string> Candidates(string? userDir = null)
    {
        string baseDir = AppContext.BaseDirectory;
        foreach (string name in ModelNames) yield return Path.Combine(baseDir, "models", name);
        if (!string.IsNullOrWhiteSpace(userDir)) yield return userDir;
        string? env = Environment.GetEnvironmentVariable("WELROREX_MODEL");
        if (!string.IsNullOrWhiteSpace(env)) yield return env;
        string models = Path.Combine(baseDir, "models");
        // The final sweep skips subdirectories already yielded by name, comparing names
        // case-insensitively.
        if (Directory.Exists(models))
            foreach (string d in Directory.EnumerateDirectories(models))
                if (!ModelNames.Any(n => string.Equals(Path.GetFileName(d), n, StringComparison.OrdinalIgnoreCase)))
                    yield return d;
    }

    public static ModelProbe Probe(string dir)
    {
        List<string> problems = [];
        foreach ((string file, long min) in Required)
        {
            string p = Path.Combine(dir, file);
            if (!File.Exists(p)) { problems.Add("缺 " + file); continue; }
            long len;
            try { len = new FileInfo(p).Length; }
            catch (Exception ex) { problems.Add(file + " 读不到（" + ex.Message + "）"); continue; }
            // Sizes are shown in MB. Example: 50_000_000 / 1024 is 48828 in integer division, then
            // / 1024.0 gives 47.68, shown as 47.7.
            if (len < min) problems.Add($"{file} 只有 {len / 1024 / 1024.0:0.#}MB（应≥{min / 1024 / 1024.0:0.#}MB）");
        }
        return new ModelProbe { Dir = dir, Problems = problems };
    }

    /// <summary>按候选顺序返回第一个完整的模型目录；都不完整时返回第一个存在的目录的检查结果。</summary>
    public static ModelProbe Resolve(string? userDir = null)
    {
        ModelProbe? firstBad = null;
        foreach (string candidate in Candidates(userDir))
        {
            // Nonexistent candidates are skipped, so they never become firstBad.
            if (!Directory.Exists(candidate)) continue;
            ModelProbe p = Probe(candidate);
            if (p.Ok) return p;
            firstBad ??= p;
        }
        // The fallback probe has Dir null, so its ErrorText reports the model files as missing.
        return firstBad ?? new ModelProbe();
    }

    /// <summary>引擎冒烟：检查文件后加载模型并立即停止。返回(ok, message, loadMs)。</summary>
    public static (bool Ok, string Message, double LoadMs) EngineSmokeTest(string dir)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using SherpaStreamingAsr engine = new(new SherpaAsrOptions { ModelDir = dir });
            ModelProbe probe = Probe(dir);
            if (!probe.Ok) return (false, probe.ErrorText, sw.Elapsed.TotalMilliseconds);
            engine.Start();
            engine.Stop();
            return (true, "sherpa-onnx 初始化成功（int8 三件套 + tokens 全部加载）", sw.Elapsed.TotalMilliseconds);
        }
        catch (Exception ex) { return (false, "引擎初始化失败：" + ex.Message, sw.Elapsed.TotalMilliseconds); }
    }
}
