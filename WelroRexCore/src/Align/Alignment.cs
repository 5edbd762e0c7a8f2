/*
 * Finds where a short token sequence p best fits inside a longer sequence q, with the parts of q
 * before and after the match costing nothing. A substitution costs 1 minus the best pinyin
 * similarity over all readings of the two tokens, and skipping a token costs 0.45. A backtrace
 * over the stored choices recovers the start in q and the number of q tokens covered.
 */
namespace WelroRex.Core.Align;

// 子串对齐 DP：按拼音相似度计替换代价，插入/删除各 0.45；
// 末尾最优取整行最小
public static class Alignment
{
    public const double Inf = 1e9;
    public const double InsCost = 0.45;
    public const double DelCost = 0.45;

    public readonly record struct SpanResult(double Dist, int Start, int Covered)
    {
        /// <summary>
        /// Only empty input yields the Inf sentinel, which falls outside this bound.
        /// </summary>
        public bool IsValid => Dist < 5e8;
    }

    // 外层 p（短），内层 q（长）；内层前后多出的边缘免费，其余插入/删除每词 0.45
    public static SpanResult AlignSpan(ReadOnlySpan<string> p, ReadOnlySpan<string> q)
    {
        int m = p.Length, n = q.Length;
        if (m == 0 || n == 0) return new SpanResult(Inf, 0, 0);
        var prev = new double[n + 1];
        var bt = new byte[m + 1, n + 1];
        for (int j = 0; j <= n; j++) bt[0, j] = 2; // 短串 0 行 = 整串前缀边缘吃掉（对齐原 dp[0,:]=0）
        for (int i = 1; i <= m; i++)
        {
            var cur = new double[n + 1];
            cur[0] = i * DelCost;
            bt[i, 0] = 1;
            string[] pts = PinyinRes.Tok2Pys(p[i - 1]);
            for (int j = 1; j <= n; j++)
            {
                double sim = 0;
                foreach (var pi in pts)
                    foreach (var qi in PinyinRes.Tok2Pys(q[j - 1]))
                        { double s = PinyinRes.PySim(pi, qi); if (s > sim) sim = s; }
                // sub pairs both tokens, ic leaves a p token unmatched and dc skips a q token; on
                // ties the substitution wins.
                double sub = prev[j - 1] + (1 - sim), ic = prev[j] + InsCost, dc = cur[j - 1] + DelCost;
                double best = sub;                 byte b = 0;
                if (ic < best) { best = ic; b = 1; }
                if (dc < best) { best = dc; b = 2; }
                cur[j] = best; bt[i, j] = b;
            }
            Array.Copy(cur, prev, n + 1);
        }
        int end = 0;
        // The cheapest column of the last row is where the match ends, with the earliest one taken
        // on a tie, so the rest of q is free.
        for (int j = 1; j <= n; j++) if (prev[j] < prev[end]) end = j;
        double score = prev[end];
        int ii = m, jj = end, sj = end;
        // Walks back from the end, and sj follows the q index where the match began, so covered =
        // end - sj.
        while (ii > 0)
        {
            byte b = bt[ii, jj];
            if (b == 0) { ii--; jj--; sj = jj; }
            else if (b == 1) { ii--; sj = jj; }
            else { if (jj == 0) { ii--; sj = 0; } else { jj--; } }
        }
        return new SpanResult(score, sj, end - sj);
    }
}
