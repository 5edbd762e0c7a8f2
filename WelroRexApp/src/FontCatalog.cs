/*
 * Locates the fonts shipped in the app's Fonts folder, builds a composite WPF font family from
 * them, and verifies the bundle at startup. The composite family sends Latin, general punctuation
 * and currency ranges to Inter and every other code point to Noto Sans CJK SC. The static
 * constructor fixes the folder URI that the composite maps and the Cn and En families all use.
 * Verification first checks every file against the SHA-256 manifest. It then loads each required
 * weight and throws once with every problem found.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace WelroRex.App;

/// <summary>
/// 全局字体目录：以**复合字体族**实现——Inter 覆盖拉丁/常用标点/货币符，Noto Sans CJK SC 覆盖其余码位。
///
/// 复合族通过 WPF 的 <c>FontFamilyMap</c> 实现：按码段选择 FamilyName 来源，
/// 因此使用**文件目录 URI**（<c>file:///…/Fonts/#Inter</c>）定位随包字体。
/// </summary>
public static class FontCatalog
{
    public const string CnFamily = "Noto Sans CJK SC",
                        EnFamily = "Inter";
    public static readonly string FontDirUri;
    public static readonly FontFamily Cn, En;

    /// <summary>全局 UI 族：Inter 覆盖拉丁/常用标点/货币符，其余码位交 Noto Sans CJK SC。</summary>
    public static FontFamily Ui => (FontFamily)Application.Current.Resources["font.ui"];

    static FontCatalog()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Fonts");
        FontDirUri = new Uri(dir + Path.DirectorySeparatorChar).AbsoluteUri;
        Cn = new FontFamily(FontDirUri + "#" + CnFamily);
        En = new FontFamily(FontDirUri + "#" + EnFamily);
    }

    /// <summary>在 Application.Resources 中创建复合族。</summary>
    public static void BuildCompositeUi()
        => Application.Current.Resources["font.ui"] = CreateComposite();

    public static FontFamily CreateComposite()
    {
        var f = new FontFamily();
        var maps = f.FamilyMaps;
        var inter = FontDirUri + "#" + EnFamily;
        maps.Add(new FontFamilyMap { Unicode = "0000-024F", Target = inter });  // 拉丁基本+扩展
        maps.Add(new FontFamilyMap { Unicode = "1E00-1EFF", Target = inter });  // 拉丁扩展附加
        maps.Add(new FontFamilyMap { Unicode = "2000-206F", Target = inter });  // 常用标点（— … ‘ ’ “ ” · 等）
        maps.Add(new FontFamilyMap { Unicode = "20A0-20CF", Target = inter });  // 货币符
        // This map has no Unicode range, so it covers every code point that the four Inter ranges
        // above leave out.
        maps.Add(new FontFamilyMap { Target = FontDirUri + "#" + CnFamily });   // 余下码位：Noto Sans CJK SC
        return f;
    }

    /// <summary>随包闭环：真正从文件**加载**本地族，所需字重均存在才通过；任一缺失即 fail-fast。</summary>
    public static void Verify()
    {
        // 完整性：每个随包字体与清单（校验值）一致
        VerifyProvenance();

        // Runs after the manifest check, so a tampered or missing file fails on its hash before
        // any font is loaded.
        VerifyCore(Cn, En);
    }

    /// <summary>
    /// 闭环核心。
    /// 关键：用名称查族并不可靠；必须实际加载 GlyphTypeface 才算真有该字重。
    /// </summary>
    public static void VerifyCore(FontFamily cnFamily, FontFamily enFamily)
    {
        // fail-fast 前置：先确认随包字体目录存在、有产物（否则是环境问题而非回退）
        try
        {
            var fontOut = Path.Combine(AppContext.BaseDirectory, "Fonts");
            // Only InvalidOperationException leaves this try. Any other error while probing the
            // folder is swallowed, and the weight checks still run.
            if (!Directory.Exists(fontOut) || Directory.GetFiles(fontOut, "*.ttf").Length + Directory.GetFiles(fontOut, "*.otf").Length == 0)
                throw new InvalidOperationException($"随包字体目录缺失（{fontOut} 下没有 TTF/OTF）——发布包不完整，禁止回退系统字体");
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception) { }

        // Problems are collected across both families so a single exception reports every missing
        // weight.
        var problems = new List<string>();
        CheckWeights(cnFamily, CnFamily, [FontWeights.Regular, FontWeights.Medium, FontWeights.Bold], problems, "中文");
        CheckWeights(enFamily, EnFamily, [FontWeights.Regular, FontWeights.Medium, FontWeights.SemiBold, FontWeights.Bold], problems, "英文/数字");
        if (problems.Count > 0)
            throw new InvalidOperationException($"随包字体缺失或不完整（产品约束：禁止回退系统字体）——{string.Join("；", problems)}");
        RunLog.Write($"字体校验通过：Noto Sans CJK SC(3字重) + Inter(4字重)，SIL OFL 1.1，官方原件随包");
    }

    static void CheckWeights(FontFamily family, string expect, FontWeight[] weights, List<string> problems, string label)
    {
        try
        {
            // With no resolvable family name, one problem is recorded and the per-weight checks
            // are skipped.
            if (family.FamilyNames.Count == 0) { problems.Add($"{label}「{expect}」无法从随包资源解析"); return; }
            foreach (var w in weights)
            {
                var tf = new Typeface(family, FontStyles.Normal, w, FontStretches.Normal);
                // A weight passes only if a glyph typeface actually loads and one of its family
                // names starts with the expected name. If that typeface came from another family,
                // the name does not match and the weight counts as missing.
                if (tf.TryGetGlyphTypeface(out var gt) && gt.FamilyNames.Values.Any(v => v.StartsWith(expect, StringComparison.Ordinal)))
                    continue;   // 这个字重真有本地字形文件（非系统族回退）
                problems.Add($"{label}「{expect}」缺字重 {w}");
            }
        }
        catch (Exception ex) { problems.Add($"{label}「{expect}」加载异常：{ex.Message}"); }
    }

    /// <summary>把随包字体与清单做完整性核验（SHA-256），防止包内替换/遗漏。</summary>
    static void VerifyProvenance()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Fonts");
        // A missing manifest makes the read throw, and a missing "files" array makes GetProperty
        // throw. Either way verification stops.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "provenance.json")));
        foreach (var f in doc.RootElement.GetProperty("files").EnumerateArray())
        {
            var file = f.GetProperty("file").GetString()!;
            // Rejects entries with directory parts; "sub/x.ttf" yields "x.ttf", which differs, so
            // reads stay inside Fonts.
            if (Path.GetFileName(file) != file) throw new InvalidOperationException($"字体清单包含无效文件名：{file}");
            using var fs = File.OpenRead(Path.Combine(dir, file));
            var sha = Convert.ToHexString(SHA256.HashData(fs));
            // ToHexString returns uppercase hex, so the comparison ignores case to accept
            // lowercase manifest values.
            if (!sha.Equals(f.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"字体文件与已核验的官方原件不一致（SHA-256 不符）: {file}");
        }
    }

    /// <summary>启动初始化：提前触发 Window 类型的静态构造</summary>
    public static void InstallAsDefault()
    {
        // Only forces Window's static constructor to run now.
        RuntimeHelpers.RunClassConstructor(typeof(Window).TypeHandle);
    }
}
