/*
 * Scores how alike two tokens from ScriptText.Tokenize sound. Tok2Pys turns a token into a sorted
 * set of readings. PySim scores a pair of readings through RawSim. TokSim keeps the best score
 * over all reading pairs, and RoughTok folds a token into one merged reading. Readings and pair
 * scores are memoised in two thread-safe caches, and each cache is wiped as a whole once it passes
 * CacheCap entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TinyPinyin;

namespace WelroRex.Core.Align;

/// <summary>
/// 中文发音近似：token → 候选拼音集，拼音两两相似度（0-1，连续值，不硬判）。
/// 拼音字典查询仅依赖 PinyinHelper.GetPinyin(char)，多音字另查 Polyphone 表。
/// </summary>
public static class PinyinRes {
    /// <summary>
    /// Two-letter initials come before z, c and s because SplitPy takes the first prefix that
    /// matches, so "zhang" splits as (zh, ang), not (z, hang).
    /// </summary>
    static readonly string[] Initials = new[] { "zh","ch","sh","b","p","m","f","d","t","n","l","g","k","h","j","q","x","r","z","c","s","y","w" };
    /// <summary>
    /// Each pair of near initials maps to one shared key, so zh and z both compare as z.
    /// </summary>
    static readonly Dictionary<string, string> ConsEq = new() { ["zh"]="z",["ch"]="c",["sh"]="s",["l"]="n",["f"]="h" };
    /// <summary>
    /// Near finals fold a trailing ng into n, so ang and an both compare as an.
    /// </summary>
    static readonly Dictionary<string, string> VowelEq = new() { ["ing"]="in",["eng"]="en",["ang"]="an",["iang"]="ian",["uang"]="uan",["ueng"]="uen",["ong"]="on",["iong"]="ion" };
    /// <summary>
    /// These readings are merged with the dictionary reading in a set, so repeated readings
    /// collapse into one.
    /// </summary>
    static readonly Dictionary<char, string[]> Polyphone = new() { ['了']=new[]{"le","liao"},['还']=new[]{"hai","huan"},['得']=new[]{"de","dei"},['地']=new[]{"de","di"},
        ['都']=new[]{"dou","du"},['长']=new[]{"chang","zhang"},['重']=new[]{"zhong","chong"},['传']=new[]{"chuan","zhuan"},['行']=new[]{"xing","hang"},['数']=new[]{"shu","shu"},
        ['系']=new[]{"xi","ji"},['落']=new[]{"luo","la"},['切']=new[]{"qie","qie"},['为']=new[]{"wei","wei"},['说']=new[]{"shuo","shui"},['干']=new[]{"gan","gan"},
        ['发']=new[]{"fa","fa"},['解']=new[]{"jie","xie"},['薄']=new[]{"bao","bo"},['差']=new[]{"cha","chai"} };
    static readonly ConcurrentDictionary<string, string[]> PysCache = new();
    static readonly ConcurrentDictionary<string, double> SimCache = new();
    const int CacheCap=100_000;
    /// <summary>
    /// This clears the whole cache rather than evicting single entries. The count check and the
    /// later add are separate steps, so concurrent callers can push the count past the cap before
    /// the next check.
    /// </summary>
    static void GuardCache<TK,TV>(ConcurrentDictionary<TK,TV> d) where TK:notnull { if(d.Count>CacheCap) d.Clear(); }

    /// <summary>
    /// token -> 可能读音集（按序号序排序）：数字 token → "#num:值"，字母串 token → "#w:串"；
    /// 中文字符 → 多音字表读音 + 字典读音的并集。字典无结果（空或 UNKNOWN）时以 token 本身为读音。
    /// 例：Tok2Pys("了")=["le","liao"]。
    /// </summary>
    public static string[] Tok2Pys(string tok) {
        GuardCache(PysCache);
        return PysCache.GetOrAdd(tok, t => {
            if (t.Length == 0) return new[] { t };
            // The marker prefixes come from ScriptText.Tokenize, and the text after a marker
            // becomes one tagged reading that RawSim handles apart from pinyin.
            if (t[0] == '\x02') return new[] { "#num:" + t[1..] };     // 数字 token → #num:N
            if (t[0] == '\x04') return new[] { "#w:" + t[1..] };        // 字母串 token → #w:串
            var pys = new HashSet<string>();
            if (Polyphone.TryGetValue(t[0], out var ps)) foreach (var p in ps) pys.Add(p);
            var s = PinyinHelper.GetPinyin(t[0]);
            // A character the dictionary does not know reads as the token itself, so it still
            // scores 1 against an identical token.
            if (string.IsNullOrEmpty(s) || s=="UNKNOWN") pys.Add(t); else pys.Add(s.ToLowerInvariant());
            // The ordinal sort keeps pys[0] and the order of readings the same on every call.
            var arr=pys.ToArray(); Array.Sort(arr, StringComparer.Ordinal); return arr;
        });
    }

    static (string C, string V) SplitPy(string py) {
        foreach (var c in Initials) if (py.StartsWith(c, StringComparison.Ordinal)) return (c, py[c.Length..]);
        return ("", py);
    }
    /// <summary>
    /// The initial and the final are merged through the near tables, so "zhang" becomes "zan";
    /// tagged readings pass through unchanged.
    /// </summary>
    static string RoughOne(string py) { if(py.Length>0&&py[0]=='#') return py; var (c, v) = SplitPy(py); return (ConsEq.GetValueOrDefault(c,c))+(VowelEq.GetValueOrDefault(v,v)); }
    /// <summary>token 的粗化读音（声母、韵母按近似表归并）：多读音时取粗化结果中序号序最小者。</summary>
    public static string RoughTok(string tok) { var pys = Tok2Pys(tok); var best = RoughOne(pys[0]); for (var i = 1; i < pys.Length; i++) { var r = RoughOne(pys[i]); if (string.CompareOrdinal(r, best) < 0) best = r; } return best; }
    /// <summary>单读音相似度（0-1，带缓存）：全等 1 / 声母近+韵母近 0.85 / 声母近+韵母同 0.8 / 声母同+韵母近 0.72 /
    /// 声母近 0.55 / 声母同 0.42 / 韵母同 0.35 / 韵母近 0.28 / 其余 0.05。</summary>
    public static double PySim(string a, string b) { GuardCache(SimCache); return SimCache.GetOrAdd(a + "\x01" + b, _ => RawSim(a, b)); }
    internal static double RawSim(string a, string b) { // 纯相似值（不写缓存）
        if (a == b) return 1;
        // Numbers are parsed with the invariant culture, so "#num:12" and "#num:12.0" score 1
        // while 12 and 13 score 0.25.
        if(a[0]=='#'||b[0]=='#') return (a.StartsWith("#num:", StringComparison.Ordinal)&&b.StartsWith("#num:", StringComparison.Ordinal)) ? ((double.TryParse(a[5..],NumberStyles.Float,CultureInfo.InvariantCulture,out var x)&&double.TryParse(b[5..],NumberStyles.Float,CultureInfo.InvariantCulture,out var y)&&Math.Abs(x-y)<1e-9) ? 1.0 : 0.25) : 0.05; // 两个数字：数值相等 1，否则 0.25；其他带标记读音 0.05
        var (ca, va) = SplitPy(a); var (cb, vb) = SplitPy(b);
        // Two empty initials also count as near, so syllables without an initial share the
        // consonant credit.
        var consEq = ConsEq.GetValueOrDefault(ca,ca)==ConsEq.GetValueOrDefault(cb,cb);
        var vowEq = VowelEq.GetValueOrDefault(va,va)==VowelEq.GetValueOrDefault(vb,vb);
        if (consEq && vowEq) return 0.85; // 声母近 + 韵母近
        if (consEq && va == vb) return 0.8; // 声母近 + 韵母同
        if (ca == cb && vowEq) return 0.72; // 声母同 + 韵母近
        if (consEq) return 0.55;            // 声母近
        if (ca == cb) return 0.42;           // 声母同
        // Example: "ba" and "da" have initials that are not near but the same final, so they score
        // 0.35.
        if (va == vb) return 0.35;           // 韵母同
        if (vowEq) return 0.28;             // 韵母近
        return 0.05;                       // 声母、韵母都不近
    }

    /// <summary>
    /// 两个 token 的发音相似度：两侧读音集两两 PySim 取最大值。
    /// </summary>
    public static double TokSim(string ta, string tb) {
        var pa = Tok2Pys(ta); var pb = Tok2Pys(tb); var best = 0.0;
        // Every pair of readings is tried, so a character with several readings scores by its best
        // fit; "了" against a token read only as "liao" scores 1.
        foreach (var pi in pa) foreach (var pj in pb) { var v = PySim(pi, pj); if (v > best) best = v; }
        return best;
    }
}
