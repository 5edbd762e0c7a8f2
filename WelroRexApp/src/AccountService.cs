/*
 * Manages a phone-based account session against an HTTPS service named in account-channel.json
 * beside the executable, and answers feature and limit questions from the last known account
 * snapshot. The constructor reads that channel file and, only when its base URL passes validation,
 * restores a session cached on disk under Windows DPAPI current-user protection. Login, Refresh,
 * BindInvite and SignOut each take one semaphore, send requests through CallAsync, then either
 * persist the new session with Remember or drop it with Forget. KeepFresh polls the account every
 * five minutes until Dispose cancels it.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace WelroRex.App;

sealed class AccountService : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a failure status in CallAsync; bodies
    /// larger than 65536 bytes fail while being buffered.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 65536,
    };

    readonly string _cache = Path.Combine(LocalData.Root, "account-state.dat");
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Allows one account operation at a time, so login, refresh, invite binding and sign-out
    /// cannot interleave their reads of _session with Remember or Forget.
    /// </summary>
    readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Stays null when the channel file is missing, unreadable or has an unacceptable base URL;
    /// IsConfigured and CallAsync both depend on it.
    /// </summary>
    readonly Uri? _endpoint;
    Session? _session;

    internal AccountService()
    {
        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "account-channel.json"));
            Channel? channel = JsonSerializer.Deserialize<Channel>(bytes, Json);
            RequireSignIn = channel?.RequireSignIn == true;
            // The invite page must be HTTPS with no user info and no query, because InviteLink
            // replaces the query with its own ref parameter.
            if (Uri.TryCreate(channel?.InviteLandingUrl, UriKind.Absolute, out Uri? invite)
                && invite.Scheme == Uri.UriSchemeHttps
                && invite.UserInfo.Length == 0 && invite.Query.Length == 0)
            {
                InviteLandingUrl = invite;
            }

            if (Uri.TryCreate(channel?.ApiBaseUrl, UriKind.Absolute, out Uri? parsed)
                && parsed.Scheme == Uri.UriSchemeHttps && parsed.UserInfo.Length == 0
                && parsed.Query.Length == 0 && parsed.Fragment.Length == 0)
            {
                // Forcing one trailing slash makes relative routes append under the base path: a
                // base ending in /api becomes /api/, so "auth/code" resolves to /api/auth/code
                // instead of replacing the api segment.
                _endpoint = new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/");
                // Read only after _endpoint is set, because Entropy mixes the endpoint URI into
                // DPAPI; a cache written for a different endpoint fails to unprotect and is
                // ignored.
                _session = ReadSession();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // On failure the defaults remain: RequireSignIn is false and no endpoint is set.
            RunLog.Write("账号渠道配置读取失败，继续使用本地公测入口。");
        }
    }

    internal bool IsConfigured => _endpoint != null;
    internal bool RequireSignIn { get; }
    Uri? InviteLandingUrl { get; }
    internal AccountSnapshot? Snapshot => Volatile.Read(ref _session)?.Account;

    /// <summary>
    /// Null unless both an invite page and a non-empty invite code exist; the code is escaped, so
    /// "A B" becomes ref=A%20B.
    /// </summary>
    internal string? InviteLink
        => InviteLandingUrl is { } url && Snapshot is { InviteCode.Length: > 0 } account
            ? new UriBuilder(url) { Query = "ref=" + Uri.EscapeDataString(account.InviteCode!) }.Uri.AbsoluteUri
            : null;

    internal string Edition => Snapshot?.BillingEnabled == true ? "页伴" : "页伴 · 公测版";
    /// <summary>
    /// No snapshot gives 0 when sign-in is required, otherwise null; an unauthorized account gives
    /// 0; authorized without billing gives null; with billing the snapshot's script limit is used.
    /// </summary>
    internal int? ScriptLimit => Snapshot is { } account
        ? account.Authorized ? account.BillingEnabled ? account.Limits.Scripts : (int?)null : 0
        : RequireSignIn ? 0 : (int?)null;

    /// <summary>
    /// Follows the same tiers as ScriptLimit; under billing a missing Features object or missing
    /// flag allows the feature, since only an explicit false denies it.
    /// </summary>
    internal bool CanUse(AccountFeature feature)
    {
        AccountSnapshot? account = Snapshot;
        if (account is null) return !RequireSignIn;
        if (!account.Authorized) return false;
        if (!account.BillingEnabled) return true;
        return feature switch
        {
            AccountFeature.DualScreen => account.Features?.DualScreen != false,
            AccountFeature.QuickSwitch => account.Features?.QuickSwitch != false,
            AccountFeature.ReferenceResume => account.Features?.ReferenceResume != false,
            _ => false,
        };
    }

    internal static string FeatureLabel(AccountFeature feature) => feature switch
    {
        AccountFeature.DualScreen => "双屏同步",
        AccountFeature.QuickSwitch => "一键切稿",
        AccountFeature.ReferenceResume => "问答接回",
        _ => throw new ArgumentOutOfRangeException(nameof(feature)),
    };

    internal string FeatureDenied(AccountFeature feature)
        => Snapshot is null ? "请先登录，再使用" + FeatureLabel(feature) + "。"
            : "当前账号档位未开放" + FeatureLabel(feature) + "。";

    /// <summary>
    /// Runs outside the semaphore and without a token; the returned challenge id is what Login
    /// sends back with the code.
    /// </summary>
    internal async Task<string> RequestCode(string phone, CancellationToken ct)
        => (await CallAsync<Challenge>(HttpMethod.Post, "auth/code", new { phone }, null, ct)).ChallengeId;

    internal async Task Login(string phone, string challengeId, string code, string? inviteCode,
                              CancellationToken ct)
    {
        await _operation.WaitAsync(ct);
        try
        {
            string device = DeviceId();
            // Remember rejects a session lacking a token, account id or limits, so the previous
            // session stays in place when the response is incomplete.
            Remember(await CallAsync<Session>(HttpMethod.Post, "auth/login",
                new { phone, challengeId, code, inviteCode, device }, null, ct));
        }
        finally
        {
            _operation.Release();
        }
    }

    internal async Task Refresh(CancellationToken ct)
    {
        await UpdateSnapshot(HttpMethod.Get, "account", null, ct);
    }

    internal async Task BindInvite(string inviteCode, CancellationToken ct)
    {
        await UpdateSnapshot(HttpMethod.Post, "account/invite", new { inviteCode }, ct);
    }

    /// <summary>
    /// With no session, a GET silently does nothing while a POST raises the same unauthorized error
    /// the server would, so BindInvite reports that sign-in is needed.
    /// </summary>
    async Task UpdateSnapshot(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        await _operation.WaitAsync(ct);
        try
        {
            Session? current = _session;
            if (current is null)
            {
                if (method == HttpMethod.Post) throw new AccountRequestException(HttpStatusCode.Unauthorized, "unauthorized");
                return;
            }
            try
            {
                AccountSnapshot account = await CallAsync<AccountSnapshot>(method, route, body, current.Token, ct);
                // A snapshot for a different account is refused rather than merged into the
                // current session.
                if (account.AccountId != current.Account.AccountId) throw new InvalidDataException("账号信息不一致。");
                Session updated = current with { Account = account };
                // Record equality skips the encrypt-and-write step when the refreshed copy
                // compares equal to the stored session.
                if (updated != current) Remember(updated);
            }
            catch (AccountRequestException failure) when (failure.SessionRejected)
            {
                // A rejected token clears the local session before the error reaches the caller.
                Forget();
                throw;
            }
        }
        finally
        {
            _operation.Release();
        }
    }

    internal async Task SignOut(CancellationToken ct)
    {
        await _operation.WaitAsync(ct);
        try
        {
            Session? current = _session;
            if (current != null)
            {
                // A logout that the server rejects as unauthorized still signs out locally; any
                // other failure propagates and skips Forget.
                try { await CallAsync<JsonElement>(HttpMethod.Post, "auth/logout", new { }, current.Token, ct); }
                catch (AccountRequestException failure) when (failure.SessionRejected) { }
            }
            Forget();
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>
    /// Refreshes immediately, then on each five-minute tick; the listed errors are swallowed so one
    /// failed refresh does not end the loop, and it returns once the stop token is cancelled.
    /// </summary>
    internal async Task KeepFresh()
    {
        CancellationToken stop = _stop.Token;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Refresh(stop);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or AccountRequestException
                or InvalidDataException or IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException or OperationCanceledException)
            {
                if (stop.IsCancellationRequested) return;
            }

            try
            {
                if (!await timer.WaitForNextTickAsync(stop)) return;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Requests carrying a token also send the hashed device id; on a failure status the body's
    /// error code becomes the exception message that SessionRejected and UserMessage inspect.
    /// </summary>
    async Task<T> CallAsync<T>(HttpMethod method, string route, object? body, string? token, CancellationToken ct)
    {
        if (_endpoint is null) throw new InvalidOperationException("账号服务尚未配置。");
        using var request = new HttpRequestMessage(method, new Uri(_endpoint, route));
        if (body != null) request.Content = JsonContent.Create(body);
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-WelroRex-Device", DeviceId());
        }

        using HttpResponseMessage response = await Client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // A non-JSON or empty error body leaves the code null.
            try { error = (await response.Content.ReadFromJsonAsync<ApiError>(Json, ct))?.Error; }
            catch (JsonException) { }
            throw new AccountRequestException(response.StatusCode, error);
        }

        // A body of JSON null is treated as invalid data rather than returned as a default.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new InvalidDataException("账号响应为空。");
    }

    Session? ReadSession()
    {
        try
        {
            // A missing or oversized cache file counts as no session.
            if (!File.Exists(_cache) || new FileInfo(_cache).Length > 64 * 1024) return null;
            byte[] encrypted = Convert.FromBase64String(File.ReadAllText(_cache));
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, Entropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Session? session = JsonSerializer.Deserialize<Session>(plain, Json);
            // Applies the same completeness rule as Remember, so a partial cached session is
            // treated as absent.
            return session is { Token.Length: > 0, Account.AccountId.Length: > 0, Account.Limits: not null }
                ? session : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or FormatException or System.Security.Cryptography.CryptographicException or JsonException)
        {
            return null;
        }
    }

    void Remember(Session session)
    {
        if (session is not { Token.Length: > 0, Account.AccountId.Length: > 0, Account.Limits: not null })
            throw new InvalidDataException("账号响应不完整。");
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session, Json);
        byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(
            plain, Entropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The file is written before the in-memory swap, so a failed write leaves the old session
        // active.
        LocalData.AtomicWrite(_cache, Convert.ToBase64String(encrypted));
        Volatile.Write(ref _session, session);
    }

    /// <summary>
    /// Binds the protected cache to this endpoint; callers reach it only after _endpoint is set.
    /// </summary>
    byte[] Entropy() => Encoding.UTF8.GetBytes("WelroRex.Account.v1:" + _endpoint!.AbsoluteUri);

    void Forget()
    {
        // Memory is cleared first, so even if deleting the file fails the session is no longer
        // used.
        Volatile.Write(ref _session, null);
        if (File.Exists(_cache)) File.Delete(_cache);
    }

    /// <summary>
    /// Returns the SHA-256 of a prefixed, trimmed, lower-cased MachineGuid from the 64-bit registry
    /// view as 64 lower-case hex characters, throwing when the value is missing.
    /// </summary>
    static string DeviceId()
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string? guid = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrEmpty(guid)) throw new InvalidOperationException("无法读取本机设备标识。");
        byte[] salt = Encoding.UTF8.GetBytes("WelroRex.Device.v1:" + guid.Trim().ToLowerInvariant());
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(salt)).ToLowerInvariant();
    }

    public void Dispose()
    {
        // Cancelling the token ends KeepFresh at its next wait or refresh.
        _stop.Cancel();
        _stop.Dispose();
    }

    sealed record Channel(string ApiBaseUrl, bool RequireSignIn, string? InviteLandingUrl = null);
    sealed record Challenge(string ChallengeId);
    sealed record Session(string Token, AccountSnapshot Account);
    sealed record ApiError(string Error);
}

sealed partial class AccountRequestException : Exception
{
    HttpStatusCode status;

    /// <summary>
    /// True only for 401 or 403 whose error code is "unauthorized", which also matches the
    /// exception UpdateSnapshot raises when no session exists.
    /// </summary>
    internal bool SessionRejected => status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
        && Message == "unauthorized";

    /// <summary>
    /// Maps server error codes to messages for display; any other code falls back to a generic
    /// service-unavailable message.
    /// </summary>
    internal string UserMessage => Message switch
    {
        "rate_limited" => "请求太频繁，请稍后重试。",
        "invalid_code" => "验证码错误或已失效，请核对后重试。",
        "invalid_invite" => "邀请码不可用，请核对后重试。",
        "invite_closed" => "当前账号已绑定邀请码或已有订单，无法再绑定。请刷新账号状态。",
        "device_limit" => "该账号的设备数已达上限。请先在其他设备退出登录。",
        "same_device" => "同一设备上的账号不能互相邀请。",
        "unauthorized" => "登录已失效，请重新登录。",
        "sms_unavailable" => "暂时无法发送短信，请稍后重试。",
        "invalid_input" => "请检查手机号、验证码或邀请码格式。",
        _ => "账号服务暂时不可用，请稍后重试。",
    };
}
