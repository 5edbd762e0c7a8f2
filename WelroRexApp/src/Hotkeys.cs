/*
 * Defines the global shortcut table and parses binding text into a modifier mask and a Win32
 * virtual-key code. Each Definition pairs a binding key and its default text with an HkAction.
 * Every default carries a modifier and so passes TryParse. The Mod constants are single bits with
 * the values of the Win32 MOD_ flags and are OR-ed into one mask.
 */
namespace WelroRex.App;

/// <summary>全局快捷键：设置里可改的每一项（键名、默认组合、动作），以及 "Alt+P"、"Ctrl+Shift+F9"、"F9" 这类文本的解析。</summary>
public static class Hotkeys
{
    public sealed record Definition(string Key, string Default, HkAction Action);

    public const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8;

    public static readonly Definition[] Table =
    [
        new("play", "Alt+P", HkAction.Play),
        new("mode", "Alt+M", HkAction.Mode),
        new("speed", "Alt+S", HkAction.Speed),
        new("speedUp", "Ctrl+Alt+Up", HkAction.SpeedUp),
        new("speedDown", "Ctrl+Alt+Down", HkAction.SpeedDown),
        new("prev", "Alt+Up", HkAction.Prev),
        new("next", "Alt+Down", HkAction.Next),
        new("previousParagraph", "Alt+PageUp", HkAction.PreviousParagraph),
        new("nextParagraph", "Alt+PageDown", HkAction.NextParagraph),
        new("top", "Alt+Home", HkAction.Top),
        new("jumplock", "Alt+J", HkAction.JumpLock),
        new("script", "Alt+C", HkAction.Script),
        new("fontUp", "Alt+Right", HkAction.FontUp),
        new("fontDown", "Alt+Left", HkAction.FontDown),
        new("align", "Alt+A", HkAction.Align),
        new("guide", "Alt+G", HkAction.Guide),
        new("bg", "Alt+B", HkAction.BgCycle),
        new("hide", "Alt+H", HkAction.Hide),
        new("through", "Alt+T", HkAction.Through),
        new("exclude", "Alt+E", HkAction.Exclude),
        new("questions", "Alt+Q", HkAction.Questions),
        new("numberBoard", "Alt+N", HkAction.NumberBoard),
        new("settings", "Alt+O", HkAction.Settings),
        new("quit", "Alt+X", HkAction.Quit),
    ];

    /// <summary>
    /// Matching ignores case, so "Alt+pageup" works; like letters, named keys are refused without a
    /// modifier.
    /// </summary>
    private static readonly Dictionary<string, uint> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Up"] = 0x26, ["Down"] = 0x28, ["Left"] = 0x25, ["Right"] = 0x27, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
        ["Home"] = 0x24, ["End"] = 0x23, ["Space"] = 0x20, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
    };

    /// <summary>
    /// Modifiers (Ctrl, Alt, Shift, Win) joined by '+' before one key: a letter, a digit, F1–F24
    /// or a named key. Only function keys may stand alone; a repeated modifier or an unknown key
    /// is refused.
    /// </summary>
    public static bool TryParse(string text, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0; virtualKey = 0;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        // Split always returns at least one part; an empty part catches "", "Alt+", "+P" and
        // "Ctrl++P".
        if (parts.Length == 0 || parts.Any(p => p.Length == 0)) return false;
        // Every part before the last must be a distinct modifier: "Alt+Alt+P" fails on the second
        // Alt, and "Ctrl+Q+P" fails on Q.
        foreach (var part in parts[..^1])
        {
            uint mod = part.ToLowerInvariant() switch { "ctrl" or "control" => ModControl, "alt" => ModAlt, "shift" => ModShift, "win" => ModWin, _ => 0 };
            if (mod == 0 || (modifiers & mod) != 0) { modifiers = 0; return false; }
            modifiers |= mod;
        }
        var key = parts[^1];
        bool function = false;
        // Letters map to their upper-case character code, so "Alt+p" gives 'P' (0x50); digits map
        // to their own character code.
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])) virtualKey = char.ToUpperInvariant(key[0]);
        else if (key.Length is 2 or 3 && (key[0] is 'F' or 'f') && int.TryParse(key[1..], out var n) && n is >= 1 and <= 24) { virtualKey = (uint)(0x70 + n - 1); function = true; }
        else if (Named.TryGetValue(key, out var named)) virtualKey = named;
        // Zero means no branch matched, as for "Alt+F25" or "Alt+Tab". "F9" alone passes as 0x70 +
        // 9 − 1 = 0x78 with no modifiers, while a bare "P" or "Home" is refused; both outputs are
        // reset on failure.
        if (virtualKey == 0 || (modifiers == 0 && !function)) { modifiers = 0; virtualKey = 0; return false; }
        return true;
    }
}
