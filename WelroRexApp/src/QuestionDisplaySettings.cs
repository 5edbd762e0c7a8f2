/*
 * Stores the question screen's look as JSON through LocalData. Colours stay plain strings, and
 * IsColor lets readers check them before use: "#B7CADF" and "#80B7CADF" pass, while "#FFF" or
 * "B7CADF" fail.
 */
using System.Text.RegularExpressions;

namespace WelroRex.App;

/// <summary>问答屏显示设置（profile/question-display.json）。</summary>
public sealed partial class QuestionDisplaySettings
{
    private const string File = "question-display.json";

    public double BackdropOpacity { get; set; } = 0.8;
    public double FontSize { get; set; } = 22;
    /// <summary>参考区占问答屏高度的比例（0.2–0.8），其余为常用区。</summary>
    public double RealtimeRatio { get; set; } = 0.5;
    public double DividerOpacity { get; set; } = 0.6;
    public string DividerColor { get; set; } = "#B7CADF";
    public string QuestionColor { get; set; } = "#B7CADF";
    public string AnswerColor { get; set; } = "#F1F5FA";

    /// <summary>#RRGGBB 或 #AARRGGBB。</summary>
    public static bool IsColor(string? value) => value is not null && ColorPattern().IsMatch(value);

    /// <summary>
    /// Anchored at both ends, so no leading or trailing characters are allowed.
    /// </summary>
    [GeneratedRegex("^#(?:[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")]
    private static partial Regex ColorPattern();

    public static QuestionDisplaySettings Load() => LocalData.ReadProfile<QuestionDisplaySettings>(File);
    public void Save() => LocalData.WriteProfile(File, this);
}
