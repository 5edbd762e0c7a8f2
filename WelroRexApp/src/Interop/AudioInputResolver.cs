/*
 * Finds the system's default capture endpoint and maps it to an index in a caller-supplied device
 * list by name. It returns null when the match is ambiguous or absent, or when the lookup throws.
 */
using NAudio.CoreAudioApi;

namespace WelroRex.App.Interop;

internal static class AudioInputResolver
{
    public static int? SystemDefault(IReadOnlyList<(int Index, string Name)> devices)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            // Either name may be a prefix of the other, so a shortened name still matches,
            // ignoring case.
            var matches = devices.Where(d =>
                device.FriendlyName.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) ||
                d.Name.StartsWith(device.FriendlyName, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Exactly one match is required; two devices sharing a name prefix give null rather
            // than a guess.
            return matches.Length == 1 ? matches[0].Index : null;
        }
        catch (Exception exception)
        {
            RunLog.Write("默认输入设备查询失败: " + exception.Message);
            return null;
        }
    }
}
