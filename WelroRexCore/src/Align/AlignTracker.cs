/*
 * Tracks a reading position in a tokenized script and moves it as recognized speech text arrives.
 * Update is the committed path: it collapses stutters and tokenizes the text. It then takes start
 * candidates from a three-token rough index, falling back to a scan near the current position, and
 * refines each with the substring alignment. Finally it chooses to follow, catch, rewind, hold or
 * reject from the score, the distance to the expected position and any ambiguity. Peek moves a
 * soft lookahead position _soft a bounded step, except for an early rewind that commits through
 * SetPos. Both share _pending, the search window from SetSearchWindow and the entry guard armed by
 * RestartAtTop.
 */
using System.Linq;
using System.Text;

namespace WelroRex.Core.Align;

public sealed class AlignTracker
{
    /// <summary>
    /// Tuning values: scores are compared with Refine scores in [0,1], and distances are token
    /// offsets from the current or expected position.
    /// </summary>
    public sealed class Config
    {
        public double MinScore = 0.55, FollowScore = 0.70;
        public int MinLenJump = 6, JumpDist = 25, ShortTune = 10, ShortFrameDist = 10,
            ShortCatchFrames = 3, ShortCatchSpan = 40;
        public double JumpSoft = 0.70;
        public int JumpConfirm = 3, JumpForce = 6;
        public double CatchScore = 0.74;
        public int CatchNear = 30, FarCatch = 140;
        public double FarCatchScore = 0.82;
        public int BackConfirm = 2;
        public double BackInstant = 0.85;
        public int BackFar = 40;
        public double BackSure = 0.95;
        public double AmbiguityGap = 0.06;
        public double BackConfirmScore = 0.72;
        public int TopK = 8;
        public int PeekStep = 12, PeekLead = 12;
        public double PeekMinScore = 0.78, PeekRewindScore = 0.74;
        public int CtxBack = 8, GuardSpan = 200;
        public double CtxFwd = 1.6;
        public int WindowBack = 60, WindowFwd = 180;
    }

    private readonly Script _s;
    private readonly Config _c;
    /// <summary>
    /// Token-index bounds of the search window; the end starts at int.MaxValue, so every use takes
    /// Math.Min with _s.N.
    /// </summary>
    private int _scopeStart, _scopeEnd = int.MaxValue;
    private bool _wholeScope;
    /// <summary>
    /// Last SetSearchWindow arguments, so an identical repeated call returns before recomputing the
    /// bounds.
    /// </summary>
    private (int, int, int, int, bool)? _scopeKey;

    public void SetSearchWindow(int firstLine, int firstCharacter, int lastLine, int lastCharacter,
                                bool whole = false)
    {
        var key = (firstLine, firstCharacter, lastLine, lastCharacter, whole);
        if (_scopeKey == key) return; // 每帧传同一范围时不重复计算
        _scopeKey = key;
        _wholeScope = whole;
        if (whole || _s.RawLines.Length == 0)
        {
            _scopeStart = 0;
            _scopeEnd = _s.N;
            return;
        }
        // lastLine is clamped to at least firstLine, so the window cannot run backwards across
        // lines.
        firstLine = Math.Clamp(firstLine, 0, _s.RawLines.Length - 1);
        lastLine = Math.Clamp(lastLine, firstLine, _s.RawLines.Length - 1);
        // A character offset becomes a token offset by tokenizing the line prefix up to that
        // character: a line starting at token 100 whose prefix yields 3 tokens gives a bound of
        // 103.
        _scopeStart = _s.LineStart[firstLine] +
                      ScriptText.Tokenize(_s.RawLines[firstLine][..Math.Clamp(firstCharacter, 0,
                          _s.RawLines[firstLine].Length)]).Count;
        _scopeEnd = _s.LineStart[lastLine] +
                    ScriptText.Tokenize(_s.RawLines[lastLine][..Math.Clamp(lastCharacter, 0,
                        _s.RawLines[lastLine].Length)]).Count;
    }

