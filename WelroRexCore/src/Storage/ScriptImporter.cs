/*
 * Turns a TXT, Markdown or DOCX file into trimmed, non-empty text lines plus a notice asking the
 * user to check the result. Read first rejects unsupported extensions and files too large for the
 * memory the GC reports as available. It then either extracts paragraph text from the DOCX body
 * XML, or decodes the raw bytes and strips common Markdown markup. Both paths end in the same line
 * splitting, which throws when no text remains.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace WelroRex.Core.Storage;

public sealed record ImportedScript(string[] Lines, string Notice);

public static class ScriptImporter
{
    public static bool Supports(string path) => new[] { ".txt", ".md", ".markdown", ".docx" }.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static ImportedScript Read(string path)
    {
        if (!Supports(path))
        {
            throw new InvalidDataException("支持TXT、Markdown和DOCX；旧版DOC、PDF及图片请先转为文本或DOCX。");
        }
        var size = new FileInfo(path).Length;
        // XML文档会随源文件大小成倍增长；按两者较小者限制避免内存变化时越过安全阈值。
        long perDocumentLimit = int.MaxValue;
        var gc0 = GC.GetGCMemoryInfo();
        // The file may be at most an eighth of available memory, capped at int.MaxValue; for
        // example, 16 GiB available allows up to 2 GiB.
        if (size > Math.Min(perDocumentLimit, gc0.TotalAvailableMemoryBytes / 8))
        {
            throw new InvalidDataException("当前可用内存不足以安全导入此文件，请使用更小的文件。");
        }
        var notice = "导入后请核对正文内容。";
        string text;
        if (Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = ZipFile.OpenRead(path);
            if (archive.Entries.Any(e => e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("含宏文档不支持，请另存为普通DOCX。");
            }
            var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("不是有效DOCX文档。");
            gc0 = GC.GetGCMemoryInfo();
            // For example, 8 GiB available gives a 256 MiB limit, and below 32 MiB available the 1
            // MiB floor applies. The same value also caps the characters the XmlReader may read.
            long xmlLimit = Math.Clamp(gc0.TotalAvailableMemoryBytes / 32, 1_048_576, int.MaxValue);
            if (entry.Length > xmlLimit)
            {
                throw new InvalidDataException("当前内存不足以安全展开此DOCX，请使用TXT或拆分导入。");
            }
            using var stream = entry.Open();
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = xmlLimit };
            using var reader = XmlReader.Create(stream, settings);
            var root = XDocument.Load(reader).Root;
            var body = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "body") ?? throw new InvalidDataException("DOCX缺少正文。");
            // Word纯文本提取器在正文顺序中输出修订结果；删除内容标记在w:del下，遇到它时不追加。
            var paragraphs = body.Descendants().Where(e => e.Name.LocalName == "p" && !e.Ancestors().Any(a => a.Name.LocalName is "del" or "txbxContent" or "p"));
            // Inside a paragraph, t elements supply text, tab becomes a space and br or cr a
            // newline; anything under del or a text box adds nothing.
            text = string.Join("\n", paragraphs.Select(p =>
                string.Concat(p.Descendants().Where(e => !e.Ancestors().Any(a => a.Name.LocalName is "del" or "txbxContent"))
                    .Select(e => e.Name.LocalName switch { "t" => e.Value, "tab" => " ", "br" or "cr" => "\n", _ => "" }))));
            notice = "已提取正文和表格文字，修订采用插入内容并跳过删除内容；图片、文本框、页眉页脚、脚注和版式不导入。请检查顺序及内容后保存。";
        }
        else
        {
            var bytes = File.ReadAllBytes(path);
            Encoding encoding;
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE){encoding = Encoding.Unicode;}
            else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF){encoding = Encoding.BigEndianUnicode;}
            else {
                // Strict UTF-8 decoding throws on invalid bytes, and that exception selects
                // GB18030, which needs the code-pages provider registered first.
                try { encoding = new UTF8Encoding(false, true); encoding.GetString(bytes); }
                catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); encoding = Encoding.GetEncoding("GB18030"); }
            }
            text = encoding.GetString(bytes).TrimStart('\uFEFF');
            if (!Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            {
                text = Simplify(@"(?m)^\s{0,3}#{1,6}\s+","");
                text = Simplify(@"(?m)^\s{0,3}(?:[-+*]|\d+[.)])\s+","");
                text = Simplify(@"(?m)^\s*>\s?","");
                text = Simplify(@"!\[([^\]]*)\]\([^)]*\)","$1");
                text = Simplify(@"\[([^\]]+)\]\([^)]*\)","$1");
                // The backreference makes the closing marker match the opening one, so ** pairs
                // only with **.
                text = Simplify(@"(\*\*|__)(.+?)\1","$2");
                notice = "Markdown按可读文本导入：简化标题、列表和链接标记；复杂表格、公式、代码及HTML请在预览中核对。";
            }
        }
        string Simplify(string pattern, string replacement) => Regex.Replace(text, pattern, replacement, RegexOptions.None, TimeSpan.FromSeconds(1));
        // CRLF is replaced before lone CR so every line-ending style splits the same way; lines
        // are trimmed and blank ones dropped.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        return lines.Length == 0 ? throw new InvalidDataException("未提取到文字；扫描图片或只有图片的文档暂不支持。") : new ImportedScript(lines, notice);
    }
}
