// Stand-in for the TinyPinyin library, which no registry here serves. It knows the 3,755
// level-1 characters of GB2312, one toneless reading each (pinyin-gb2312.txt: a reading, a space,
// then its characters); any other character has no reading and gives an empty string.
using System.Reflection;

namespace TinyPinyin;

public static class PinyinHelper
{
    private static readonly Lazy<Dictionary<char, string>> Readings = new(Load);

    public static string GetPinyin(char c) => Readings.Value.TryGetValue(c, out var reading) ? reading : "";

    private static Dictionary<char, string> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("pinyin-gb2312.txt")!;
        using var reader = new StreamReader(stream);
        Dictionary<char, string> map = [];
        while (reader.ReadLine() is { } line)
        {
            var space = line.IndexOf(' ');
            if (space <= 0) continue;
            var reading = line[..space];
            foreach (var c in line.AsSpan(space + 1)) map[c] = reading;
        }
        return map;
    }
}
