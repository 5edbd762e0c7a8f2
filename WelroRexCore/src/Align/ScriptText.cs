/*
 * Turns script text into the token stream that PinyinRes compares. Normalize folds compatible
 * forms with NFKC and wraps Arabic numbers and converted Chinese numerals between \x02 and \x03.
 * It then drops punctuation and whitespace outside those segments. Tokenize walks the result and
 * emits one token for each number segment, each CJK character and each run of ASCII letters.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroRex.Core.Align;

/// <summary>
/// 文本归一与分词：阿拉伯数字与中文数字包成 \x02…\x03 数字段，去标点和空白；
/// 分词时数字段整体、汉字逐字、ASCII 字母串整体（小写，前缀 \x04）各成一个 token。
/// </summary>
public static partial class ScriptText {
    static readonly char[] Punct = "，。、；：？！“”‘’（）《》〈〉【】〔〕…—～·,.;:?!\"'()<>[]{}`@#$%^&*_+=|\\/".ToCharArray();
    static readonly Dictionary<char, int> CnDigit = new() { ['零']=0,['一']=1,['二']=2,['三']=3,['四']=4,['五']=5,['六']=6,['七']=7,['八']=8,['九']=9,['两']=2 };

    [GeneratedRegex(@"\d+(?:\.\d+)?")]
    private static partial Regex ArabRegex();

    [GeneratedRegex("[零一二三四五六七八九十百千万亿点两]+")]
    private static partial Regex CnNumRegex();

    public static string Normalize(string text) {
        var s = text.Normalize(NormalizationForm.FormKC);
        s = ArabRegex().Replace(s, m => "\u0002" + m.Value + "\u0003");
        s = CnNumRegex().Replace(s, m => "\u0002" + CnToNum(m.Value) + "\u0003");
        var sb = new StringBuilder(s.Length);
        var inNum = false;
        foreach (var ch in s) {
            if (ch == '\u0002') inNum = true; else if (ch == '\u0003') inNum = false;
            // Inside a number segment every character is kept, so the decimal point in "3.5"
            // survives even though '.' is punctuation.
            if (inNum || (Array.IndexOf(Punct, ch) < 0 && !char.IsWhiteSpace(ch))) sb.Append(ch);
        }
        return sb.ToString();
    }

    public static List<string> Tokenize(string text) {
        var s = Normalize(text);
        var toks = new List<string>(s.Length);
        var i = 0;
        while (i < s.Length) {
            var ch = s[i];
            if (ch == '\u0002') {
                var end = s.IndexOf('\u0003', i);
                // An opening marker with no closing marker is skipped on its own, and scanning
                // goes on.
                if (end < 0) { i++; continue; }
                // The token keeps the \x02 prefix but drops the \x03, so the segment \x0212\x03
                // becomes "\x0212".
                toks.Add("\u0002" + s[(i + 1)..end]);
                i = end + 1;
            } else if (ch >= '\u4e00' && ch <= '\u9fff') {
                toks.Add(ch.ToString());
                i++;
            } else if (char.IsAsciiLetter(ch)) {
                var j = i;
                while (j < s.Length && char.IsAsciiLetter(s[j])) j++;
                toks.Add("\u0004" + s[i..j].ToLowerInvariant());
                i = j;
            } else {
                i++;
            }
        }
        return toks;
    }

    /// <summary>
    /// Plain digits build up as a decimal string. 十, 百 and 千 multiply the pending digit into the
    /// current section, and a missing digit counts as 1. 万 and 亿 scale what came before. For
    /// example, "三百二十五" goes 300, then 320, then adds 5 for 325. "十五" gives 15, and "二零二四" gives
    /// 2024.
    /// </summary>
    static long CnInt(string s) {
        long total = 0, section = 0, digit = 0;
        foreach (var ch in s) {
            if (CnDigit.TryGetValue(ch, out var d)) digit = digit * 10 + d;
            else if (ch == '十') { section += (digit == 0 ? 1 : digit) * 10; digit = 0; }
            else if (ch == '百') { section += (digit == 0 ? 1 : digit) * 100; digit = 0; }
            else if (ch == '千') { section += (digit == 0 ? 1 : digit) * 1000; digit = 0; }
            else if (ch == '万') { section += digit; total += section * 10000; section = 0; digit = 0; }
            else if (ch == '亿') { section += digit; total = (total + section) * 100000000; section = 0; digit = 0; }
        }
        return total + section + digit;
    }

    static string CnToNum(string s) {
        var dot = s.IndexOf('点');
        if (dot < 0) return CnInt(s).ToString(CultureInfo.InvariantCulture);
        var whole = CnInt(s[..dot]);
        var sb = new StringBuilder();
        sb.Append(whole).Append('.');
        // Fraction digits are read one at a time, so "三点一四" gives "3.14"; any non-digit after the
        // point writes 0.
        for (var i = dot + 1; i < s.Length; i++) sb.Append(CnDigit.TryGetValue(s[i], out var d) ? d : 0);
        return sb.ToString();
    }
}
