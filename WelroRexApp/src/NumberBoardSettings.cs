/*
 * Persists the number board as JSON through LocalData. Load returns whatever the file held, so
 * Count and ScriptIds can be out of range until Sanitize runs.
 */
namespace WelroRex.App;

/// <summary>数字选稿板设置（profile/number-board.json）：显示个数 1–50，每格只存稿件 ID（0 为未设置）。</summary>
public sealed class NumberBoardSettings
{
    public const int MaxCount = 50;
    private const string File = "number-board.json";

    public int Count { get; set; } = 10;
    public long[] ScriptIds { get; set; } = new long[MaxCount];
    public bool AlwaysOnTop { get; set; } = true;

    /// <summary>个数夹到 1–50，格子补齐或截到 50 个，负数 ID 视为未设置。</summary>
    public void Sanitize()
    {
        Count = Math.Clamp(Count, 1, MaxCount);
        var ids = new long[MaxCount];
        // For example, Count 80 becomes 50, and ScriptIds [5, -2, 7] becomes 50 slots starting 5,
        // 0, 7; a null array gives 50 zeros.
        for (var i = 0; i < Math.Min(MaxCount, ScriptIds?.Length ?? 0); i++) ids[i] = Math.Max(0, ScriptIds![i]);
        ScriptIds = ids;
    }

    public static NumberBoardSettings Load() => LocalData.ReadProfile<NumberBoardSettings>(File);
    public void Save() => LocalData.WriteProfile(File, this);
}
