/*
 * Immutable records describe question entries with optional matching fields, a book pairing
 * entries with their source text, and match results wrapping candidates that carry a reason and
 * priority.
 */
namespace WelroRex.Core.Questions;

public sealed record QuestionEntry(
    string Id,
    string Question,
    string Answer,
    string SimilarQuestions = "",
    string Keywords = "",
    string Category = "",
    bool Enabled = true,
    string RequiredAny = "",
    string Excluded = "",
    bool Pinned = false);

public sealed record QuestionBook(string OriginalText, QuestionEntry[] Entries);

public sealed record QuestionCandidate(QuestionEntry Entry, string Reason, int Priority);

public sealed record QuestionMatch(string Status, QuestionCandidate[] Candidates);
