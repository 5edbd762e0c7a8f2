/*
 * Immutable records for stored scripts, their materials and saved revisions; LibraryScript also
 * derives display text from its fields.
 */
using System;

namespace WelroRex.Core.Storage;

public sealed record LibraryScript(
    long Id,
    string Name,
    string Category,
    string DeletedAt,
    bool Pinned = false,
    DateTime CreatedAt = default,
    DateTime? ModifiedAt = null)
{
    /// <summary>
    /// Both times are converted to local time; the modified part is appended only when ModifiedAt
    /// has a value.
    /// </summary>
    public string DateLabel =>
        $"导入/创建 {CreatedAt.ToLocalTime():MM-dd HH:mm}"
        + (ModifiedAt is { } m ? $" · 修改 {m.ToLocalTime():MM-dd HH:mm}" : "");

    public string PinLabel => Pinned ? "取消置顶" : "置顶";

    /// <summary>
    /// A blank or whitespace-only category shows the bare name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Category) ? Name : $"{Name}\u3000 · {Category}";
}

public sealed record ScriptMaterials(string Notes, string Questions);
public sealed record ScriptRevision(long Id, string Name, string Category, string[] Lines, DateTime CreatedAt);
