/*
 * Exercises ScriptStore on a throwaway database: saving, editing with revision history, pinning
 * and ordering, the trash, a script quota, throttled progress writes and backups. Every store
 * opened goes into _stores, so Dispose closes them all before the folder is removed. The optional
 * limit function sets the quota.
 */
using WelroRex.Core.Storage;

namespace WelroRex.Tests;

public sealed class ScriptStoreTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly List<ScriptStore> _stores = [];

    private ScriptStore Open(Func<int?>? limit = null, string name = "data.db")
    {
        var store = new ScriptStore(_dir.File(name), limit);
        _stores.Add(store);
        return store;
    }

    public void Dispose()
    {
        foreach (var store in _stores) store.Dispose();
        _dir.Dispose();
    }

    [Fact]
    public void SavedScriptIsListedWithItsLinesCategoryAndMaterials()
    {
        var store = Open();
        var id = store.SaveScript("开场", ["大家好", "欢迎来到直播间"], "日常", new ScriptMaterials("规格", "问答"));

        Assert.True(id > 0);
        Assert.Equal(["大家好", "欢迎来到直播间"], store.GetLines(id));
        var info = Assert.Single(store.ListScripts());
        Assert.Equal(("开场", 1), (info.Name, info.VersionCount));
        Assert.Equal("日常", Assert.Single(store.ListLibrary()).Category);
        Assert.Equal(new ScriptMaterials("规格", "问答"), store.GetMaterials(id));
    }

    [Fact]
    public void EditKeepsHistoryAndRestoringARevisionBringsBackItsTextAndMaterials()
    {
        var store = Open();
        var id = store.SaveScript("初稿", ["第一版"], "", new ScriptMaterials("旧资料", ""));

        Assert.True(store.EditScript(id, "改稿", "分类", ["第二版"], new ScriptMaterials("新资料", "")));
        // A blank name is refused and adds no revision, as the Single on the next line shows.
        Assert.False(store.EditScript(id, " ", "", ["空标题"]));
        // Entries with a positive Id are stored revisions; the edit saved exactly one, holding the
        // first name and text.
        var revision = Assert.Single(store.ListScriptHistory(id), r => r.Id > 0);
        Assert.Equal("初稿", revision.Name);
        Assert.Equal(["第一版"], revision.Lines);

        Assert.True(store.RestoreRevision(id, revision));
        Assert.Equal(["第一版"], store.GetLines(id));
        Assert.Equal("旧资料", store.GetMaterials(id).Notes);
        // Restoring kept the replaced text as a second stored revision.
        Assert.Equal(2, store.ListScriptHistory(id).Count(r => r.Id > 0));
    }

    [Fact]
    public void UpdateScriptAddsAVersion()
    {
        var store = Open();
        var id = store.SaveScript("稿", ["一"]);
        Assert.True(store.UpdateScript(id, ["二"]));
        Assert.True(store.UpdateScript(id, ["三"]));
        Assert.Equal(["三"], store.GetLines(id));
        // The first save counts as a version, so two updates make three.
        Assert.Equal(3, store.ListScripts().Single().VersionCount);
    }

    [Fact]
    public void PinnedScriptsComeFirstAndReorderingStaysWithinAGroup()
    {
        var store = Open();
        var a = store.SaveScript("A", ["a"]);
        var b = store.SaveScript("B", ["b"]);
        var c = store.SaveScript("C", ["c"]);
        // Unpinned scripts list newest first.
        Assert.Equal([c, b, a], store.ListScripts().Select(s => s.Id));

        Assert.True(store.SetPinned(a, true));
        Assert.Equal([a, c, b], store.ListScripts().Select(s => s.Id));
        // A is pinned and C is not, so C cannot move next to A. Moving onto B swaps the two inside
        // the unpinned group.
        Assert.False(store.MoveScript(c, a));
        Assert.True(store.MoveScript(c, b));
        Assert.Equal([a, b, c], store.ListScripts().Select(s => s.Id));
    }

    [Fact]
    public void TrashRestoreAndPurge()
    {
        var store = Open();
        var keep = store.SaveScript("留", ["x"]);
        var gone = store.SaveScript("删", ["y"]);
        store.SaveProgress(gone, 0, 0);
        store.Flush();

        Assert.True(store.SetScriptDeleted(gone, true));
        Assert.Equal([keep], store.ListScripts().Select(s => s.Id));
        Assert.Equal([gone], store.ListLibrary(deleted: true).Select(s => s.Id));
        Assert.True(store.SetScriptDeleted(gone, false));
        Assert.Equal(2, store.ListScripts().Count);

        Assert.True(store.SetScriptDeleted(gone, true));
        // Only trashed ids are purged, so passing a live script removes nothing.
        Assert.Equal(0, store.PurgeTrash([keep]));
        Assert.Equal(1, store.PurgeTrash(store.GetTrashIds()!));
        Assert.Null(store.GetLines(gone));
        Assert.Empty(store.GetTrashIds()!);
    }

    [Fact]
    public void QuotaRefusesNewAndRestoredScriptsAtTheLimit()
    {
        var store = Open(() => 1);
        var first = store.SaveScript("一", ["1"]);
        // With a limit of 1, a second save returns 0 instead of an id.
        Assert.Equal(0, store.SaveScript("二", ["2"]));
        Assert.True(store.ScriptQuotaReached());

        Assert.True(store.SetScriptDeleted(first, true));
        // Trashed scripts do not count, so trashing the first frees the slot. Restoring it would
        // exceed the limit, so that is refused.
        var second = store.SaveScript("二", ["2"]);
        Assert.True(second > 0);
        Assert.False(store.SetScriptDeleted(first, false));
    }

    [Fact]
    public void ProgressIsWrittenAfterTheThrottleOrByFlush()
    {
        var store = Open();
        var id = store.SaveScript("稿", ["a", "b", "c"]);

        store.SaveProgress(id, 1, 2);
        // SaveProgress only queues the position; nothing has been written yet.
        Assert.Null(store.GetProgress(id));
        // Waits up to five flush intervals for the background write to land.
        Assert.True(SpinWait.SpinUntil(() => store.GetProgress(id) != null, ScriptStore.FlushIntervalMs * 5));
        Assert.Equal((1, 2), store.GetProgress(id));

        store.SaveProgress(id, 2, 0);
        // Flush writes the queued position at once, without waiting for the throttle.
        store.Flush();
        Assert.Equal((2, 0), store.GetProgress(id));
    }

    [Fact]
    public void BackupHoldsScriptsAndThePendingPosition()
    {
        var store = Open();
        var id = store.SaveScript("稿", ["a", "b"]);
        store.SaveProgress(id, 1, 0);
        // No Flush comes before the backup, yet the copy still holds the queued position.
        store.BackupTo(_dir.File("copy.db"));

        var copy = Open(name: "copy.db");
        Assert.Equal(["a", "b"], copy.GetLines(id)!);
        Assert.Equal((1, 0), copy.GetProgress(id));
    }
}
