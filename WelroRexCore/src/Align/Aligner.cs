/*
 * Splits script text on newlines and keeps only lines that yield tokens. It concatenates their
 * tokens into one flat array and records each kept line's start and end offsets, so a token
 * position can be mapped back to its line. Each token also gets a rough form, and every run of
 * three consecutive rough forms is indexed by the positions where that run begins. AlignResult and
 * PeekResult only carry values.
 */
namespace WelroRex.Core.Align;

// ===== 数据结果 =====
public sealed class AlignResult
{
    public int Frame;          // 处理到第几帧
    public int InLen;
    public int Pos;
    public int Line;
    public int K;
    public int L;
    public bool Moved;
    public bool Ambiguous;
    public double Score;
    public int Start;
    public int Covered;
    public int Delta;
    public string Action = "idle";
}

public sealed record PeekResult(int Pos, int Line, int K, int L, double Score, bool Rewound = false);

// ===== 剧本：分词 + 行坐标边界 =====
public sealed class Script
{
    public string[] RawLines { get; }
    public string[] LineText { get; }
    public string[] Tokens { get; }
    public int[] LineStart { get; }
    public int[] LineEnd { get; }   // 行 i 的 token 占据 [LineStart[i], LineEnd[i])
    public string[] Rough { get; }
    public Dictionary<string, List<int>> Index { get; }

    public int N => Tokens.Length;

    public Script(string text)
    {
        List<string> rawLines = new();
        List<string> lineText = new();
        List<string> allTokens = new();
        List<int> starts = new();
        List<int> ends = new();
        foreach (string raw in text.Split('\n'))
        {
            List<string> toks = ScriptText.Tokenize(raw);
            // Dropped lines get no entry at all, so line numbers count only kept lines. Every kept
            // line has at least one token, which keeps LineStart strictly increasing for the
            // binary search in LineOf.
            if (toks.Count == 0) continue;  // 跳过没有 token 的行
            rawLines.Add(raw);
            lineText.Add(raw.Normalize().Trim());
            // Example: kept lines with 3 and 2 tokens give LineStart [0,3] and LineEnd [3,5].
            starts.Add(allTokens.Count);
            allTokens.AddRange(toks);
            ends.Add(allTokens.Count);
        }
        RawLines = rawLines.ToArray();
        LineText = lineText.ToArray();
        Tokens = allTokens.ToArray();
        LineStart = starts.ToArray();
        LineEnd = ends.ToArray();

        Rough = new string[Tokens.Length];
        for (int i = 0; i < Tokens.Length; i++) Rough[i] = PinyinRes.RoughTok(Tokens[i]);

        Index = new Dictionary<string, List<int>>(N);
        // Keys are built over the flat token array, so a run can cross a line boundary. A repeated
        // run collects all of its start positions in ascending order.
        for (int i = 0; i + 2 < N; i++)
        {
            string key = Rough[i] + "|" + Rough[i + 1] + "|" + Rough[i + 2];
            if (!Index.TryGetValue(key, out List<int>? list)) Index[key] = list = new List<int>();
            list.Add(i);
        }
    }

    /// <summary>token 位置 → 所在行号。</summary>
    public int LineOf(int pos)
    {
        if (pos >= N) return LineStart.Length - 1;
        if (pos <= 0) return 0;
        int idx = Array.BinarySearch(LineStart, pos);
        return idx < 0 ? ~idx - 1 : idx;
    }
}
