/*
 * Exercises the app's local data against a throwaway root folder: exporting a pack, staging it,
 * and applying it at the next Initialize, plus refusing bad packs. It also checks hot-key text
 * parsing, settings sanitising and colour checks, and release-manifest reading. The constructor
 * redirects LocalData.Root before any test runs, so no real user data is touched.
 */
using System.IO.Compression;
using WelroRex.App;
using WelroRex.Core.Storage;

namespace WelroRex.Tests;

/// <summary>The App's data pack, hot keys and settings rules (files compiled in from WelroRexApp).</summary>
public sealed class AppDataTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public AppDataTests() => LocalData.Root = _dir.File("data-root");

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void ExportedPackIsStagedAndSwitchedToAtTheNextStart()
    {
        long id;
        using (var store = new ScriptStore(LocalData.DatabasePath))
        {
            id = store.SaveScript("导出的稿件", ["第一行"]);
            new AppSettings { FontSize = 60 }.Save();
            // The pack captures this moment: one script and a font size of 60. The script saved
            // and the setting changed afterwards must not survive the import.
            LocalData.Export(_dir.File("资料.yebanpack"), store);
            store.SaveScript("导出后新增", ["x"]);
        }
        new AppSettings { FontSize = 30 }.Save();

        LocalData.StageImport(_dir.File("资料.yebanpack"));
        // Initialize applies the staged pack once and reports it; the second call finds nothing
        // staged and returns null.
        Assert.NotNull(LocalData.Initialize());
        Assert.Null(LocalData.Initialize());

        using var switched = new ScriptStore(LocalData.DatabasePath);
        Assert.Equal([id], switched.ListScripts().Select(s => s.Id));
        Assert.Equal(60, AppSettings.Load().FontSize);
        // The replaced data is kept aside in a single before-import folder that still holds the
        // old database.
        var aside = Assert.Single(Directory.GetDirectories(LocalData.Root, "before-import-*"));
        Assert.True(File.Exists(Path.Combine(aside, "data", "welrorex.db")));
    }

    [Fact]
    public void ABadPackIsRefusedWithAMessageAndNothingIsStaged()
    {
        // Three refusals in turn: a file that is not a zip, a zip without data/welrorex.db, and
        // one whose database entry holds junk. Each message names its cause.
        File.WriteAllText(_dir.File("text.yebanpack"), "not a zip");
        Assert.Contains("不是有效的页伴资料包", Assert.Throws<InvalidDataException>(() => LocalData.StageImport(_dir.File("text.yebanpack"))).Message);

        using (var zip = ZipFile.Open(_dir.File("empty.yebanpack"), ZipArchiveMode.Create)) zip.CreateEntry("profile/settings.json");
        Assert.Contains("没有稿件数据库", Assert.Throws<InvalidDataException>(() => LocalData.StageImport(_dir.File("empty.yebanpack"))).Message);

        using (var zip = ZipFile.Open(_dir.File("junk.yebanpack"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("data/welrorex.db").Open())) writer.Write("junk");
        Assert.Contains("已损坏", Assert.Throws<InvalidDataException>(() => LocalData.StageImport(_dir.File("junk.yebanpack"))).Message);

        Assert.Null(LocalData.Initialize());
    }

    [Theory]
    [InlineData("Alt+P", Hotkeys.ModAlt, 0x50u)]
    [InlineData("ctrl + shift + F9", Hotkeys.ModControl | Hotkeys.ModShift, 0x78u)]
    [InlineData("F9", 0u, 0x78u)]
    [InlineData("Ctrl+Alt+PageDown", Hotkeys.ModControl | Hotkeys.ModAlt, 0x22u)]
    public void HotkeyTextParses(string text, uint modifiers, uint key)
    {
        // The key is the Windows virtual-key code of the named key; modifier names ignore case and
        // spaces.
        Assert.True(Hotkeys.TryParse(text, out var m, out var k));
        Assert.Equal((modifiers, key), (m, k));
    }

    [Theory]
    [InlineData("P")]
    [InlineData("Alt+")]
    [InlineData("Alt+Alt+P")]
    [InlineData("Hyper+P")]
    [InlineData("Alt+F25")]
    [InlineData("")]
    public void HotkeyTextThatDoesNotParseIsRefused(string text)
    {
        // Refused inputs are no modifier, no key, a repeated or unknown modifier, a function key
        // past the accepted range, and empty text; both outputs come back zeroed.
        Assert.False(Hotkeys.TryParse(text, out var m, out var k));
        Assert.Equal((0u, 0u), (m, k));
    }

    [Fact]
    public void EveryDefaultBindingParsesAndIsDistinct()
    {
        // A default that fails to parse maps to (0,0), so the first assertion catches it and the
        // second catches duplicate bindings.
        var parsed = Hotkeys.Table.Select(d => Hotkeys.TryParse(d.Default, out var m, out var k) ? (m, k) : (0u, 0u)).ToArray();
        Assert.DoesNotContain((0u, 0u), parsed);
        Assert.Equal(parsed.Length, parsed.Distinct().Count());
    }

    [Fact]
    public void SettingsRulesClampAndCheckColours()
    {
        var board = new NumberBoardSettings { Count = 80, ScriptIds = [5, -2] };
        // Count 80 clamps to 50, the negative id becomes 0, and ScriptIds is padded to 50 entries
        // to match Count.
        board.Sanitize();
        Assert.Equal(50, board.Count);
        Assert.Equal([5L, 0L], board.ScriptIds[..2]);
        Assert.Equal(50, board.ScriptIds.Length);

        // Both the #RRGGBB and #AARRGGBB forms pass; colour names and null are refused.
        Assert.True(QuestionDisplaySettings.IsColor("#FFD54A"));
        Assert.True(QuestionDisplaySettings.IsColor("#80FFD54A"));
        Assert.False(QuestionDisplaySettings.IsColor("red"));
        Assert.False(QuestionDisplaySettings.IsColor(null));
    }

    [Fact]
    public void ReleaseManifestNeedsAVersionAndADownloadAddress()
    {
        var release = SupportChannel.ReadManifest("{\"version\":\"1.4.2\",\"notes\":\"修复\",\"download\":\"https://example.invalid/yeban.zip\"}");
        Assert.Equal((new Version(1, 4, 2), "修复"), (release.Version, release.Notes));
        // A version that does not parse, or a download address using the file scheme, throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SupportChannel.ReadManifest("{\"version\":\"next\",\"download\":\"https://example.invalid/\"}"));
        Assert.Throws<InvalidDataException>(() => SupportChannel.ReadManifest("{\"version\":\"1.0\",\"download\":\"file:///c:/x\"}"));
    }
}
