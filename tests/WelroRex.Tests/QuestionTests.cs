/*
 * Covers the question-book text format and its tiered matching, the feed that holds the current
 * book under an epoch, and the reading bookmark. Books are written to text and read back, matched
 * in priority tiers, and swapped into QuestionFeed. Each swap to new content gives a new epoch
 * that later selections must quote. The bookmark keeps one captured position per script and
 * revision.
 */
using WelroRex.Core.Questions;

namespace WelroRex.Tests;

public sealed class QuestionTests
{
    /// <summary>
    /// After the answer come alternative phrasings split by newlines, keywords split by Chinese
    /// commas, and a sixth value that Search can filter on.
    /// </summary>
    private static readonly QuestionEntry Shipping = new("ship", "什么时候发货", "拍下48小时内发货", "多久发货\n几天能到", "发货，快递", "物流");
    private static readonly QuestionEntry Size = new("size", "容量多大", "五百毫升", Keywords: "容量，多大", Excluded: "退货");
    private static readonly QuestionEntry Refund = new("refund", "怎么退货", "七天无理由", Keywords: "退货", RequiredAny: "能，可以", Pinned: true);

    private static QuestionBook Book(params QuestionEntry[] entries) => new("原文", entries);

    [Fact]
    public void BookRoundTripsAndBadPayloadsReadAsPlainText()
    {
        var text = QuestionBooks.Write(Book(Shipping, Size));
        var read = QuestionBooks.Read(text);
        Assert.Equal("原文", read.OriginalText);
        Assert.Equal([Shipping, Size], read.Entries);

        Assert.Equal("没有规则的稿件", QuestionBooks.Write(new QuestionBook("没有规则的稿件", [])));
        var duplicate = QuestionBooks.Write(Book(Shipping, Shipping with { Question = "另一个" }));
        // Duplicate ids make the whole payload read back as plain original text with no entries. A
        // header followed by broken data likewise yields no entries.
        Assert.Equal(new QuestionBook(duplicate, []), QuestionBooks.Read(duplicate) with { Entries = [] });
        Assert.Empty(QuestionBooks.Read(duplicate).Entries);
        Assert.Empty(QuestionBooks.Read("WELROREX-QA/1\n{broken").Entries);
    }

    [Fact]
    public void MatchReturnsOnlyTheHighestTierAndReportsTies()
    {
        var book = Book(Shipping, Size, Refund);
        // Tier 3 is the standard question with trailing punctuation ignored, tier 2 an alternative
        // phrasing and tier 1 a keyword; only the best tier comes back.
        Assert.Equal(("已匹配", 3), Top(QuestionBooks.Match(book, "什么时候发货？")));
        Assert.Equal(("已匹配", 2), Top(QuestionBooks.Match(book, "几天能到")));
        var keyword = QuestionBooks.Match(book, "请问容量是多少");
        Assert.Equal(("已匹配", 1), Top(keyword));
        Assert.Equal("命中关键词：容量", keyword.Candidates[0].Reason);
        // Keyword hits from two entries at the same tier give the conflict status instead of a
        // pick.
        Assert.Equal("多条冲突，请细化规则", QuestionBooks.Match(book, "发货的容量").Status);
        Assert.Empty(QuestionBooks.Match(book, "？！").Candidates);

        static (string, int) Top(QuestionMatch match) => (match.Status, match.Candidates.Single().Priority);
    }

    [Fact]
    public void ExcludedTermsVetoAndRequiredTermsMustAppear()
    {
        var book = Book(Size, Refund);
        // Size excludes 退货, so it drops out. Refund needs 能 or 可以 beside its keyword, so 退货运费
        // matches nothing.
        Assert.Empty(QuestionBooks.Match(book, "容量多大的能退货吗").Candidates.Where(c => c.Entry.Id == "size"));
        Assert.Empty(QuestionBooks.Match(book, "退货运费").Candidates);
        Assert.Equal("refund", QuestionBooks.Match(book, "退货能换吗").Candidates.Single().Entry.Id);
        Assert.False(QuestionBooks.Validate(Book(Size, new QuestionEntry("x", "问", " ")), out var message));
        Assert.Equal("第2条问答请填写标准问题和参考答案。", message);
    }

    [Fact]
    public void FeedSearchesAndRefusesAReferenceFromAStaleEpoch()
    {
        var feed = new QuestionFeed();
        var changes = 0;
        feed.Changed += () => changes++;
        var epoch = feed.SetContext(7, "保温杯", QuestionBooks.Write(Book(Shipping, Size, Refund with { Enabled = false })));
        // Setting the same script and book again returns the same epoch and raises Changed only
        // the first time.
        Assert.Equal(epoch, feed.SetContext(7, "保温杯", QuestionBooks.Write(Book(Shipping, Size, Refund with { Enabled = false }))));
        Assert.Equal(1, changes);

        Assert.Equal(["ship"], feed.Search("快递").Select(e => e.Id));
        // The disabled Refund entry is left out of every search.
        Assert.Equal(2, feed.Search("").Length);
        Assert.Empty(feed.Search("退货"));
        Assert.Equal(["ship"], feed.Search("", "物流").Select(e => e.Id));

        Assert.False(feed.SelectReference(epoch, "refund"));
        Assert.True(feed.SelectReference(epoch, "size"));
        Assert.Equal("size", feed.Snapshot().CurrentReference?.Id);
        var next = feed.SetContext(8, "另一篇", QuestionBooks.Write(Book(Shipping)));
        // A new context clears the reference and makes the old epoch stale. Selections under it
        // are refused, even for an entry the new book holds.
        Assert.Null(feed.Snapshot().CurrentReference);
        Assert.False(feed.SelectReference(epoch, "ship"));
        Assert.True(feed.SelectReference(next, "ship"));
    }

    [Fact]
    public void BookmarkKeepsTheFirstCaptureForItsOwnScriptAndRevision()
    {
        var bookmark = new ReadingBookmark();
        var changes = 0;
        bookmark.Changed += () => changes++;
        var position = new ReadingPosition(3, 1, 4, 2, 0.5, 0, false, true, "摘录");
        Assert.False(bookmark.Capture(position with { ScriptId = 0 }));
        Assert.False(bookmark.Capture(position with { Line = -1 }));
        Assert.True(bookmark.Capture(position));
        Assert.False(bookmark.Capture(position with { Line = 9 }));
        Assert.Equal(position, bookmark.ForContext(3, 1));
        Assert.Null(bookmark.ForContext(3, 2));
        bookmark.Clear();
        // Clearing an empty bookmark raises no Changed, so only the capture and the first clear
        // were counted.
        bookmark.Clear();
        Assert.Null(bookmark.Current);
        Assert.Equal(2, changes);
    }
}
