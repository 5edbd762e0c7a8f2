/*
 * Holds the current script's question book behind one lock and hands out immutable snapshots of
 * its usable entries. SetContext replaces the book and bumps an epoch only when the script, name
 * or payload differs. SelectReference needs the current epoch, so a selection made against an
 * older book is refused. Changed is raised outside the lock after each real update.
 */
namespace WelroRex.Core.Questions;

public sealed record QuestionFeedSnapshot(long Epoch, long ScriptId, string ScriptName, QuestionEntry[] Entries, QuestionEntry? CurrentReference)
{
    public bool HasRules => Entries.Length != 0;
}

public sealed class QuestionFeed
{
    public event Action? Changed;
    public long SetContext(long scriptId, string name, string payload)
    {
        long epoch;
        lock (_sync)
        {
            // An identical context returns the existing epoch without clearing the selection or
            // raising Changed.
            if (_scriptId == scriptId && _name == name && _payload == payload) return _epoch;
            epoch = ++_epoch; _scriptId = scriptId; _name = name; _payload = payload; _book = QuestionBooks.Read(payload); _selected = null;
        }
        Changed?.Invoke();
        return epoch;
    }

    public QuestionFeedSnapshot Snapshot()
    {
        // The reference is null when the selected Id is not among the available entries.
        lock (_sync) { var entries = Available(_book.Entries).ToArray(); return new(_epoch, _scriptId, _name, entries, entries.FirstOrDefault(e => e.Id == _selected)); }
    }

    public bool SelectReference(long epoch, string id)
    {
        lock (_sync)
        {
            // Fails when the script id is not positive, the epoch is stale, or the id is not an
            // available entry.
            if (_scriptId <= 0 || epoch != _epoch || !Available(_book.Entries).Any(e => e.Id == id)) return false;
            if (_selected == id) return true;
            _selected = id;
        }
        Changed?.Invoke();
        return true;
    }

    public QuestionEntry[] Search(string query, string category = "")
    {
        lock (_sync) return SearchEntries(_book.Entries, query, category);
    }

    public static QuestionEntry[] SearchEntries(IEnumerable<QuestionEntry> entries, string query, string category = "")
    {
        if (query.Length > 2_000) return [];
        var words = query.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(QuestionBooks.Normalize).Where(s => s.Length > 0).ToArray();
        // Each whitespace-separated word must appear, after Normalize, in some field. A nonblank
        // query that normalizes to nothing matches no entry, while a blank query keeps every
        // available entry.
        if (!string.IsNullOrWhiteSpace(query) && words.Length == 0) return [];
        return Available(entries).Where(e => (category.Length == 0 || e.Category.Trim() == category)
            && words.All(word => new[] { e.Question, e.Answer, e.SimilarQuestions, e.Keywords, e.Category }
                .Any(field => QuestionBooks.Normalize(field).Contains(word, StringComparison.Ordinal))))
            .ToArray();
    }

    private static IEnumerable<QuestionEntry> Available(IEnumerable<QuestionEntry> entries) =>
        entries.Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Question) && !string.IsNullOrWhiteSpace(e.Answer));

    private readonly object _sync = new();
    private long _epoch, _scriptId;
    private string _name = "", _payload = "";
    private QuestionBook _book = new("", []);
    private string? _selected;
}