    /// <summary>
    /// _pos is the committed position and _soft the furthest peeked position; _line is the
    /// displayed line, which can lag _pos because of the hysteresis in SetPos.
    /// </summary>
    private int _pos, _soft, _anchor, _line;
    /// <summary>
    /// A backward jump awaiting confirmation: Dk is its delta, Count the number of agreeing frames
    /// so far.
    /// </summary>
    private (int Dk, int Count)? _pending;
    /// <summary>
    /// A short-input forward catch in progress: Dk is its target, Run the number of consecutive
    /// frames near that target.
    /// </summary>
    private (int Dk, int Run)? _shortFwd;
    private string _lastPartial = ""; // 可撤回前移的滚动判据：partial 能续就是扫描，不是停顿
    private int _entryGuard; // 进场守卫：续窗外的"返回开头≠真在开头"（致命：扫描误判追溯开场）
    /// <summary>
    /// Position held before RestartAtTop, or -1 when no guard is armed.
    /// </summary>
    private int _guardFrom = -1;
    public int Pos => _pos;
    public int Line => _line;
    public bool AtEnd => _pos >= _s.N - 2;
    public int Frame;
    public readonly Queue<AlignResult> Recent = new();

    // 脚本读完判据：已到末行，且已到脚本末尾、行内读满，
    // 或长行（≥8）只差最后一个 token
    public static bool IsScriptFinished(int line, int k, int len, int lastLine, bool atEnd)
    {
        // For example, on the last line with k=9 and len=10, the len≥8 rule counts it as finished;
        // with len=5 and k=4 it is not.
        if (line < lastLine) return false;
        if (atEnd) return true;
        if (len <= 0) return false;
        return k >= len || (len >= 8 && k >= len - 1);
    }

    public AlignTracker(Script script, Config? cfg = null)
    {
        _s = script;
        _c = cfg ?? new Config();
    }

    // ---- 定位候选 ----
    private List<int> Candidates(List<string> toks)
    {
        // Maps an implied utterance start to how many token trigrams voted for it.
        var cnt = new Dictionary<int, int>();
        var st = new string[toks.Count];
        for (int i = 0; i < toks.Count; i++) st[i] = PinyinRes.RoughTok(toks[i]);
        for (int i = 0; i + 2 < st.Length; i++)
        {
            string key = st[i] + "|" + st[i + 1] + "|" + st[i + 2];
            if (!_s.Index.TryGetValue(key, out var lst)) continue;
            // A trigram found at script position p with offset i in the utterance implies a start
            // at p-i, so each index list is searched from the window start shifted by i;
            // BinarySearch needs the lists sorted ascending.
            int lo = lst.BinarySearch(_scopeStart - toks.Count + i);
            if (lo < 0) lo = ~lo;
            for (int li = lo; li < lst.Count && lst[li] < Math.Min(_s.N, _scopeEnd) + i; li++)
            {
                int p = lst[li];
                cnt[p - i] = cnt.GetValueOrDefault(p - i) + 1;
            }
        }
        if (cnt.Count == 0) return new List<int>();
        var result = new List<int>();
        // Starts are taken by vote count, and any within 6 tokens of an already chosen start is
        // dropped: votes 5@200, 4@203 and 3@400 give [200, 400], up to TopK entries.
        foreach (var (k, _) in cnt.OrderByDescending(kv => kv.Value))
        {
            bool isDup = false;
            foreach (int r in result)
                if (Math.Abs(k - r) <= 6) { isDup = true; break; }
            if (isDup) continue;
            result.Add(k);
            if (result.Count >= _c.TopK) break;
        }
        return result;
    }

    // 近邻窗：候选为空时锚在当前位置附近找（含回退后退），而不是放弃
    private List<int> LocalCandidates(List<string> toks, int back, int fwd)
    {
        int K = toks.Count;
        // Every start in [pos-back, min(end)-K] is scored by the mean TokSim of its K tokens
        // against the utterance.
        int lo = Math.Max(_scopeStart, _pos - back);
        int hi = Math.Min(Math.Min(_s.N, _scopeEnd) - K, _pos + fwd);
        var sc = new List<(double Score, int Pos)>();
        for (int s = lo; s <= hi; s++)
        {
            if (s + K > _s.N) break;
            double acc = 0;
            for (int i = 0; i < K; i++) acc += PinyinRes.TokSim(toks[i], _s.Tokens[s + i]);
            sc.Add((acc / K, s));
        }
        // Best first; at most 6 starts with a mean of at least 0.35 are kept.
        sc.Sort((a, b) => b.Score.CompareTo(a.Score));
        var res = new List<int>();
        foreach (var (sv, s) in sc)
        {
            if (sv < 0.35) break; // 局部里完全不像就别挑了
            res.Add(s);
            if (res.Count >= 6) break;
        }
        return res;
    }

