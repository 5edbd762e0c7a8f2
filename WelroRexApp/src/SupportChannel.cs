/*
 * Reads optional distribution settings from a JSON file next to the executable and fetches a
 * release manifest over HTTP. Load never throws for a missing file, a read failure or bad JSON;
 * each of these yields an instance whose properties are all null. Addresses from both the channel
 * file and the manifest go through WebAddress, so only absolute http or https URIs survive.
 * CheckAsync turns a downloaded manifest into a Release or throws InvalidDataException.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace WelroRex.App;

/// <summary>
/// 分发渠道配置（程序旁的 support-channel.json，缺省即未配置）：自动更新源、反馈页面、发布清单。
/// </summary>
public sealed class SupportChannel
{
    /// <summary>
    /// Shared client with a 15-second timeout and a 64 KiB response cap, so a slow or oversized
    /// manifest fails the request instead of hanging or growing without bound.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 65536 };

    public string? AutomaticUpdateFeed { get; init; }
    public Uri? FeedbackUrl { get; init; }
    public Uri? UpdateManifest { get; init; }

    /// <summary>
    /// Falls back to 0.0 when the assembly carries no version.
    /// </summary>
    public static Version CurrentVersion { get; } = typeof(SupportChannel).Assembly.GetName().Version ?? new Version(0, 0);

    public sealed record Release(Version Version, string? Notes, Uri Download);
    private sealed record ChannelFile(string? AutomaticUpdateFeed, string? FeedbackUrl, string? UpdateManifest);
    private sealed record ManifestFile(string? Version, string? Notes, string? Download);
    /// <summary>
    /// Web defaults match property names case-insensitively with camelCase, so a JSON key
    /// "download" fills Download.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static SupportChannel Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "support-channel.json");
            if (!File.Exists(path)) return new SupportChannel();
            var file = JsonSerializer.Deserialize<ChannelFile>(File.ReadAllText(path), Json);
            return new SupportChannel
            {
                AutomaticUpdateFeed = string.IsNullOrWhiteSpace(file?.AutomaticUpdateFeed) ? null : file.AutomaticUpdateFeed,
                FeedbackUrl = WebAddress(file?.FeedbackUrl),
                UpdateManifest = WebAddress(file?.UpdateManifest),
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            RunLog.Write("渠道配置读取失败: " + ex.Message);
            return new SupportChannel();
        }
    }

    private static Uri? WebAddress(string? text)
        => Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;

    /// <summary>读取发布清单 {"version","notes","download"}；内容不合格时抛 InvalidDataException。</summary>
    public static async Task<Release> CheckAsync(Uri manifest, CancellationToken ct)
        => ReadManifest(await Client.GetStringAsync(manifest, ct));

    internal static Release ReadManifest(string json)
    {
        var file = JsonSerializer.Deserialize<ManifestFile>(json, Json);
        // If file is null, TryParse fails first and short-circuits, so file! is only reached with
        // a real object. A null document, an unparsable version and a bad download address all end
        // in the same exception.
        if (!Version.TryParse(file?.Version, out var version) || WebAddress(file!.Download) is not { } download)
            throw new InvalidDataException("发布清单缺少有效的版本号或下载地址。");
        return new Release(version, file.Notes, download);
    }

    /// <summary>
    /// Shell execute hands the URL to the system's default handler; the process handle returned, if
    /// any, is released at once.
    /// </summary>
    public static void OpenInBrowser(Uri uri)
        => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
