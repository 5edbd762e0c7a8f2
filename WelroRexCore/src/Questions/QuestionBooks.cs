/*
 * Stores question books as a header line followed by JSON, and treats any other text as an empty
 * book that keeps the original text. Match normalizes the input and drops enabled entries that
 * fail the excluded and required-any filters. It scores the rest by exact question (3), similar
 * phrasing (2) or keyword containment (1), and keeps only the top priority.
 */
using System.Text;
using System.Text.Json;

namespace WelroRex.Core.Questions;

public static class QuestionBooks
{
    private const string Prefix = "WELROREX-QA/1\n";

    public static QuestionBook Read(string text)
    {
        // A missing header, a JSON error, a null result, any null field or a duplicate Id all fall
        // through to the plain-text book at the end rather than giving a partial book.
        if (text.StartsWith(Prefix, StringComparison.Ordinal)) try
        {
            if (JsonSerializer.Deserialize<QuestionBook>(text[Prefix.Length..]) is { OriginalText: not null, Entries: not null } book
                && book.Entries.All(e => e != null && e.Id != null && e.Question != null && e.Answer != null
                    && e.SimilarQuestions != null && e.Keywords != null && e.Category != null && e.RequiredAny != null && e.Excluded != null)
                && book.Entries.Select(e => e.Id).Distinct().Count() == book.Entries.Length) return book;
        }
        catch (JsonException)
        {
        }

        return new QuestionBook(text, []);
    }

    /// <summary>
    /// An empty book writes back its original text unchanged, so plain text survives a Read then
    /// Write round trip.
    /// </summary>
    public static string Write(QuestionBook book) => book.Entries.Length == 0
        ? book.OriginalText
        : Prefix + JsonSerializer.Serialize(book);

    public static string[] Terms(string value) => value.Split(s_separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();
    /// <summary>
    /// Applies compatibility normalization, keeps only letters and digits and uppercases them, so
    /// "a-b 1" becomes "AB1".
    /// </summary>
    public static string Normalize(string text) => new(text.Normalize(NormalizationForm.FormKC).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static bool Validate(QuestionBook book, out string message)
    {
        var index = Array.FindIndex(book.Entries, e => string.IsNullOrWhiteSpace(e.Question) || string.IsNullOrWhiteSpace(e.Answer));
        message = index < 0 ? "" : $"第{index + 1}条问答请填写标准问题和参考答案。";
        return index < 0;
    }

    public static QuestionMatch Match(QuestionBook book, string input)
    {
        var query = Normalize(input);
        if (query.Length == 0) return new("未匹配", []);
        List<QuestionCandidate> found = [];
        foreach (var entry in book.Entries.Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Question) && !string.IsNullOrWhiteSpace(e.Answer)))
        {
            string[] MatchedTerms(string words) => Terms(words).Where(t => Normalize(t).Length > 0 && query.Contains(Normalize(t), StringComparison.Ordinal)).ToArray();
            // Skips the entry if any excluded term appears, or if it lists required terms and none
            // of them appears.
            if (MatchedTerms(entry.Excluded).Length != 0 || Terms(entry.RequiredAny).Length > 0 && MatchedTerms(entry.RequiredAny).Length == 0) continue;
            if (Normalize(entry.Question) == query) found.Add(new(entry, "标准问题一致", 3));
            else if (entry.SimilarQuestions.Split('\n').Any(q => Normalize(q).Length > 0 && Normalize(q) == query)) found.Add(new(entry, "相似问法一致", 2));
            else if (MatchedTerms(entry.Keywords) is { Length: > 0 } keywords) found.Add(new(entry, "命中关键词：" + string.Join("、", keywords), 1));
        }

        if (found.Count == 0) return new("未匹配", []);
        // Every candidate tied at the highest priority is returned and reported as a conflict.
        var best = found.Where(c => c.Priority == found.Max(x => x.Priority)).ToArray();
        return new(best.Length == 1 ? "已匹配" : "多条冲突，请细化规则", best);
    }

    private static readonly char[] s_separators = ['，', ',', '；', ';', '\n', '\r', '|'];
}
