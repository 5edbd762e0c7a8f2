using WelroRex.Core.Align;

namespace WelroRex.Tests;

public sealed class AlignTrackerTests
{
    private static readonly string[] Lines =
    [
        "大家好欢迎来到我们的直播间今天给大家带来一款新品",
        "这款保温杯采用双层不锈钢真空设计保温效果非常持久",
        "杯盖使用食品级硅胶密封圈倒过来也不会漏水",
        "容量有五百毫升适合上班通勤和户外运动随身携带",
        "外观有四种颜色可以选择磨砂质感握在手里很舒服",
        "现在下单还送一个同款杯套和清洁刷数量有限",
        "原价一百二十九元今天直播间只要六十九元",
        "拍下之后四十八小时内发货支持七天无理由退换",
        "有任何问题都可以在评论区留言我会一一解答",
        "感谢大家的支持我们下期再见记得点关注哦",
    ];

    /// <summary>
    /// A null config leaves the tracker on its default thresholds.
    /// </summary>
    private static AlignTracker Tracker(AlignTracker.Config? config = null) => new(new Script(string.Join("\n", Lines)), config);

    [Fact]
    public void ReadingTheCurrentLineFollowsIt()
    {
        var tracker = Tracker();
        var result = tracker.Update("大家好，欢迎来到我们的");
        Assert.Equal("follow", result.Action);
        Assert.True(result.Moved);
        Assert.Equal((0, 10), (result.Line, result.K));
    }

    [Fact]
    public void AFarJumpIsTakenOnlyAtTheScoreItsDistanceAsksFor()
    {
        var far = Tracker().Update(Lines[7]);
        Assert.Equal(("catch", 7), (far.Action, far.Line));

        var strict = Tracker(new AlignTracker.Config { CatchScore = 1.01, FarCatchScore = 1.05 }).Update(Lines[7]);
        Assert.Equal(("big_jump_rejected", 0), (strict.Action, strict.Line));
    }

    [Fact]
    public void ARewindWaitsForASecondAgreeingFrameUnlessItIsSure()
    {
        var tracker = Tracker(new AlignTracker.Config { BackInstant = 1.01 });
        tracker.Seek(8);
        Assert.Equal("pending", tracker.Update("杯盖使用食品级硅胶").Action);
        var second = tracker.Update("密封圈倒过来也不会漏水");
        Assert.Equal(("rewind", 2), (second.Action, second.Line));

        var sure = Tracker();
        sure.Seek(8);
        Assert.Equal("rewind", sure.Update("杯盖使用食品级硅胶").Action);
    }

    [Fact]
    public void ShortInputAndTextOutsideTheSearchWindowDoNotMove()
    {
        var tracker = Tracker();
        Assert.Equal("too_short", tracker.Update("好的").Action);

        tracker.SetSearchWindow(0, 0, 2, 100);
        var outside = tracker.Update(Lines[7]);
        Assert.False(outside.Moved);
        Assert.Equal(0, tracker.Pos);
    }

    [Fact]
    public void PeekAdvancesAtMostPeekStepAndNoFurtherThanPeekLead()
    {
        var tracker = Tracker();
        var first = tracker.Peek(Lines[0]);
        Assert.NotNull(first);
        Assert.Equal(new AlignTracker.Config().PeekStep, first.Pos);
        // Two whole lines would carry the peek past PeekLead, so null comes back; neither call
        // changed Pos.
        Assert.Null(tracker.Peek(Lines[0] + Lines[1]));
        Assert.Equal(0, tracker.Pos);
    }

    [Fact]
    public void RestartAtTopIgnoresTheStaleTailOfTheOldPosition()
    {
        var tracker = Tracker();
        tracker.Seek(6, 5);
        tracker.RestartAtTop();
        Assert.Equal("loop_guard", tracker.Update("今天直播间只要六十九元").Action);
        Assert.Equal(0, tracker.Pos);
    }

    [Fact]
    public void SteppingBackIntoThePreviousLinesTailKeepsTheLine()
    {
        var tracker = Tracker();
        tracker.Seek(1);
        var tail = tracker.Update("今天给大家带来一款新品");
        Assert.Equal(("follow", 1), (tail.Action, tail.Line));
        var earlier = tracker.Update("欢迎来到我们的直播间今天");
        Assert.Equal(0, earlier.Line);
    }

    [Fact]
    public void ScriptFinishedNeedsTheLastLineReadOrTheEnd()
    {
        // A line-8 position is not finished, and the true flag finishes even at offset 0. On the
        // last line, 19 counts against a third argument of 20, but 5 does not count against 6.
        Assert.False(AlignTracker.IsScriptFinished(8, 20, 20, 9, false));
        Assert.True(AlignTracker.IsScriptFinished(9, 0, 20, 9, true));
        Assert.True(AlignTracker.IsScriptFinished(9, 19, 20, 9, false));
        Assert.False(AlignTracker.IsScriptFinished(9, 5, 6, 9, false));
    }

    [Fact]
    public void NumbersNormalizeAndTokenize()
    {
        Assert.Equal("原价\u0002129\u0003元", ScriptText.Normalize("原价一百二十九元"));
        Assert.Equal("\u00023.14\u0003", ScriptText.Normalize("三点一四"));
        Assert.Equal("\u00022005\u0003", ScriptText.Normalize("两千零五"));
        Assert.Equal("\u00022024\u0003年", ScriptText.Normalize("二零二四年"));
        Assert.Equal(["价", "\u000299.5", "元", "\u0004abc"], ScriptText.Tokenize("价：99.5元，ABC！"));
        Assert.Equal("不开始好的", AlignTracker.CollapseRepeats("不不不不开始好的的的"));
    }

    [Fact]
    public void PinyinSimilarityFollowsItsTiers()
    {
        Assert.Equal(["le", "liao"], PinyinRes.Tok2Pys("了"));
        // Homophones score 1.0, spellings score by tier, and number tokens compare by value, so 3
        // and 3.0 are equal.
        Assert.Equal(1.0, PinyinRes.TokSim("十", "石"));
        Assert.Equal(0.85, PinyinRes.PySim("zhang", "zan"));
        Assert.Equal(0.55, PinyinRes.PySim("ba", "bo"));
        Assert.Equal(0.35, PinyinRes.PySim("ba", "ma"));
        Assert.Equal(1.0, PinyinRes.PySim("#num:3", "#num:3.0"));
        Assert.Equal(0.25, PinyinRes.PySim("#num:3", "#num:4"));
    }
}