    /// <summary>
    /// Aligns the utterance inside a context window around basePos (K=10 and basePos 500 give
    /// tokens 492..528). Score is 1 - Dist/K floored at 0, so Dist 0.9 gives 0.91; null when the
    /// window has fewer than 4 tokens or the alignment is invalid.
    /// </summary>
    private (int Start, int Covered, double Score)? Refine(List<string> toks, int basePos)
    {
        int K = toks.Count;
        int wlo = Math.Max(_scopeStart, basePos - _c.CtxBack);
        int whi = Math.Min(Math.Min(_s.N, _scopeEnd), basePos + (int)(K * _c.CtxFwd) + 12);
        if (whi - wlo < 4) return null;
        // 近邻窗内做子串对齐（dist==0 是精确子串）
        var span = Alignment.AlignSpan(toks.ToArray(), _s.Tokens[wlo..whi]);
        if (!span.IsValid) return null;
        return (wlo + span.Start, span.Covered, Math.Max(0, 1.0 - span.Dist / K));
    }

    // ---- 主接口 ----
    public AlignResult Update(string text)
    {
        // Collapsing stutters first stops repeated characters from adding tokens that match
        // nothing.
        text = CollapseRepeats(text);
        var toks = ScriptText.Tokenize(text);
        Frame++;
        int n = toks.Count;
        // The result starts with the current position, so every early return reports where the
        // tracker still is.
        var res = new AlignResult { Frame = Frame, InLen = n, Pos = _pos, Line = _line, Action = "idle" };
        Remember(res);
        // Fewer than 3 tokens cannot form a single trigram for Candidates.
        if (n < 3) { res.Action = "too_short"; return res; }

        var cands = Candidates(toks);
        if (cands.Count == 0) cands = LocalCandidates(toks, _c.WindowBack, _c.WindowFwd);
        if (cands.Count == 0) { res.Action = "no_candidate"; return res; }

        (int S, int C, double Sc)? best = null;
        var refinedAll = new List<(int S, int C, double Sc)>();
        foreach (int c in cands)
        {
            var r = Refine(toks, c);
            if (r is null) continue;
            refinedAll.Add((r.Value.Start, r.Value.Covered, r.Value.Score));
            if (best is null || r.Value.Score > best.Value.Sc) best = r;
        }
        if (best is null) { res.Action = "no_match"; return res; }

        // 歧义：各候选里和最优明显不同、且分数接近的另一簇；
        // 若那一簇离预期位置更近且分数够跟随，改用它并解除歧义
        int expected = _pos + n;
        // Ambiguous when another refined match lies more than JumpDist away and scores within
        // AmbiguityGap of the best: best 0.80 at 300 and another 0.76 at 900 qualify. The other
        // one wins instead if its end is nearer the expected position, within 2*JumpDist of it,
        // and scores at least FollowScore.
        bool amb = false;
        foreach (var r in refinedAll)
            if (Math.Abs(r.S - best.Value.S) > _c.JumpDist && r.Sc >= best.Value.Sc - _c.AmbiguityGap)
            {
                amb = true;
                // A match end is start + covered - 1, with covered taken as at least 1.
                int otherEnd = r.S + Math.Max(1, r.C) - 1;
                int bestEnd = best.Value.S + Math.Max(1, best.Value.C) - 1;
                if (Math.Abs(otherEnd - expected) < Math.Abs(bestEnd - expected)
                    && Math.Abs(otherEnd - expected) <= _c.JumpDist * 2 && r.Sc >= _c.FollowScore)
                {
                    best = r;
                    amb = false;
                    break;
                }
            }
        res.Ambiguous = amb;

        res.Score = Math.Round(best.Value.Sc, 3);
        res.Start = best.Value.S;
        res.Covered = best.Value.C;
        if (res.Score < _c.MinScore) { res.Action = "low_score"; return res; }

        // The target is the last matched token, so the position marks how far reading has reached.
        int target = best.Value.S + Math.Max(1, best.Value.C) - 1;

        // 进场守卫：刚 Seek 到开头后，"当前位置附近"已经不是真匹配（说明我们正处在
        // 续窗尾巴）——还返回开头多半是扫描/回味朗读误判（致命 bug：drift 到开场白）。
        if (_entryGuard > 0)
        {
            _entryGuard--;
            // Only frames that reach this point count down the guard.
            if (IsStaleTail(target)) { res.Action = "loop_guard"; return res; }
        }

        // How far the match ends from where reading n tokens from _pos should end: pos 100, n 8
        // and target 110 give delta 2.
        int delta = target - (_pos + n);
        res.Delta = delta;
        // Long inputs (≥6 tokens) may follow within 25 tokens, short ones within 10.
        int followTolerance = n >= _c.MinLenJump ? _c.JumpDist : _c.ShortTune;

        if (Math.Abs(delta) <= followTolerance)
        {
            // Close enough to follow but too weak, so the position stays and _pending is left as
            // it was.
            if (res.Score < _c.FollowScore) { res.Action = "hold"; return res; }
            _pending = null;
            SetPos(target, res);
            res.Action = "follow"; return res;
        }

        if (n < _c.MinLenJump)
        {
            // 短句只允许向前续走；后退直接拒绝
            if (delta < 0) { _shortFwd = null; res.Action = "short_far"; return res; }
            // 近点连续命中确认：score≥0.85、连续 ShortCatchFrames 个 update 才跳（参数化）
            if (res.Score >= 0.85 && delta <= _c.FarCatch && !amb)
            {
                // The run grows while each frame's target stays within ShortCatchSpan of the
                // previous one; any other frame restarts it at 1, and 3 runs in a row commit.
                _shortFwd = _shortFwd is { } sf && Math.Abs(target - sf.Dk) <= _c.ShortCatchSpan
                    ? (target, sf.Run + 1) : (target, 1);
                if (_shortFwd.Value.Run >= _c.ShortCatchFrames)
                {
                    _shortFwd = null; _pending = null;
                    SetPos(target, res); res.Action = "short_catch"; return res;
                }
            }
            else _shortFwd = null;
            // Non-catching short inputs are rejected, though a run below ShortCatchFrames survives
            // to the next frame.
            res.Action = "big_jump_rejected"; return res;
        }

        _shortFwd = null;
        if (delta > 0)
        {
            if (amb && delta > _c.JumpDist) { res.Action = "ambiguous"; _shortFwd = null; return res; }
            // 跳远材料充足就跳：分段线性（delta↑ 阈值↑）—— 近段（≤CatchNear）0.74，
            // 远段（[Near, FarCatch]）插值至 0.82。原因：近段的"超跳"代价小、假阳性依赖
            // 分数间隙（历史实测自然场景最大 0.737），阈值不能压到 0.6；远段的代价大且自然
            // 分数上限 0.737，线性插值保留两段各自最优（delta=30→0.740、delta=60→0.762、delta≥140→0.82）
            double thr = delta <= _c.CatchNear ? _c.CatchScore
                       : _c.CatchScore + (Math.Min(delta, _c.FarCatch) - _c.CatchNear)
                         / (double)(_c.FarCatch - _c.CatchNear) * (_c.FarCatchScore - _c.CatchScore);
            // Between CatchNear and FarCatch the threshold rises linearly: delta 85 gives 0.74 +
            // 55/110 × 0.08 = 0.78.
            if (res.Score >= thr)
            {
                _pending = null;
                SetPos(target, res); res.Action = "catch"; return res;
            }
            res.Action = "big_jump_rejected"; _pending = null; return res;
        }
        else
        {
            // 后退：连续两次同向确认（单次强匹配可立即）
            if (res.Score < _c.JumpSoft) { res.Action = "big_jump_rejected"; return res; }
            if (amb && Math.Abs(delta) > _c.JumpDist) { res.Action = "ambiguous"; _pending = null; return res; }
            // A frame agrees when its delta is within 90 of the pending delta; otherwise counting
            // restarts at 1.
            int cnt = _pending is not null && Math.Abs(delta - _pending.Value.Dk) <= 90
                ? _pending.Value.Count + 1 : 1;
            _pending = (delta, cnt);
            // Delta -60 at score 0.88 first goes pending, since |delta| > BackFar and the score is
            // below BackSure; a second agreeing frame at 0.88 reaches BackConfirm and rewinds, and
            // 6 agreeing frames rewind at any score of at least JumpSoft.
            if ((res.Score >= _c.BackInstant && (Math.Abs(delta) <= _c.BackFar || res.Score >= _c.BackSure))
                || (cnt >= _c.BackConfirm && res.Score >= _c.BackConfirmScore)
                || cnt >= _c.JumpForce)
            {
                _pending = null;
                SetPos(target, res); res.Action = "rewind"; return res;
            }
            res.Action = "pending"; return res;
        }
    }

