/*
 * Builds four WPF dialogs: account sign-in, local data export and import, update checking, and
 * feedback writing. Each one is returned to the caller without being shown. Every dialog starts
 * from Create, which makes a titled, scrolling window, and then fills its stack with widgets from
 * the Label, Input, TextArea and ActionButton helpers. A dialog's state lives in local variables
 * captured by its event handlers, so each window keeps its own busy flags, timers and
 * cancellation, and the class has no fields. Account, storage and update work is passed to
 * AccountService, LocalData, DesktopUpdates and SupportChannel, and the dialogs turn the
 * exceptions they catch into status text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WelroRex.Core.Storage;

namespace WelroRex.App;

/// <summary>The account, data transfer, update, and feedback windows.</summary>
static class SupportWindows
{
    /// <summary>
    /// Builds the account dialog. When nobody is signed in, it shows an SMS-code login form;
    /// otherwise it shows tier details, invite actions and an invite-binding form. The visible
    /// panel is always decided by Render from account.Snapshot, so every handler ends by
    /// re-rendering through Run. When requireLogin is true, a successful authorized login sets
    /// DialogResult to true, and the wording for a missing account service changes.
    /// </summary>
    internal static Window CreateAccount(AccountService account, bool requireLogin = false)
    {
        var (window, stack) = Create("我的账号", 530);
        var edition = Label(account.Edition);
        var state = Label("");
        var message = Label("");
        var form = new StackPanel();
        var phone = Input("手机号", 15);
        var code = Input("短信验证码", 6);
        var invite = Input("邀请码", 24);
        var optionalInvite = new Expander { Header = "有邀请码？（选填）", Content = invite };
        var send = ActionButton("发送验证码");
        var login = ActionButton("登录 / 注册");
        var refresh = ActionButton("刷新档位");
        var copyCode = ActionButton("复制邀请码");
        var copyLink = ActionButton("复制邀请链接");
        var logout = ActionButton("退出登录");
        var signedIn = new StackPanel();
        var accountActions = new WrapPanel();
        accountActions.Children.Add(refresh);
        accountActions.Children.Add(logout);
        signedIn.Children.Add(accountActions);
        var invitation = Label("邀请好友");
        invitation.FontWeight = FontWeights.SemiBold;
        invitation.Margin = new Thickness(0, 14, 0, 8);
        signedIn.Children.Add(invitation);
        var inviteCodeLabel = Label("");
        signedIn.Children.Add(inviteCodeLabel);
        var inviteActions = new WrapPanel();
        inviteActions.Children.Add(copyCode);
        inviteActions.Children.Add(copyLink);
        signedIn.Children.Add(inviteActions);
        var receivedInvite = Input("好友的邀请码", 24);
        var bind = ActionButton("绑定邀请码");
        bind.IsEnabled = false;
        var bindForm = new StackPanel();
        bindForm.Children.Add(Label("首笔付款前可绑定一次。"));
        bindForm.Children.Add(receivedInvite);
        bindForm.Children.Add(bind);
        var bindInvite = new Expander { Header = "填写好友的邀请码", Content = bindForm };
        signedIn.Children.Add(bindInvite);
        stack.Children.Add(edition);
        stack.Children.Add(state);
        stack.Children.Add(form);
        stack.Children.Add(signedIn);
        stack.Children.Add(message);

        form.Children.Add(Label("手机号"));
        form.Children.Add(phone);
        form.Children.Add(send);
        form.Children.Add(Label("短信验证码"));
        form.Children.Add(code);
        form.Children.Add(login);
        form.Children.Add(optionalInvite);

        // challengeId and challengedPhone record the last code request. Login is allowed only
        // while the typed phone still equals challengedPhone. resendAt starts at MinValue so the
        // first send is never throttled.
        string? challengeId = null;
        string? challengedPhone = null;
        var resendAt = DateTimeOffset.MinValue;
        var resendTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        var lifetime = new CancellationTokenSource();
        var closed = false;
        var busy = false;

        // Cancels any in-flight request. If a request is still running, disposing the token source
        // is left to Run's finally block, because disposing it here would pull it out from under
        // the awaited call.
        window.Closed += (_, _) =>
        {
            closed = true;
            resendTimer.Stop();
            lifetime.Cancel();
            if (!busy) lifetime.Dispose();
        };

        // Normalizes the phone field by trimming it and dropping a leading +86 plus any spaces
        // after it. For example, "+86 13912345678" becomes "13912345678".
        string Phone()
        {
            var text = phone.Text.Trim();
            return text.StartsWith("+86", StringComparison.Ordinal) ? text[3..].TrimStart() : text;
        }
        // Recomputes every login-form enabled state from the fields and the cooldown. The
        // remaining seconds are rounded up, so 59.2 s left shows 60 and the button unlocks only
        // when the count is truly zero. Send needs 11 digits starting with 1 and then 3–9. Login
        // needs a live challenge and exactly six digits. Enter triggers send before a challenge
        // exists and login after. The tick timer stops itself once the cooldown runs out.
        void Sync()
        {
            var remaining = Math.Max(0, (int)Math.Ceiling((resendAt - DateTimeOffset.UtcNow).TotalSeconds));
            var challenged = challengeId is not null && challengedPhone == Phone();
            send.Content = remaining > 0 ? $"重新发送（{remaining} 秒）" : "发送验证码";
            send.IsEnabled = remaining == 0 && System.Text.RegularExpressions.Regex.IsMatch(Phone(), "^1[3-9][0-9]{9}$");
            code.IsEnabled = challenged;
            login.IsEnabled = challenged && System.Text.RegularExpressions.Regex.IsMatch(code.Text.Trim(), "^[0-9]{6}$");
            send.IsDefault = !challenged;
            login.IsDefault = challenged;
            if (remaining == 0) resendTimer.Stop();
        }
        resendTimer.Tick += (_, _) => Sync();
        // Editing the phone away from the challenged number clears the code, so a code can't be
        // submitted for a different number.
        phone.TextChanged += (_, _) =>
        {
            if (challengedPhone != Phone()) code.Clear();
            Sync();
        };
        code.TextChanged += (_, _) => Sync();
        window.Loaded += (_, _) =>
        {
            if (form.IsVisible) phone.Focus();
        };

        // Refreshes every label and visibility from the current snapshot and configuration. It
        // also disables both panels while a request is busy, then calls Sync so the button states
        // match.
        void Render()
        {
            var snapshot = account.Snapshot;
            edition.Text = account.Edition;
            // The login form appears only when the service is configured and nobody is signed in.
            // Signed-in details appear whenever a snapshot exists.
            form.Visibility = account.IsConfigured && snapshot is null ? Visibility.Visible : Visibility.Collapsed;
            signedIn.Visibility = snapshot is null ? Visibility.Collapsed : Visibility.Visible;
            // Known tier codes get display names. Any other tier value is shown as received.
            var tier = snapshot?.Tier switch
            {
                "beta" => "公测版",
                "free" => "免费版",
                "pro" => "专业版",
                _ => snapshot?.Tier
            };
            // Without a snapshot, this shows a hint chosen by configuration and requireLogin. With
            // one, it starts with the tier and authorization state, then adds each line whose data
            // is present: expiry in local time, device count when both numbers exist, and the
            // script limit and per-feature availability only when billing is enabled.
            state.Text = snapshot is null
                           ? account.IsConfigured
                               ? "使用手机号登录，首次验证会创建账号。"
                               : requireLogin
                                   ? "账号地址未配置或无效，请联系安装包提供者。"
                                   : "账号服务尚未接通。当前可使用公测功能。"
                           : $"当前档位：{tier} · {(snapshot.Authorized ? "授权有效" : "授权已停用")}" +
                             (snapshot.ExpiresAt is { } expires ? $"\n到期：{expires.ToLocalTime():yyyy-MM-dd HH:mm}" : "") +
                             (snapshot.ActiveDevices is { } active && snapshot.MaxDevices is { } max ? $"\n已登录设备：{active} / {max}" : "") +
                             (snapshot.BillingEnabled && snapshot.Limits.Scripts is { } scripts ? $"\n稿件上限：{scripts}" : "") +
                             (snapshot.BillingEnabled
                                  ? "\n" + string.Join(" · ", Enum.GetValues<AccountFeature>()
                                            .Select(feature => $"{AccountService.FeatureLabel(feature)}：{(account.CanUse(feature) ? "可用" : "未开放")}"))
                                  : "");
            inviteCodeLabel.Text = snapshot?.InviteCode is { Length: > 0 } inviteCode ? $"我的邀请码：{inviteCode}" : "";
            copyCode.IsEnabled = inviteCodeLabel.Text.Length > 0;
            copyLink.Visibility = account.InviteLink is null ? Visibility.Collapsed : Visibility.Visible;
            bindInvite.Visibility = snapshot?.CanBindInvite is true ? Visibility.Visible : Visibility.Collapsed;
            // Chained assignment, so the form and the signed-in panel are enabled or disabled
            // together.
            form.IsEnabled = signedIn.IsEnabled = !busy;
            Sync();
        }

        // Runs one account request at a time. It returns at once if another is in flight or the
        // window has closed. Exceptions are grouped into three user messages: the service's own
        // message, a connectivity message, and a local storage message. Anything else still
        // propagates.
        async Task Run(Func<CancellationToken, Task> action)
        {
            if (busy || closed) return;
            busy = true;
            message.Text = "正在连接…";
            Render();
            try
            {
                await action(lifetime.Token);
            }
            catch (AccountRequestException exception)
            {
                if (!closed) message.Text = exception.UserMessage;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException)
            {
                if (!closed) message.Text = "暂时无法连接账号服务。已登录时会继续使用上次刷新到的档位。";
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or InvalidOperationException)
            {
                if (!closed) message.Text = "无法读取或保存账号信息，请重试。";
            }
            finally
            {
                busy = false;
                // Render is skipped after close. The token source is disposed here instead,
                // because the Closed handler left it alive while this request was busy.
                if (closed) lifetime.Dispose(); else Render();
            }
        }

        send.Click += async (_, _) =>
        {
            // The number is captured before the request, so typing during the await can't change
            // which number the challenge is tied to.
            var number = Phone();
            var sent = false;
            await Run(async ct =>
            {
                var id = await account.RequestCode(number, ct);
                if (closed) return;
                challengeId = id;
                challengedPhone = number;
                code.Clear();
                // Starts a 60-second resend cooldown. The timer ticks Sync once a second until the
                // cooldown ends.
                resendAt = DateTimeOffset.UtcNow.AddSeconds(60);
                resendTimer.Start();
                message.Text = "验证码已发送，请查看手机短信。";
                sent = true;
            });
            // Focus moves to the code box only after a successful send, and only if the window is
            // still open.
            if (sent && !closed) code.Focus();
        };
        login.Click += async (_, _) =>
        {
            // Guards against a stale challenge. The button can be enabled while Sync hasn't yet
            // caught up with an edit.
            if (challengeId is null || challengedPhone != Phone())
            {
                message.Text = "请先给这个手机号发送验证码。";
                return;
            }
            var otp = code.Text.Trim();
            // The referral code is sent only while its expander is open. A collapsed or empty
            // field is passed as null.
            var referral = optionalInvite.IsExpanded ? invite.Text.Trim() : "";
            await Run(async ct =>
            {
                await account.Login(challengedPhone, challengeId, otp, referral.Length == 0 ? null : referral, ct);
                if (closed) return;
                // The used challenge is cleared, so a second login needs a fresh code.
                challengeId = null;
                challengedPhone = null;
                code.Clear();
                invite.Clear();
                optionalInvite.IsExpanded = false;
                message.Text = "已登录。";
                // In the required-login flow, the dialog closes with a true result only once the
                // refreshed snapshot is authorized.
                if (requireLogin && !closed && account.Snapshot?.Authorized == true) window.DialogResult = true;
            });
        };
        refresh.Click += async (_, _) => await Run(async ct =>
        {
            await account.Refresh(ct);
            message.Text = "档位已刷新。";
        });
        logout.Click += async (_, _) => await Run(async ct =>
        {
            await account.SignOut(ct);
            receivedInvite.Clear();
            bindInvite.IsExpanded = false;
            message.Text = "当前设备已退出。";
        });
        // Binding is enabled only for exactly 16 hex characters after trimming.
        receivedInvite.TextChanged += (_, _) => bind.IsEnabled = System.Text.RegularExpressions.Regex.IsMatch(receivedInvite.Text.Trim(), "^[0-9A-Fa-f]{16}$");
        bind.Click += async (_, _) => await Run(async ct =>
        {
            await account.BindInvite(receivedInvite.Text.Trim(), ct);
            receivedInvite.Clear();
            bindInvite.IsExpanded = false;
            message.Text = "好友的邀请码已绑定。";
        });
        // Copies a non-empty value to the clipboard and reports the result. ExternalException
        // covers the clipboard being held by another process.
        void CopyInvitation(string? value, string notice)
        {
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                System.Windows.Clipboard.SetText(value);
                message.Text = notice;
            }
            catch (ExternalException)
            {
                message.Text = "剪贴板暂时不可用。";
            }
        }
        copyCode.Click += (_, _) => CopyInvitation(account.Snapshot?.InviteCode, "邀请码已复制。");
        copyLink.Click += (_, _) => CopyInvitation(account.InviteLink, "邀请链接已复制。");

        // The first render sets visibility before the window is shown.
        Render();
        return window;
    }

    /// <summary>
    /// Builds the dialog that exports the current script store to a pack file or stages a pack for
    /// import. store is a factory, so each export uses whatever store it returns at click time.
    /// </summary>
    internal static Window CreateDataTransfer(Func<ScriptStore> store)
    {
        var (window, stack) = Create("导出 / 导入本地资料", 355);
        stack.Children.Add(Label("用一个资料包迁移稿件、问答、关联资料、阅读进度和设置。"));
        stack.Children.Add(Label("导入后，下次启动会切换到新资料。当前资料仍保存在本机。"));
        var buttons = new WrapPanel();
        var export = ActionButton("导出资料包");
        var import = ActionButton("导入资料包");
        var status = Label("");
        buttons.Children.Add(export);
        buttons.Children.Add(import);
        stack.Children.Add(buttons);
        stack.Children.Add(status);

        bool busy = false;
        // Closing is refused while a pack operation is still running on the background thread.
        window.Closing += (_, args) =>
        {
            if (busy) args.Cancel = true;
        };
        // Runs the file operation on the thread pool and disables both buttons so a second run
        // can't start. InvalidDataException text is shown as-is. The listed I/O, database, parse
        // and state errors collapse into one generic message.
        async Task Run(Action operation, string success)
        {
            busy = true;
            buttons.IsEnabled = false;
            status.Text = "正在处理资料包…";
            try
            {
                await Task.Run(operation);
                status.Text = success;
            }
            catch (InvalidDataException exception)
            {
                status.Text = exception.Message;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                status.Text = "无法处理资料包。请检查文件、可用空间和访问权限。";
            }
            finally
            {
                busy = false;
                buttons.IsEnabled = true;
            }
        }

        export.Click += async (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "页伴资料包 (*.yebanpack)|*.yebanpack", FileName = $"页伴资料-{DateTime.Now:yyyyMMdd}.yebanpack" };
            if (dialog.ShowDialog(window) != true) return;
            // The store is resolved on the UI thread before the background work starts.
            var current = store();
            await Run(() => LocalData.Export(dialog.FileName, current), "资料包已导出。请把这个文件带到另一台电脑。");
        };
        import.Click += async (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "页伴资料包 (*.yebanpack)|*.yebanpack" };
            if (dialog.ShowDialog(window) != true) return;
            // Import only validates and stages the pack. The success text says the data takes
            // effect after the app restarts.
            await Run(() => LocalData.StageImport(dialog.FileName), "资料包已验证。请在讲播结束后退出并重开页伴，以启用导入的资料。");
        };
        return window;
    }

    /// <summary>
    /// The label becomes the automation name, so screen readers can name a box whose visible label
    /// is a separate TextBlock.
    /// </summary>
    static TextBox Input(string label, int length)
    {
        var box = new TextBox { MaxLength = length, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(6) };
        AutomationProperties.SetName(box, label);
        return box;
    }

    /// <summary>
    /// Builds the update dialog in one of two modes. With an updater, it mirrors the updater's
    /// status and offers install-and-restart once an update is ready. Without one, it checks the
    /// configured manifest and links to a download page for a newer version.
    /// </summary>
    public static Window CreateUpdate(DesktopUpdates? updater, Action restart)
    {
        var (window, stack) = Create("检查更新", 395);
        if (updater is not null)
        {
            var updateStatus = Label(updater.Status);
            var check = ActionButton("检查更新");
            var apply = ActionButton("安装并重启");
            var actions = new WrapPanel();
            actions.Children.Add(check);
            actions.Children.Add(apply);
            stack.Children.Add(Label($"当前版本 {SupportChannel.CurrentVersion}"));
            stack.Children.Add(updateStatus);
            stack.Children.Add(actions);

            check.Click += (_, _) => updater.CheckNow();
            apply.Click += (_, _) => restart();
            // Pulls status and readiness from the updater. Checking is disabled once an update is
            // ready, and the install button appears only then.
            void Sync()
            {
                updateStatus.Text = updater.Status;
                apply.Visibility = updater.IsReady ? Visibility.Visible : Visibility.Collapsed;
                check.IsEnabled = !updater.IsReady;
            }
            updater.Changed += Sync;
            // Unsubscribing on close stops the updater from calling Sync on a closed window
            // through the handler it still holds.
            window.Closed += (_, _) => updater.Changed -= Sync;
            Sync();
            return window;
        }

        // A missing manifest endpoint leaves the check button disabled, with an explanation in its
        // place.
        var endpoint = SupportChannel.Load().UpdateManifest;
        var status = Label(endpoint is null ? "更新渠道尚未配置。请向提供安装包的人获取新版。" : "点击按钮查询当前发布的版本。");
        var notes = TextArea(132, true);
        notes.Visibility = Visibility.Collapsed;
        var actionBar = new WrapPanel();
        var manifestCheck = ActionButton("检查更新");
        var download = ActionButton("打开下载页面");
        download.Visibility = Visibility.Collapsed;
        manifestCheck.IsEnabled = endpoint is not null;
        actionBar.Children.Add(manifestCheck);
        actionBar.Children.Add(download);
        stack.Children.Add(Label($"当前版本 {SupportChannel.CurrentVersion}"));
        stack.Children.Add(status);
        stack.Children.Add(notes);
        stack.Children.Add(actionBar);

        // runningCheck doubles as the in-flight guard and as the handle the Closed handler
        // cancels.
        CancellationTokenSource? runningCheck = null;
        Uri? target = null;
        window.Closed += (_, _) => runningCheck?.Cancel();
        manifestCheck.Click += async (_, _) =>
        {
            if (endpoint is null || runningCheck is not null) return;
            // Each click gets its own token source, disposed when the handler finishes, whether it
            // returns early or throws.
            using var request = new CancellationTokenSource();
            try
            {
                runningCheck = request;
                manifestCheck.IsEnabled = false;
                download.Visibility = notes.Visibility = Visibility.Collapsed;
                target = null;
                status.Text = "正在检查更新…";
                var result = await SupportChannel.CheckAsync(endpoint, request.Token);
                // After a close-triggered cancellation, the window is no longer updated.
                if (request.IsCancellationRequested) return;
                // Only a strictly greater version counts as new. An equal or lower manifest
                // version reports up to date.
                if (result.Version <= SupportChannel.CurrentVersion)
                {
                    status.Text = "当前已是最新版本。";
                    return;
                }
                status.Text = $"发现新版 {result.Version}。请在提词结束后退出页伴，再按下载页说明更换完整程序包。";
                notes.Text = string.IsNullOrEmpty(result.Notes) ? "此版本未提供更新说明。" : result.Notes;
                target = result.Download;
                notes.Visibility = download.Visibility = Visibility.Visible;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException)
            {
                if (!request.IsCancellationRequested) status.Text = "无法读取最新版本。请检查网络后重试。";
            }
            finally
            {
                runningCheck = null;
                // The button stays disabled after cancellation, because that only happens once the
                // window has closed.
                if (!request.IsCancellationRequested) manifestCheck.IsEnabled = true;
            }
        };
        download.Click += (_, _) =>
        {
            // Does nothing until a check has found a newer version and set target.
            if (target is not null && !TryOpen(target)) status.Text = "无法打开浏览器。请确认 Windows 已设置默认浏览器。";
        };
        return window;
    }

    /// <summary>
    /// Builds the feedback composer. The user picks a type, writes text, and can attach the OS
    /// version and architecture. A live preview of the exact clipboard text is shown. With a url,
    /// the dialog also offers to open the feedback page.
    /// </summary>
    public static Window CreateFeedback(Uri? url)
    {
        var (window, stack) = Create("问题反馈 / 功能建议", 635);
        var type = new ComboBox { SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 10) };
        type.Items.Add("问题反馈");
        type.Items.Add("功能建议");
        var guide = Label("请描述怎么遇到问题、预期结果，以及实际看到的情况。");
        var body = TextArea(116);
        body.MaxLength = 4000;
        var include = new CheckBox { Content = "附上 Windows 版本和系统架构", Margin = new Thickness(0, 0, 0, 10) };
        var preview = TextArea(115, true);
        // The initial status depends on whether a feedback page exists. With a url, it is the text
        // kept for when the browser can't be opened.
        var status = Label(url is null ? "复制后，可通过你收到安装包的渠道发给页伴。" : "暂时无法打开浏览器。你可以重试打开问卷，也可以复制反馈后通过内测联系渠道发送。");
        var actions = new WrapPanel();
        var copy = ActionButton("复制反馈");
        var open = ActionButton("打开反馈页面");
        actions.Children.Add(copy);
        if (url is not null) actions.Children.Add(open);
        // Rebuilds the preview from the type, the app version, the optional system line and the
        // trimmed body. Copying is enabled only once the body has non-whitespace text.
        void Preview()
        {
            preview.Text = $"{type.SelectedItem}\n页伴版本：{SupportChannel.CurrentVersion}" +
                           (include.IsChecked == true ? $"\n系统：Windows {Environment.OSVersion.Version}（{RuntimeInformation.OSArchitecture}）" : "") +
                           $"\n\n{body.Text.Trim()}";
            copy.IsEnabled = !string.IsNullOrWhiteSpace(body.Text);
        }
        body.TextChanged += (_, _) => Preview();
        include.Checked += (_, _) => Preview();
        include.Unchecked += (_, _) => Preview();
        type.SelectionChanged += (_, _) =>
        {
            guide.Text = type.SelectedIndex == 0 ? "请描述怎么遇到问题、预期结果，以及实际看到的情况。" : "请描述你想解决的问题，以及希望怎样操作。";
            Preview();
        };
        copy.Click += (_, _) =>
        {
            try
            {
                System.Windows.Clipboard.SetText(preview.Text);
                status.Text = url is null ? "已复制，请通过内测联系渠道发送。" : "已复制。打开反馈页面后粘贴即可。";
            }
            catch (ExternalException)
            {
                status.Text = "剪贴板暂时不可用，请稍后再试。";
            }
        };
        open.Click += (_, _) =>
        {
            if (url is not null && !TryOpen(url)) status.Text = "无法打开反馈页面，仍可复制反馈。";
        };

        stack.Children.Add(Label("反馈类型"));
        stack.Children.Add(type);
        stack.Children.Add(guide);
        stack.Children.Add(body);
        stack.Children.Add(include);
        stack.Children.Add(Label("发送内容预览"));
        stack.Children.Add(preview);
        stack.Children.Add(actions);
        stack.Children.Add(status);
        // Fills the preview before the window is first shown, so it isn't blank and copying starts
        // disabled.
        Preview();
        return window;
    }

    /// <summary>
    /// Creates a fixed-width, resizable window whose content is a scrolling stack headed by the
    /// title. The stack is returned so callers can append controls below the heading.
    /// </summary>
    static (Window Window, StackPanel Stack) Create(string title, double height)
    {
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) });
        var window = new Window
        {
            Title = $"页伴 · {title}",
            Width = 525,
            Height = height,
            MinWidth = 380,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontSize = 13,
            Background = System.Windows.Media.Brushes.White,
            Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // LibraryDesign.Apply styles the window after its properties are set.
        LibraryDesign.Apply(window);
        return (window, stack);
    }

    /// <summary>
    /// Builds a wrapping text label with a bottom margin.
    /// </summary>
    static TextBlock Label(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// Read-only areas are used for previews and notes, so they don't accept Enter. Editable areas
    /// do, to allow multi-line input.
    /// </summary>
    static TextBox TextArea(double height, bool readOnly = false) => new()
    {
        Height = height,
        IsReadOnly = readOnly,
        AcceptsReturn = !readOnly,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Padding = new Thickness(8),
        Margin = new Thickness(0, 0, 0, 10)
    };

    static Button ActionButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(12, 6, 12, 6),
        Margin = new Thickness(0, 0, 8, 8)
    };

    /// <summary>
    /// Opens a URI in the browser and reports failure as false instead of throwing. Only Win32 and
    /// invalid-operation errors are caught.
    /// </summary>
    internal static bool TryOpen(Uri uri)
    {
        try
        {
            SupportChannel.OpenInBrowser(uri);
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
