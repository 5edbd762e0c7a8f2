/*
 * Script summary record with computed display labels for dates and pinning.
 */
namespace WelroRex.Core.Storage;

public sealed record ScriptInfo(
    long Id,
    string Name,
    DateTime CreatedAt,
    int VersionCount,
    bool Pinned = false,
    DateTime? ModifiedAt = null)
{
    /// <summary>
    /// Shows local times, and appends the modification segment only when ModifiedAt is set.
    /// </summary>
    public string DateLabel =>
        $"导入/创建 {CreatedAt.ToLocalTime():MM-dd HH:mm}"
        + (ModifiedAt is not null ? $" · 修改 {ModifiedAt.Value.ToLocalTime():MM-dd HH:mm}" : "");

    public string PinLabel => Pinned ? "取消置顶" : "置顶";
}