    /// <summary>
    /// Returns null whenever there is nothing to advance to; only the early-rewind branch changes
    /// _pos.
    /// </summary>
    public PeekResult? Peek(string text)
    {
        text = CollapseRepeats(text);
        var toks = ScriptText.Tokenize(text);
        int n = toks.Count;
        if (n < 2) return null;
        // Peeks must reach past both the committed and the peeked position.
        int high = Math.Max(_pos, _soft);

        // 短命令优先吃当前位置处的精确重复（同一行内、必须推进）
        if (n < _c.MinLenJump)
        {
            // Short commands are matched exactly at _pos or _pos+1, must stay on one line, end
            // beyond high and within PeekLead of _pos, and are capped at high + PeekStep.
            for (int cand = _pos; cand <= _pos + 1; cand++) // 近段对齐：0、+1 校准
            {
                int execEnd = cand + n - 1;
                if (cand < _scopeStart || execEnd >= Math.Min(_scopeEnd, _s.N) || execEnd <= high) continue; // 必须推进
                if (execEnd > _pos + _c.PeekLead) continue;
                if (_s.LineOf(cand) != _s.LineOf(execEnd)) continue;
                if (IsStaleTail(execEnd)) continue;
                bool eq = true;
                for (int i = 0; i < n; i++) eq &= toks[i] == _s.Tokens[cand + i];
                if (!eq) continue;
                int cap = Math.Min(execEnd, high + _c.PeekStep);
                _soft = cap;
                int ln = _s.LineOf(cap);
                var (sk, slen) = InLine(cap, ln);
                return new PeekResult(cap, ln, sk, slen, 1.0, false);
            }
        }

        (int S, int C, double Sc)? best = null;
        // 近邻窗优先；整稿范围时再并入全局候选
        foreach (int c in _wholeScope
            ? LocalCandidates(toks, 300, 160)
                .Concat(Candidates(toks)).Distinct()
            : LocalCandidates(toks, 300, 160).Take(8))
        {
            var r = Refine(toks, c);
            if (r is null) continue;
            if (best is null || r.Value.Score > best.Value.Sc) best = r;
        }
        if (best is null) return null;

        double sc = best.Value.Sc;
        int target = best.Value.S + Math.Max(1, best.Value.C) - 1; // 执行前沿（能说满的最大 token 下标）
        // Rejected whenever the match falls near the position left by RestartAtTop while the guard
        // is still counting.
        if (IsStaleTail(target)) return null;

        // 提前后退：中强分数后退候选
        if (n >= _c.MinLenJump && target <= _pos - 8 && sc >= _c.PeekRewindScore)
        {
            // The text counts as a scan when it extends or is a prefix of the previous partial,
            // i.e. the same utterance still growing; such frames keep the pending count instead of
            // raising it. _lastPartial is updated only in this branch.
            bool scan = _lastPartial.Length > 0 &&
                        (text.StartsWith(_lastPartial, StringComparison.Ordinal) ||
                         _lastPartial.StartsWith(text, StringComparison.Ordinal));
            _lastPartial = text; // 扫描时落到这里不累计 = 继续撤回前移
            int d = target - (_pos + n);
            int cnt = _pending is not null && Math.Abs(d - _pending.Value.Dk) <= 90
                ? (scan ? _pending.Value.Count : _pending.Value.Count + 1) : 1;
            _pending = (d, cnt);
            // The same confirmation rules as the rewind in Update, without the JumpForce count.
            if ((sc >= _c.BackInstant && (Math.Abs(d) <= _c.BackFar || sc >= _c.BackSure))
                || (cnt >= _c.BackConfirm && sc >= _c.BackConfirmScore))
            {
                // 共用确认路径：_pos/_soft 连坐前移，再报出当前可渲染位置
                var tmp = new AlignResult { Frame = Frame, InLen = n, Score = sc };
                SetPos(target, tmp);
                _pending = null;
                var (k1, l1) = InLine(_pos, _line);
                return new PeekResult(_pos, _line, k1, l1, sc, true);
            }
            return null;
        }

        // Forward soft advance needs a strong score and a target past everything already reached.
        if (sc < _c.PeekMinScore) return null;
        if (target <= high) return null;
        // 前移守卫：短句不许 peek 越过 ShortTune 激进前移
        if (n < _c.MinLenJump && target > high + _c.ShortTune) return null;
        // Once _soft leads _pos by PeekLead tokens, no further lookahead is given until Update
        // commits.
        if (_soft - _pos >= _c.PeekLead) return null; // 不无限前探
        // With high 100 and a match ending at 130, the soft position moves only to 112.
        target = Math.Min(target, high + _c.PeekStep); // 一次最多前进 PeekStep 词
        _soft = Math.Max(_soft, target);
        int line = _s.LineOf(target);
        var (k, len) = InLine(target, line);
        return new PeekResult(target, line, k, len, sc, false);
    }

