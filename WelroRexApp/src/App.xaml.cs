/*
 * Starts the app and holds its shared services and windows. Main runs the Velopack hooks, then
 * WPF. OnStartup checks fonts, keeps a single instance and handles required sign-in before it
 * builds AppServices. AppServices owns the window manager, tray, account and the three session
 * windows, and routes tray events to its Show, Toggle and Exit methods. The _promptAlive flag
 * follows the teleprompter window's lifetime and guards every path that could open a second one.
 * ExitApp closes the windows, clears the question context, hands pending updates to DesktopUpdates
 * and shuts down, and OnExit then disposes the services.
 */
using System;
using System.Linq;
using System.Windows;

namespace WelroRex.App;

/// <summary>应用服务根：持有单实例、窗口管理、托盘、账号与各功能窗口，经 static Current 访问。</summary>
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared by Dispose, so a second AppServices replaces the first as
    /// the reachable instance.
    /// </summary>
    public static AppServices? Current { get; private set; }
    public SingleInstance Instance { get; }
    public WindowManager Windows { get; }
    public TrayService Tray { get; }
    internal AccountService Account { get; }
    public TeleprompterWindow? Prompt { get; private set; }
    public NumberBoardWindow? NumberBoard { get; private set; }
    public QuestionScreenWindow? QuestionScreen { get; private set; }
    public WelroRex.Core.Questions.QuestionFeed Questions { get; } = new();
    public QuestionDisplaySettings QuestionDisplay { get; } = QuestionDisplaySettings.Load();
    /// <summary>IsLive 由提词窗生命周期维护。</summary>
    public bool IsLive => _promptAlive;
    /// <summary>
    /// Set to true before the factory runs so that a reentrant ShowPrompt during construction does
    /// not start a second session. It is reset if the factory throws, or by the window's Closed
    /// handler.
    /// </summary>
    private bool _promptAlive;
    /// <summary>退出路径已确认（含关闭确认对话框），窗口 Closing 不再二次拦截。</summary>
    private bool _exitConfirmed;
    /// <summary>
    /// Stops a second Dispose, and lets the prompt window close without its Closing handler
    /// cancelling it.
    /// </summary>
    private bool _disposed;
    private readonly System.Func<TeleprompterWindow> _promptFactory;
    private Window? _accountWindow;
    private Window? _dataWindow;
    private DesktopUpdates? _updates;
    /// <summary>
    /// Keyed by the feedback flag and the owner, so an update window and a feedback window, or the
    /// same kind under different owners, exist separately. Each entry is removed when its window
    /// closes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(bool, Window?), Window> _supportWindows = new();

    public AppServices(SingleInstance instance) : this(instance, null, null) { }

    /// <summary>
    /// Null arguments fall back to defaults, so callers can inject a window manager, prompt factory
    /// or signed-in account. Current is assigned before any tray or instance handler can fire.
    /// </summary>
    internal AppServices(SingleInstance instance, WindowManager? windows,
        System.Func<TeleprompterWindow>? promptFactory, AccountService? account = null)
    {
        Account = account ?? new AccountService();
        _promptFactory = promptFactory ?? (() => new TeleprompterWindow());
        Current = this;
        // 麦克采集改用共享实现。
        WelroRex.Core.Asr.MicCapture.SharedFactory = index => new WelroRex.App.Interop.SharedMicCapture(index);
        Instance = instance;
        Windows = windows ?? new WindowManager();
        Tray = new TrayService();
        // 屏幕变化时重新校验窗口位置。
        Windows.ScreensChanged += () => Windows.Revalidate();
        Instance.Activated += ShowPrompt;
        Tray.ShowPromptRequested += ShowPrompt;
        Tray.ShowQuestionsRequested += ShowQuestionScreen;
        Tray.ShowNumberBoardRequested += ShowNumberBoard;
        // ShowPrompt runs first so the mirror toggle acts on a visible window. If nothing is live,
        // it tries StartLive first.
        Tray.TogglePromptMirrorRequested += () => { ShowPrompt(); Prompt?.ToggleMirror(); };
        Tray.TogglePauseRequested += () => Prompt?.TogglePause();
        // If exit has not been confirmed, this close is cancelled by the Closing handler in
        // StartLive, which dismisses the screen instead of ending the session.
        Tray.EndLiveRequested += () => Prompt?.Close();
        // 托盘退出：直播中需二次确认。
        Tray.ExitRequested += () => ExitApp(confirmIfNeeded: true);
        // 托盘入口：有提词窗实例时借它打开题库/设置，父窗优先本席题屏。
        Tray.ShowLibraryRequested += () => Prompt?.OpenQuestionLibrary(QuestionScreen ?? (Window?)Prompt, 0);
        Tray.ShowSettingsRequested += () => Prompt?.OpenSettings(QuestionScreen ?? (Window?)Prompt, "prompt");
        Tray.CheckUpdatesRequested += () => ShowSupportWindow(false);
        Tray.FeedbackRequested += () => ShowSupportWindow(true);
        Tray.AccountRequested += () => ShowAccount();
        Tray.DataTransferRequested += () => ShowDataTransfer();
    }

    /// <summary>账号/登录窗口不绑定 owner：它既是状态页也是强制登录页。</summary>
    internal void ShowAccount(Window? owner = null)
        => ShowUtility(ref _accountWindow, () => SupportWindows.CreateAccount(Account, false), owner);

    internal void ShowDataTransfer(Window? owner = null)
        => ShowUtility(ref _dataWindow, () => SupportWindows.CreateDataTransfer(() => Prompt?.LocalStore), owner);

    /// <summary>启动时调用。静默检查只发现/下载；应用只在退出时安装，避免中断直播。</summary>
    internal void StartUpdateChecks()
    {
        var channel = SupportChannel.Load();
        _updates = DesktopUpdates.Start(channel.AutomaticUpdateFeed,
            () => Prompt is { IsPaused: false });
    }

    /// <summary>
    /// A closed window reports IsLoaded false, so the slot is rebuilt instead of reactivated. The
    /// owner is used only if it is visible, so a hidden owner cannot hide the new window.
    /// </summary>
    private static void ShowUtility(ref Window? slot, Func<Window> create, Window? owner)
    {
        if (slot is { IsLoaded: true })
        {
            if (slot.WindowState == WindowState.Minimized) slot.WindowState = WindowState.Normal;
            slot.Activate();
            return;
        }

        var window = create();
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        slot = window;
        window.Show();
    }

    internal void ShowSupportWindow(bool feedback, Window? owner = null)
    {
        // Only feedback has a report URL. If the URL opens externally, no window is created.
        var reportUrl = feedback ? SupportChannel.Load().FeedbackUrl : null;
        if (reportUrl != null && SupportWindows.TryOpen(reportUrl))
            return;

        var key = (feedback, owner);
        if (_supportWindows.TryGetValue(key, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var window = feedback
            ? SupportWindows.CreateFeedback(reportUrl)
            : SupportWindows.CreateUpdate(_updates, () => ExitApp(true, restartAfterUpdate: true));
        if (owner != null)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Copying Topmost keeps the window from opening behind a topmost owner such as the
            // prompt.
            window.Topmost = owner.Topmost;
        }
        _supportWindows.Add(key, window);
        window.Closed += (_, _) => _supportWindows.Remove(key);
        window.Show();
    }

    /// <summary>提词窗不隐藏即"直播"：创建并置顶 TeleprompterWindow。</summary>
    public void StartLive()
    {
        // An already-live session is only brought forward.
        if (_promptAlive) { ShowPrompt(); return; }
        // When sign-in is required and the snapshot is missing or not authorized, the account page
        // opens and no session starts.
        if (Account.RequireSignIn && Account.Snapshot?.Authorized != true)
        {
            ShowAccount();
            return;
        }
        _promptAlive = true;
        TeleprompterWindow w;
        // A factory that throws leaves no session behind, so a later ShowPrompt can try again.
        try { w = _promptFactory(); }
        catch { _promptAlive = false; throw; }
        Prompt = w;
        // Unless exit has been confirmed or the services are disposed, closing is cancelled and
        // the screen is dismissed instead. The session stays alive, and the tray switches to
        // not-live only when DismissScreen returns true.
        w.Closing += (_, e) =>
        {
            if (_exitConfirmed || _disposed) return;
            e.Cancel = true;
            if (w.DismissScreen())
                Tray.SetLive(false, false);
        };
        // The only place a session ends: the flag, the Prompt reference and the tray state are all
        // reset here.
        w.Closed += (_, _) =>
        {
            _promptAlive = false;
            Prompt = null;
            Tray.SetLive(false, false);
            // 关闭提词窗等同于结束直播；运行日志记一行。
            RunLog.Write("==== 直播结束（提词窗已关闭） ====");
        };
        Windows.ShowNew(w);
        // Tray state follows the window's own paused state after it is shown.
        Tray.SetLive(true, w.IsPaused);
        RunLog.Write("提词窗已打开（语音链路随提词窗启动）");
    }

    /// <summary>提词窗加载/切稿时推送当前稿件与材料到题库（自动匹配上下文）。</summary>
    public void SetScriptContext(long scriptId, string name, WelroRex.Core.Storage.ScriptMaterials materials)
    {
        Questions.SetContext(scriptId, name, materials.Questions);
    }

    /// <summary>一键切稿：打开切稿清单。</summary>
    public void ShowNumberBoard()
    {
        // The feature check comes before StartLive, so a denied user does not open a session just
        // by asking for the board.
        if (!Account.CanUse(AccountFeature.QuickSwitch))
        {
            MessageBox.Show(Account.FeatureDenied(AccountFeature.QuickSwitch), "页伴 · 一键切稿",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_promptAlive) StartLive();
        // StartLive can return without going live, for example when sign-in is required, so the
        // flag is checked again.
        if (!_promptAlive) return;
        if (NumberBoard == null)
        {
            // 清单 → 序号号牌；手输序号 / 下拉点选 → 提词窗切本席稿件。
            var board = new NumberBoardWindow(Questions, () => Prompt?.ScriptsForBoard() ?? [],
                owner => Prompt?.PickBoardScript(owner), id => Prompt?.SwitchBoardScript(id) ?? false)
            {
                SwitchBlockedReason = () => !Account.CanUse(AccountFeature.QuickSwitch)
                    ? Account.FeatureDenied(AccountFeature.QuickSwitch) : null,
            };
            NumberBoard = board;
            // ReferenceEquals keeps a late Closed event from an old board from clearing a newer
            // one.
            board.Closed += (_, _) => { if (ReferenceEquals(NumberBoard, board)) NumberBoard = null; };
            Windows.ShowNew(board);
        }
        else
        {
            Windows.ShowExisting(NumberBoard);
        }
    }

    public void ToggleNumberBoard()
    {
        // A visible board is hidden with its position remembered. Otherwise it is shown, or
        // created if none exists.
        if (NumberBoard is { IsVisible: true })
            Windows.HideRemembered(NumberBoard);
        else
            ShowNumberBoard();
    }

    /// <summary>本席题屏：当前本席稿件匹配详情。</summary>
    public void ShowQuestionScreen()
    {
        if (!_promptAlive) StartLive();
        if (!_promptAlive) return;
        if (QuestionScreen == null)
        {
            // ReferenceBookmark is read once here, while the other prompt callbacks look up Prompt
            // each time they run.
            var screen = new QuestionScreenWindow(Questions, QuestionDisplay,
                settings => settings.Save(),
                () => Prompt?.OpenQuestionLibrary(QuestionScreen, 2),
                () => Prompt?.OpenSettings(QuestionScreen, "questions"),
                ShowPrompt,
                Prompt?.ReferenceBookmark,
                () => Prompt?.BeginReference(),
                () => Prompt?.ResumeReference());
            QuestionScreen = screen;
            // Same stale-window guard as the number board.
            screen.Closed += (_, _) => { if (ReferenceEquals(QuestionScreen, screen)) QuestionScreen = null; };
            Windows.ShowNew(screen);
        }
        else
        {
            Windows.ShowExisting(QuestionScreen);
        }
    }

    public void ToggleQuestionScreen()
    {
        if (QuestionScreen is { IsVisible: true })
            Windows.HideRemembered(QuestionScreen);
        else
            ShowQuestionScreen();
    }

    public void ShowPrompt()
    {
        // While the window is still being constructed (live but Prompt not yet set) there is
        // nothing to show, and starting again would recurse.
        if (Prompt == null || !_promptAlive) { if (!_promptAlive) StartLive(); return; }
        Prompt.MarkRevealed();     // 托盘点击也须解除自动隐藏
        Windows.ShowExisting(Prompt);
        Prompt.ReassertTopmost();  // 重申提词窗最上层，避免被其它窗/全屏应用盖住
        // Tray state is refreshed because the window may have been paused while hidden.
        Tray.SetLive(true, Prompt.IsPaused);
    }

    /// <summary>单一退出入口（托盘/直播窗）：
    /// 直播中二次确认；关闭各窗口后退出应用。标志位防二次确认、防重入。</summary>
    public void ExitApp(bool confirmIfNeeded, bool restartAfterUpdate = false)
    {
        // The dialog appears only when a prompt is running unpaused, the caller asked for
        // confirmation, and no earlier confirmation exists. A paused prompt exits without asking.
        if (Prompt is { IsPaused: false } && confirmIfNeeded && !_exitConfirmed)
        {
            var r = MessageBox.Show("确定退出页伴吗？\n\n退出将关闭所有窗口，停止提词，并保存当前进度。",
                "退出页伴", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) { RunLog.Write("退出已取消（直播中二次确认选了否）"); return; }
            _exitConfirmed = true;
            RunLog.Write("退出确认：end_reason=manual");
        }
        // Set before any window closes so that the prompt's Closing handler lets it close instead
        // of cancelling.
        _exitConfirmed = true;
        // The board and question screen close before the prompt, and their references are cleared
        // even if their own Closed handlers already did it.
        NumberBoard?.Close();
        NumberBoard = null;
        QuestionScreen?.Close();
        QuestionScreen = null;
        if (Prompt != null && _promptAlive)
        {
            _exitConfirmed = true;
            Prompt.Close();   // 触发 Closed
            Prompt = null;
        }
        Tray.SetLive(false, false);
        Questions.SetContext(0, "", "");  // 清空题库以免退出后残留会话态
        RunLog.Write("==== 应用退出（ExitApp） ====");
        // Null when update checks never started.
        _updates?.ApplyOnExit(restartAfterUpdate);
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// _disposed makes repeated calls harmless. Current is cleared last, after everything it
    /// exposes has been disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _updates?.Dispose();
        Tray.Dispose();
        Account.Dispose();
        Windows.Dispose();
        Instance.Dispose();
        Current = null;
    }
}

public partial class App : Application
{
    /// <summary>
    /// Stays null if startup exits early, which OnExit allows for.
    /// </summary>
    private AppServices? _services;

    // WPF UI 线程须为 STA。
    [STAThread]
    private static void Main()
    {
        // Velopack 生命周期钩子须最先运行；启动时不自动应用更新。
        Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    public App()
    {
        // UI-thread exceptions are marked handled, so the app keeps running after logging.
        DispatcherUnhandledException += (_, e) =>
        {
            RunLog.Write("UI线程未处理异常: " + e.Exception);
            e.Handled = true; // 已记录，不终止进程
        };
        // Background-thread exceptions can only be logged here, because this event cannot stop the
        // process from ending.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            RunLog.Write("后台线程未处理异常: " + e.ExceptionObject);
        Exit += (_, _) => RunLog.Write("==== Application.Exit ====");
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var swStart = System.Diagnostics.Stopwatch.StartNew();
        // The model check runs before fonts, single-instance and sign-in, and its return value
        // becomes the process exit code.
        if (e.Args.Any(a => string.Equals(a, "--check-model", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.Exit(ModelCheckCli.Run());
            return;
        }
        try
        {
            FontCatalog.Verify();
            FontCatalog.BuildCompositeUi();
            FontCatalog.InstallAsDefault();
        }
        catch (Exception ex)
        {
            RunLog.Write("随包字体校验失败: " + ex.Message);
            MessageBox.Show(
                "字体文件缺失或校验未通过。请重新解压完整的页伴应用包，再尝试打开。",
                "页伴启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            // A font failure ends the process with code 3 before any service exists.
            Environment.Exit(3);
            return;
        }

        // 单实例：已有实例在运行时本进程退出。
        var single = SingleInstance.Acquire();
        // A non-first process shuts down without creating services.
        if (!single.IsFirst)
        {
            RunLog.Write("已有实例在运行，本进程退出");
            Shutdown();
            return;
        }

        // 关闭最后一个窗口不退出（托盘驻留），退出走托盘“退出”或直播窗“结束直播”。
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var dataWarning = LocalData.Initialize();
        var account = new AccountService();
        // Sign-in happens before any service exists. On cancel, the account and instance lock are
        // disposed here because no AppServices will own them.
        if (account.RequireSignIn && account.Snapshot?.Authorized != true)
        {
            var login = SupportWindows.CreateAccount(account, requireLogin: true);
            if (login.ShowDialog() != true)
            {
                account.Dispose();
                single.Dispose();
                Shutdown();
                return;
            }
        }
        // The account that just signed in is handed over so AppServices does not create a new one.
        _services = new AppServices(single, null, null, account: account);
        _services.StartLive();  // 启动即打开提词窗，托盘常驻
        // Update checks start after StartLive, because their pause predicate reads Prompt.
        _services.StartUpdateChecks();
        account.KeepFresh();
        // The data warning from LocalData.Initialize is shown only after the prompt window is
        // open.
        if (dataWarning != null)
            System.Windows.MessageBox.Show(dataWarning, "页伴资料导入", MessageBoxButton.OK, MessageBoxImage.Information);
        RunLog.Write($"==== 启动到提词窗首帧 {swStart.ElapsedMilliseconds}ms ====");

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the tray, account, window manager and instance lock when the application exits.
        _services?.Dispose();
        base.OnExit(e);
    }
}
