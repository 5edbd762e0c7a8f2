/*
 * Feeds ScriptImporter files built on the fly in a temporary folder: plain text in three
 * encodings, Markdown, a minimal DOCX package and inputs it must refuse. Each case checks either
 * the imported lines or the message of the InvalidDataException.
 */
using System.IO.Compression;
using System.Text;
using WelroRex.Core.Storage;

namespace WelroRex.Tests;

public sealed class ScriptImporterTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private string Write(string name, byte[] bytes)
    {
        var path = _dir.File(name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Writes only word/document.xml, the one part the importer reads here; adding vbaProject.bin
    /// marks the package as carrying macros.
    /// </summary>
    private string Docx(string name, string body, bool macros = false)
    {
        var path = _dir.File(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write($"<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body>{body}</w:body></w:document>");
        if (macros) zip.CreateEntry("word/vbaProject.bin");
        return path;
    }

    [Theory]
    [InlineData("utf8")]
    [InlineData("utf16")]
    [InlineData("gb18030")]
    public void PlainTextIsDecodedAndBlankLinesDropped(string encoding)
    {
        // GB18030 is only available on .NET once the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = "第一行\r\n\r\n  第二行  \n";
        // UTF-16 gets its byte-order mark, while UTF-8 and GB18030 are written without one.
        var bytes = encoding switch
        {
            "utf16" => [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text)],
            "gb18030" => Encoding.GetEncoding("GB18030").GetBytes(text),
            _ => Encoding.UTF8.GetBytes(text),
        };
        var imported = ScriptImporter.Read(Write("稿.txt", bytes));
        // Lines are trimmed of spaces and the blank line is dropped.
        Assert.Equal(["第一行", "第二行"], imported.Lines);
    }

    [Fact]
    public void MarkdownMarksAreSimplified()
    {
        var imported = ScriptImporter.Read(Write("稿.md", Encoding.UTF8.GetBytes("# 标题\n- 列表项\n> 引用\n看[链接](http://x)和**重点**")));
        Assert.Equal(["标题", "列表项", "引用", "看链接和重点"], imported.Lines);
        Assert.StartsWith("Markdown", imported.Notice);
    }

    [Fact]
    public void DocxParagraphsAreReadAndDeletedRevisionsSkipped()
    {
        var path = Docx("稿.docx", "<w:p><w:r><w:t>保留</w:t></w:r><w:del><w:r><w:t>删掉</w:t></w:r></w:del><w:ins><w:r><w:t>插入</w:t></w:r></w:ins></w:p><w:p><w:r><w:t>第二段</w:t></w:r></w:p>");
        // Text inside w:del is skipped, w:ins is kept, and each w:p becomes one line.
        Assert.Equal(["保留插入", "第二段"], ScriptImporter.Read(path).Lines);
    }

    [Fact]
    public void UnreadableInputIsRefusedWithAMessage()
    {
        Assert.Contains("含宏", Assert.Throws<InvalidDataException>(() => ScriptImporter.Read(Docx("宏.docx", "<w:p><w:r><w:t>x</w:t></w:r></w:p>", macros: true))).Message);
        // An unsupported extension is refused with a message that mentions DOCX.
        Assert.Contains("DOCX", Assert.Throws<InvalidDataException>(() => ScriptImporter.Read(Write("稿.pdf", [1, 2]))).Message);
        Assert.Contains("未提取到文字", Assert.Throws<InvalidDataException>(() => ScriptImporter.Read(Write("空.txt", Encoding.UTF8.GetBytes(" \n\t\n")))).Message);
    }
}