    // 连续 ≥3 个相同字符压成 1 个（"不不不不不开始"→"不开始"，
    // "好的的的的的"→"好的"），两个以内原样保留
    public static string CollapseRepeats(string text)
    {
        // Inputs shorter than 3 characters cannot hold a run of 3 and are returned unchanged.
        if (string.IsNullOrEmpty(text) || text.Length < 3) return text;
        var sb = new StringBuilder(text.Length);
        int run = 1;
        // The loop runs one past the end so the final run is flushed: "aaab" becomes "ab", while
        // "aab" stays as it is.
        for (int i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] == text[i - 1]) { run++; continue; }
            int keep = run >= 3 ? 1 : run;
            for (int k = 0; k < keep; k++) sb.Append(text[i - 1]);
            run = 1;
        }
        return sb.ToString();
    }

    // ---- 外部干预 ----
    public void Seek(int line, int k = 0)
    {
        line = Math.Clamp(line, 0, _s.LineStart.Length - 1);
        // The in-line offset is clamped inside the line, and an empty line gives offset 0.
        _pos = _s.LineStart[line] + Math.Clamp(k, 0, Math.Max(0, _s.LineEnd[line] - _s.LineStart[line] - 1));
        _soft = _pos; _anchor = _pos; _line = line; _pending = null; _shortFwd = null;
        // A manual Seek also drops any pending rewind or short catch, so older frames cannot pull
        // the position back.
        _guardFrom = -1; _entryGuard = 0; // 独立 Seek 不带守卫
    }

    // 回退到开场（Seek(0)）并置守卫：之后若干帧内出现回到原位置附近的
    // 续窗尾巴候选时，判定为扫描误判，不让它把位置拉走
    public void RestartAtTop(int guardFrames = 3)
    {
        int from = _pos;
        Seek(0, 0);
        _guardFrom = from;
        // The guard lasts 0..30 Update frames and is skipped when the tracker was already at token
        // 0.
        _entryGuard = from == 0 ? 0 : Math.Clamp(guardFrames, 0, 30);
    }

    // 进场守卫判定：目标落在"守卫起点附近"——即是扫描误判
    // （续窗重译里的尾巴候选）而非真正的开场
    private bool IsStaleTail(int target)
        => _entryGuard > 0 && _guardFrom >= 0 && Math.Abs(target - _guardFrom) <= _c.GuardSpan;

    /// <summary>
    /// Returns a 1-based offset within the line and the line length: a line spanning tokens 50..60
    /// with pos 54 gives (5, 10).
    /// </summary>
    private (int K, int L) InLine(int pos, int ln)
    {
        int s = _s.LineStart[ln];
        int len = Math.Max(1, _s.LineEnd[ln] - s);
        return (Math.Clamp(pos - s + 1, 1, len), len);
    }

    private void SetPos(int target, AlignResult res)
    {
        // _soft is reset to the target as well, so any peeked lead is discarded on every committed
        // move.
        target = Math.Clamp(target, 0, _s.N - 1);
        if (target != _pos) res.Moved = true;
        _shortFwd = null;
        _pos = target; _soft = target; _anchor = target;
        res.Pos = _pos;
        int ln = _s.LineOf(_pos);
        if (ln != _line)
        {
            // 行级防抖：向前或跨两行以上直接翻行；
            // 退到上一行时，只有当前位置不在该行行尾 25% 内才翻行
            if (Math.Abs(ln - _line) >= 2 || ln > _line) _line = ln;
            else
            {
                // The tail is a quarter of the line, at least 3 tokens: a 40-token line has a
                // 10-token tail.
                int tail = Math.Max(3, (_s.LineEnd[ln] - _s.LineStart[ln]) * 25 / 100);
                // Stepping back one line only changes the line when the position is not within the
                // tail of the line stepped back to, which stops the line from flickering at line
                // boundaries.
                if (_pos < _s.LineEnd[ln] - tail) _line = ln;
            }
        }
        (res.K, res.L) = InLine(_pos, _line);
        res.Line = _line;
    }

    private void Remember(AlignResult r)
    {
        // Keeps only the newest 256 results.
        Recent.Enqueue(r);
        if (Recent.Count > 256) Recent.Dequeue();
    }
}
