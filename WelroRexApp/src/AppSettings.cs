/*
 * Holds the prompter screen's options as one JSON-serialised object in the profile folder. Load
 * and Save only delegate to LocalData. A missing or unreadable file therefore yields an instance
 * with the defaults below, and write failures are logged rather than thrown. Properties absent
 * from an older file keep their initializer values, because deserialisation starts from a freshly
 * constructed instance.
 */
namespace WelroRex.App;

/// <summary>提词屏设置（profile/settings.json）；默认值与 LinePool 自身的默认值一致。</summary>
public sealed class AppSettings
{
    private const string File = "settings.json";

    public Dictionary<string, string> HotkeyBindings { get; set; } = [];
    public string MicrophoneName { get; set; } = "";
    public double MicGain { get; set; } = 1;
    public bool MonitorInAuto { get; set; }
    public bool AllowJump { get; set; } = true;
    public string MatchScope { get; set; } = "screen";
    public double FontSize { get; set; } = 40;
    public double LetterSpacing { get; set; }
    public double LineSpacing { get; set; } = 1.75;
    public string TextAlign { get; set; } = "Left";
    public string TextColor { get; set; } = "#FFFFFF";
    public string ReadColor { get; set; } = "#FFD54A";
    public double RefLineRatio { get; set; } = 0.30;
    public double RefLineOpacity { get; set; } = 0.65;
    public bool RefLineDashed { get; set; }
    public bool MirrorText { get; set; }
    public double BackdropOpacity { get; set; } = 0.75;

    public static AppSettings Load() => LocalData.ReadProfile<AppSettings>(File);
    public void Save() => LocalData.WriteProfile(File, this);
}
