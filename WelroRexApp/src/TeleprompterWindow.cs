/*
 * Runs the always-on-top prompt screen. It loads a script's lines from ScriptStore into LinePool,
 * keeps the reading position as a display line and character offset, and saves that position on
 * every move. In voice mode, microphone blocks on the audio thread are amplified and fed to the
 * streaming recognizer. Its partial and final text come back through the dispatcher into Follow,
 * which maps LinePool's search window into aligner coordinates and moves the position. In auto
 * mode a 33 ms timer advances fractional rows instead. UpdateVoiceState alone decides from the
 * paused, dismissed, auto and tracker states whether audio is fed and the microphone is open, so
 * each state change calls it.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelroRex.App.Interop;
using WelroRex.App.Rendering;
using WelroRex.Core.Align;
using WelroRex.Core.Asr;
using WelroRex.Core.Questions;
using WelroRex.Core.Storage;
using WelroRex.Core.Watchdog;

namespace WelroRex.App;

/// <summary>
/// 提词屏（主窗口）：置顶无边框的提词画面，LinePool 绘制稿件；稿件、稿件库、设置、分身与问答接回都从这里进出。
/// 语音跟随：麦克风 → 流式识别 → 拼音对齐，结果移动念行；也可切到定速自动滚屏。全局快捷键在这里注册。
/// </summary>
public sealed class TeleprompterWindow : Window
{
    /// <summary>
    /// Hotkey cycles pick the first step above the current value and wrap to the first entry, e.g.
    /// 0.75 → 0.95 → 0.25.
    /// </summary>
    private static readonly double[] BackdropSteps = [0.25, 0.5, 0.75, 0.95];
    /// <summary>
    /// Rows per second offered by the Speed hotkey cycle.
    /// </summary>
    private static readonly double[] SpeedSteps = [0.3, 0.5, 0.8, 1.2];
    /// <summary>
    /// Follow compares the status against this text, so a later unfinished result clears only this
    /// message and leaves other statuses alone.
    /// </summary>
    private const string Finished = "本稿已读完";

    private readonly AppSettings _settings = AppSettings.Load();
    private readonly ScriptStore _store;
    private readonly Border _backdrop = new() { Background = Brushes.Black, CornerRadius = new CornerRadius(8) };
    private readonly Canvas _canvas = new() { ClipToBounds = true, Margin = new Thickness(28, 0, 28, 0), RenderTransformOrigin = new Point(0.5, 0.5) };
    private readonly LinePool _pool;
    private readonly TextBlock _hint = new() { Foreground = Brushes.Gainsboro, FontSize = 14, Margin = new Thickness(16, 0, 16, 10), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
    private readonly Border _level = new() { Height = 4, Width = 0, Background = Brushes.MediumSeaGreen, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
    private readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8), Opacity = 0 };
    private readonly Button _pauseButton;
    /// <summary>
    /// About 30 ticks a second drive the hint text, the level bar, auto scrolling and the
    /// silent-device check.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly ProcessWatchdog _watchdog = new();

    private long _scriptId;
    private string _scriptName = "";
    private string[] _lines = [];
    /// <summary>
    /// Incremented on every load, so a reading bookmark taken before a reload or edit no longer
    /// matches the current context.
    /// </summary>
    private long _revision;
    /// <summary>
    /// _line is a display-line index; _k is a character offset inside that line.
    /// </summary>
    private int _line, _k;
    private bool _paused, _dismissed, _guideVisible = true, _through, _excluded, _closed;
    private string _status = "", _flash = "";
    private DateTime _flashUntil;
    private PromptMirrorWindow? _mirror;
    private RestoreControlWindow? _restore;
    private SettingsWindow? _settingsWindow;

    // 语音跟随
    private SherpaStreamingAsr? _asr;
    private MicCapture? _mic;
    private MicTest? _micTest;
    private int _device, _silentSwitches;
    private DateTime _micStartedAt;
    /// <summary>
    /// Read on the audio thread in OnSamples and written on the UI thread.
    /// </summary>
    private volatile bool _feeding, _heard;
    private double _levelValue;
    private Script? _script;
    private AlignTracker? _tracker;
    /// <summary>
    /// Maps each aligner line index to its display line, skipping lines with no tokens; if only the
    /// second of three lines has no tokens, the map is [0, 2].
    /// </summary>
    private int[] _scriptToDisplay = [];

    // 自动滚屏
    private bool _auto;
    /// <summary>
    /// _autoProgress is the fraction of a row already scrolled toward the next step. _nudged is the
    /// pixel offset already applied to the pool, so each tick applies only the difference.
    /// </summary>
    private double _speed = 0.5, _autoProgress, _nudged;
    private DateTime _lastTick = DateTime.UtcNow;

    // 全局快捷键
    private readonly Dictionary<int, HkAction> _hotkeys = [];

    public ReadingBookmark ReferenceBookmark { get; } = new();
    public ScriptStore LocalStore => _store;
    public bool IsPaused => _paused;

    public TeleprompterWindow()
    {
        // The script limit is read through a callback each time it is needed and is null while no
        // app services exist.
        _store = new ScriptStore(LocalData.DatabasePath, () => AppServices.Current?.Account.ScriptLimit);
        // Store faults are queued to the dispatcher, so Fault updates UI elements on the UI thread
        // whatever thread raised them.
        _store.Faulted += message => Dispatcher.BeginInvoke(() => Fault(message));
        Title = "页伴 · 提词屏"; Width = 960; Height = 540; MinWidth = 360; MinHeight = 200;
        // WPF allows a transparent window only with WindowStyle.None.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip; Topmost = true; FontFamily = FontCatalog.Ui;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _pool = new LinePool(_canvas);
        // Adds each button to the horizontal toolbar in call order, so the calls below set the
        // left-to-right order on screen.
        Button Tool(string text, string tip, Action click)
        {
            var button = new Button { Content = text, ToolTip = tip, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(4, 0, 0, 0), FontSize = 12 };
            button.Click += (_, _) => click();
            _tools.Children.Add(button);
            return button;
        }
        Tool("稿件", "选择稿件", () => PickAndSwitch(this));
        Tool("稿件库", "管理稿件、资料与问答", () => OpenQuestionLibrary(this, 0));
        _pauseButton = Tool("暂停", "开始／暂停提词", TogglePause);
        Tool("自动滚屏", "在语音跟随与定速滚屏之间切换", () => Run(HkAction.Mode));
        Tool("分身", "打开／关闭提词分身", ToggleMirror);
        Tool("问答屏", "打开问答屏", () => AppServices.Current?.ShowQuestionScreen());
        Tool("设置", "设置", () => OpenSettings(this, "prompt"));
        Tool("×", "关闭提词屏", Close);

        var root = new Grid();
        root.Children.Add(_backdrop);
        root.Children.Add(_canvas);
        root.Children.Add(_hint);
        root.Children.Add(_level);
        root.Children.Add(_tools);
        Content = root;
        MouseEnter += (_, _) => _tools.Opacity = 1;
        MouseLeave += (_, _) => _tools.Opacity = 0;
        // Presses that start on a button are not turned into a drag, so the button still receives
        // its click.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not Button) DragMove(); };
        // 滚轮只预览前后文，下一次移动念行时回到参考线。
        MouseWheel += (_, e) => _pool.NudgeDocument(e.Delta / 120.0 * _pool.LineStep, preview: true);

        // Hotkey registration and the message hook need the native window handle, which exists
        // only from this event on.
        SourceInitialized += (_, _) =>
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
            RegisterHotkeys();
        };
        Loaded += (_, _) =>
        {
            ApplySettings();
            // Opens the first listed script. When there is none, the picker is queued so the
            // window finishes loading before the dialog appears.
            var first = _store.ListScripts().FirstOrDefault();
            if (first != null) LoadScript(first.Id);
            else
            {
                _status = "还没有稿件。请导入文档或在稿件库新建稿件。";
                Dispatcher.BeginInvoke(() => PickAndSwitch(this));
            }
            // Starts after the script has loaded, so the UpdateVoiceState call inside StartVoice
            // already sees the tracker built by LoadScript.
            StartVoice();
            _watchdog.ThresholdBreached += sample => RunLog.Write($"资源看门狗告警：内存 {sample.RssMb:0}MB · 句柄 {sample.HandleCount} · GDI {sample.GdiObjects} · USER {sample.UserObjects}");
            _watchdog.Start();
            _tick.Start();
        };
        _tick.Tick += (_, _) => OnTick();
        Closed += (_, _) => Shutdown();
    }

    // ================= 画面与设置 =================

    private void ApplySettings()
    {
        // Reapplies every display setting to the pool. The settings window and hotkey changes call
        // this after each change. It ends with UpdateVoiceState because MonitorInAuto can change
        // whether the microphone stays open.
        _backdrop.Opacity = Math.Clamp(_settings.BackdropOpacity, 0, 1);
        _pool.SetFontSize(_settings.FontSize);
        _pool.SetTypography(_settings.TextColor, _settings.ReadColor, _settings.LetterSpacing, _settings.LineSpacing);
        _pool.SetAlign(Enum.TryParse<TextAlignment>(_settings.TextAlign, out var align) ? align : TextAlignment.Left);
        _pool.SetRefLine(_settings.RefLineRatio);
        _pool.SetRefLineStyle(_settings.RefLineOpacity, _settings.RefLineDashed);
        _pool.SetRefLineVisible(_guideVisible);
        // 文字镜像只翻转稿件画布，按钮保持正常方向。
        _canvas.RenderTransform = new ScaleTransform(_settings.MirrorText ? -1 : 1, 1);
        UpdateVoiceState();
    }

    private void ShowHint(string text)
    {
        // The flash message overrides the status for five seconds; OnTick chooses between the two.
        _flash = text;
        _flashUntil = DateTime.UtcNow.AddSeconds(5);
        _hint.Text = text;
    }

    private void Fault(string message)
    {
        RunLog.Write(message);
        ShowHint(message);
    }

    private void OnTick()
    {
        var now = DateTime.UtcNow;
        // The step is capped at 0.25 s so a stalled dispatcher cannot jump several rows at once;
        // after a 1 s stall at 1.2 rows/s the scroll advances 0.3 rows, not 1.2.
        var elapsed = Math.Min(0.25, (now - _lastTick).TotalSeconds);
        _lastTick = now;
        _hint.Text = now < _flashUntil ? _flash : _status;
        var showLevel = _mic is { IsRunning: true } && _auto && _settings.MonitorInAuto;
        _level.Visibility = showLevel ? Visibility.Visible : Visibility.Collapsed;
        // The RMS is scaled by 4, so the bar reaches full width at 0.25; an RMS of 0.1 fills 40 %.
        if (showLevel) _level.Width = Math.Min(1, _levelValue * 4) * ActualWidth;
        if (_auto && !_paused && !_dismissed && _lines.Length > 0) AutoScroll(elapsed);
        CheckSilentDevice();
    }

    // ================= 稿件 =================

    private bool LoadScript(long id)
    {
        // A null result means the id is unknown; the current script stays loaded and false is
        // returned.
        var lines = _store.GetLines(id);
        if (lines is null) return false;
        _store.Flush();
        _scriptId = id;
        _scriptName = _store.ListScripts().FirstOrDefault(s => s.Id == id)?.Name ?? "";
        _lines = lines;
        _revision++;
        _pool.SetScript(lines);
        var (line, k) = _store.GetProgress(id) ?? (0, 0);
        _line = Math.Clamp(line, 0, Math.Max(0, lines.Length - 1));
        _k = Math.Max(0, k);
        _autoProgress = _nudged = 0;
        _pool.GoTo(_line, _k);
        BuildTracker();
        _status = "";
        AppServices.Current?.SetScriptContext(id, _scriptName, _store.GetMaterials(id));
        return true;
    }

    /// <summary>稿件库或选稿窗关闭后：在用的稿件被改过就重新载入，被删了就换到第一篇。</summary>
    private void ReloadCurrent()
    {
        // After a dialog closes, compares the current script's lines, not only its id, to detect
        // edits.
        var scripts = _store.ListScripts();
        if (scripts.All(s => s.Id != _scriptId))
        {
            if (scripts.FirstOrDefault() is { } first) LoadScript(first.Id);
            else
            {
                _scriptId = 0; _scriptName = ""; _lines = []; _script = null; _tracker = null;
                _pool.SetScript([]);
                _status = "还没有稿件。请导入文档或在稿件库新建稿件。";
                AppServices.Current?.SetScriptContext(0, "", new ScriptMaterials("", ""));
            }
            return;
        }
        // Reloads only when the content changed, because LoadScript bumps the revision and
        // invalidates any bookmark; a rename only refreshes the name and context.
        if (!(_store.GetLines(_scriptId) ?? []).SequenceEqual(_lines)) LoadScript(_scriptId);
        else
        {
            _scriptName = scripts.First(s => s.Id == _scriptId).Name;
            AppServices.Current?.SetScriptContext(_scriptId, _scriptName, _store.GetMaterials(_scriptId));
        }
    }

    /// <summary>
    /// Every move clamps the position, drops the preview nudge, re-applies the pool offset with the
    /// current auto fraction, and persists progress; a script id of 0 means nothing is saved.
    /// </summary>
    private void MoveTo(int line, int k)
    {
        if (_lines.Length == 0) return;
        _line = Math.Clamp(line, 0, _lines.Length - 1);
        _k = Math.Max(0, k);
        _pool.GoTo(_line, _k);
        _nudged = 0;
        _pool.NudgeDocument(0, false, _autoProgress);
        if (_scriptId > 0) _store.SaveProgress(_scriptId, _line, _k);
    }

    private void MoveManually(int line, int k)
    {
        // Manual moves also reseek the tracker so recognition continues from the new spot.
        // Voice-driven moves call MoveTo directly because the tracker is already there.
        MoveTo(line, k);
        SeekTracker();
    }

    private void ReturnToTop()
    {
        if (_lines.Length == 0) return;
        _pool.ReturnToTop();
        _line = _k = 0;
        _autoProgress = _nudged = 0;
        if (_scriptId > 0) _store.SaveProgress(_scriptId, 0, 0);
        // The aligner restarts from the top as well, so the next recognized speech is matched from
        // the first line.
        _tracker?.RestartAtTop();
    }

    public List<ScriptInfo> ScriptsForBoard() => _store.ListScripts();

    public long? PickBoardScript(Window owner)
    {
        // The store is passed in, so edits can happen inside the picker; ReloadCurrent therefore
        // runs even when nothing is chosen.
        var picker = new ScriptPicker(_store.ListScripts(), ImportDocument, _store, _scriptId);
        if (owner is { IsVisible: true }) picker.Owner = owner;
        picker.ShowDialog();
        ReloadCurrent();
        return picker.Chosen?.Id;
    }

    private void PickAndSwitch(Window owner)
    {
        // Loads only a different id, because reloading the same script would bump the revision for
        // no change.
        if (PickBoardScript(owner) is { } id && id != _scriptId) LoadScript(id);
    }

    /// <summary>数字选稿板切稿：有编辑窗口开着、或稿件已不存在时不切。</summary>
    public bool SwitchBoardScript(long id)
    {
        // Refuses while any library, editor or picker window is open.
        if (Application.Current.Windows.OfType<Window>().Any(w => w is ScriptLibraryWindow or ScriptEditorWindow or ScriptPicker)) return false;
        if (_store.ListScripts().All(s => s.Id != id)) return false;
        // The current script counts as success without a reload.
        return id == _scriptId || LoadScript(id);
    }

    /// <summary>导入文档：读取 → 编辑窗核对 → 保存；给选稿窗和稿件库用。</summary>
    private ScriptInfo? ImportDocument(string path)
    {
        // Message boxes attach to whichever window is active, such as the picker or library, and
        // fall back to the prompt window.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
        ImportedScript imported;
        try { imported = ScriptImporter.Read(path); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
            or System.Text.RegularExpressions.RegexMatchTimeoutException or System.Xml.XmlException)
        {
            MessageBox.Show(owner, ex.Message, "导入文档", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        var editor = new ScriptEditorWindow(Path.GetFileNameWithoutExtension(path), "", string.Join(Environment.NewLine, imported.Lines))
        { ImportNotice = imported.Notice, Topmost = true };
        if (owner.IsVisible) editor.Owner = owner;
        if (editor.ShowDialog() != true) return null;
        var id = _store.SaveScript(editor.ScriptName, editor.Lines, editor.Category, editor.Materials);
        // An id of zero or less means the save failed; the quota check chooses between the two
        // messages.
        if (id <= 0)
        {
            MessageBox.Show(owner, _store.ScriptQuotaReached() ? "当前账号的稿件数已达上限，无法保存新稿件。请检查登录状态和稿件配额。" : "保存失败，请查看运行日志。", "导入文档");
            return null;
        }
        return _store.ListScripts().FirstOrDefault(s => s.Id == id);
    }

    public void OpenQuestionLibrary(Window? owner, int section)
    {
        var library = new ScriptLibraryWindow(_store, _scriptId, ImportDocument, _scriptId > 0 ? _scriptId : null, section);
        if (owner is { IsVisible: true }) library.Owner = owner;
        library.ShowDialog();
        ReloadCurrent();
    }

    public void OpenSettings(Window? owner, string section)
    {
        // Only one settings window exists at a time; a second request brings the open one forward.
        if (_settingsWindow is { IsLoaded: true }) { _settingsWindow.Activate(); return; }
        var questions = AppServices.Current?.QuestionDisplay ?? QuestionDisplaySettings.Load();
        // The microphone name is captured before the window opens, so Closed can tell whether it
        // changed.
        var microphone = _settings.MicrophoneName;
        var window = new SettingsWindow(_settings, ApplySettings, StartMicTest,
            () => ShowHint(_settings.AllowJump ? "语音跳行：允许跨行跟随" : "语音跳行：仅逐行跟读"),
            questions, () => { questions.Save(); AppServices.Current?.QuestionScreen?.ApplySettings(); }, section);
        if (owner is { IsVisible: true }) window.Owner = owner;
        window.Closed += (_, _) =>
        {
            _settingsWindow = null;
            // After the prompt window has closed its handle is gone, so nothing is re-registered.
            if (_closed) return;
            RegisterHotkeys();
            // 更换麦克风在关闭设置后生效。
            if (microphone != _settings.MicrophoneName) { StopMic(); UpdateVoiceState(); }
        };
        _settingsWindow = window;
        window.Show();
    }

    // ================= 显示状态 =================

    public void TogglePause()
    {
        _paused = !_paused;
        _pauseButton.Content = _paused ? "继续" : "暂停";
        UpdateVoiceState();
        ShowHint(_paused ? "提词已暂停" : "提词继续");
        // The tray reflects the paused state only while the screen is visible.
        if (IsVisible) AppServices.Current?.Tray.SetLive(true, _paused);
    }

    /// <summary>关闭提词窗只是收起画面；已收起时返回 false。</summary>
    public bool DismissScreen()
    {
        if (!IsVisible) return false;
        // Marking the screen dismissed makes UpdateVoiceState stop feeding audio and close the
        // microphone.
        _dismissed = true;
        UpdateVoiceState();
        _restore?.Hide();
        if (AppServices.Current is { } services) services.Windows.HideRemembered(this); else Hide();
        return true;
    }

    public void MarkRevealed()
    {
        _dismissed = false;
        // The restore button returns only if click-through is still on.
        if (_through) _restore?.Show();
        UpdateVoiceState();
    }

    public void ReassertTopmost()
    {
        // Switching Topmost off and on again moves the window back above other topmost windows.
        Topmost = false;
        Topmost = true;
    }

    public void ToggleMirror()
    {
        // A second toggle closes the open mirror.
        if (_mirror != null) { _mirror.Close(); return; }
        if (AppServices.Current?.Account is { } account && !account.CanUse(AccountFeature.DualScreen))
        {
            MessageBox.Show(account.FeatureDenied(AccountFeature.DualScreen), "页伴 · 提词分身", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var mirror = new PromptMirrorWindow(_pool, _canvas, _backdrop);
        _mirror = mirror;
        // Clears the field only while it still refers to this mirror, so a late Closed from an
        // older mirror cannot clear a newer one.
        mirror.Closed += (_, _) => { if (ReferenceEquals(_mirror, mirror)) _mirror = null; };
        if (AppServices.Current is { } services) services.Windows.ShowNew(mirror); else mirror.Show();
    }

    // ================= 问答接回 =================

    public void BeginReference()
    {
        if (AppServices.Current?.Account is { } account && !account.CanUse(AccountFeature.ReferenceResume))
        {
            ShowHint(account.FeatureDenied(AccountFeature.ReferenceResume));
            return;
        }
        if (_scriptId <= 0) return;
        // Records the revision with the position, so ResumeReference can reject it after a switch
        // or edit; the running flag is the opposite of _paused.
        ReferenceBookmark.Capture(new ReadingPosition(_scriptId, _revision, _line, _k, _pool.DocumentSteps,
            _autoProgress, _auto, !_paused, _pool.ReadingExcerpt(_line, _k)));
        // Taking a bookmark also pauses prompting.
        if (!_paused) TogglePause();
    }

    public void ResumeReference()
    {
        if (AppServices.Current?.Account is { } account && !account.CanUse(AccountFeature.ReferenceResume))
        {
            ShowHint(account.FeatureDenied(AccountFeature.ReferenceResume));
            return;
        }
        // ForContext yields nothing when the bookmark's script id or revision differs from the
        // current ones.
        if (ReferenceBookmark.ForContext(_scriptId, _revision) is not { } position)
        {
            if (ReferenceBookmark.Current != null) ShowHint("稿件已切换或修改，无法接回之前的位置。");
            ReferenceBookmark.Clear();
            return;
        }
        // The mode is switched first, because SetAuto resets _autoProgress and _nudged, and both
        // are restored below.
        if (_auto != position.AutoScroll) SetAuto(position.AutoScroll);
        _line = position.Line; _k = position.K;
        _autoProgress = position.ScrollFraction;
        _pool.RestoreReadingPosition(position.Line, position.K, position.DocumentSteps, position.ScrollFraction);
        // The pixel offset is rebuilt from the stored row steps, clamped to ±100 rows.
        _nudged = Math.Clamp(position.DocumentSteps, -100, 100) * _pool.LineStep;
        _store.SaveProgress(_scriptId, _line, _k);
        SeekTracker();
        // Prompting resumes only if it was running at capture time and is still paused now.
        if (position.WasRunning && _paused) TogglePause();
        ReferenceBookmark.Clear();
    }

    // ================= 语音跟随 =================

    private void StartVoice()
    {
        // Without a usable model the app keeps working for manual and auto scrolling, and the
        // reason stays in the status line.
        var probe = ModelLocator.Resolve();
        if (!probe.Ok)
        {
            _status = probe.ErrorText;
            RunLog.Write("语音模型不可用：" + probe.ErrorText);
        }
        else
        {
            try
            {
                _asr = new SherpaStreamingAsr(new SherpaAsrOptions { ModelDir = probe.Dir! });
                _asr.Partial += text => Dispatcher.BeginInvoke(() => Follow(text, final: false));
                _asr.Segment += segment => Dispatcher.BeginInvoke(() => Follow(segment.Text, final: true));
                _asr.Faulted += message => Dispatcher.BeginInvoke(() => Fault(message));
                _asr.Start();
                RunLog.Write("语音引擎已启动：" + probe.Dir);
            }
            catch (Exception ex)
            {
                // Disposes a partly started engine and clears the field, so UpdateVoiceState sees
                // no engine.
                _asr?.Dispose();
                _asr = null;
                _status = "语音引擎启动失败：" + ex.Message;
                RunLog.Write(_status);
            }
        }
        UpdateVoiceState();
    }

    /// <summary>
    /// 暂停、收起画面或自动滚屏时不送音频（并作废已排队的音频）；自动滚屏且开了音量提示时麦克风仍开着。
    /// </summary>
    private void UpdateVoiceState()
    {
        // Audio is fed only with an engine and a tracker, in voice mode, while the screen is
        // neither paused nor dismissed.
        var feed = _asr != null && _tracker != null && !_paused && !_dismissed && !_auto;
        // The reset happens only on a change from feeding to not feeding.
        if (_feeding && !feed) _asr?.ResetStream();
        _feeding = feed;
        var micWanted = feed || (_auto && _settings.MonitorInAuto && !_paused && !_dismissed);
        // The microphone is started only if it is not already running; StartMic stops any previous
        // capture first.
        if (micWanted && _mic is not { IsRunning: true }) StartMic(ChooseDevice());
        else if (!micWanted) StopMic();
    }

    /// <summary>设置里选的设备；没选时用系统默认输入（-1 为系统映射设备）。</summary>
    private int ChooseDevice()
    {
        var devices = MicCapture.ListDevices();
        if (!string.IsNullOrEmpty(_settings.MicrophoneName))
        {
            // The name must match exactly; the result is the device's own Index, not its position
            // in the list.
            var chosen = devices.FindIndex(d => d.Name == _settings.MicrophoneName);
            if (chosen >= 0) return devices[chosen].Index;
            ShowHint($"麦克风「{_settings.MicrophoneName}」暂不可用，改用系统默认输入");
        }
        // Falls back to -1 when the resolver finds no default.
        return AudioInputResolver.SystemDefault(devices) ?? -1;
    }

    private void StartMic(int device)
    {
        // Stopping first ensures only one capture raises Samples at a time.
        StopMic();
        var mic = new MicCapture(device);
        _mic = mic;
        _device = device;
        _micStartedAt = DateTime.UtcNow;
        // Clearing _heard and restarting the clock makes the silence check time each device from
        // its own start.
        _heard = false;
        mic.Samples += OnSamples;
        mic.Faulted += message => Dispatcher.BeginInvoke(() => Fault(message));
        mic.Start();
    }

    private void StopMic()
    {
        _mic?.Dispose();
        _mic = null;
        _levelValue = 0;
    }

    /// <summary>音频线程：按识别增益放大后送入引擎。</summary>
    private void OnSamples(float[] samples)
    {
        // The gain is read for every block, so a settings change applies at once. Samples are
        // changed in place and clamped to [-1, 1]; with gain 2, a sample of 0.7 becomes 1.
        var gain = (float)_settings.MicGain;
        double sum = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = Math.Clamp(samples[i] * gain, -1, 1);
            sum += (double)samples[i] * samples[i];
        }
        _levelValue = samples.Length == 0 ? 0 : Math.Sqrt(sum / samples.Length);
        // An RMS above 0.01 counts as sound, which stops CheckSilentDevice from switching devices.
        if (_levelValue > 0.01) _heard = true;
        // The level is computed even when audio is not fed, so the meter still works in auto mode.
        if (_feeding) _asr?.Feed(samples);
    }

    /// <summary>自动选择时：当前输入开了 8 秒仍无声，就换下一个输入设备，每个设备最多试一次。</summary>
    private void CheckSilentDevice()
    {
        // Runs only when no microphone is named in settings, nothing has been heard, and the
        // current capture has run for at least 8 seconds.
        if (!string.IsNullOrEmpty(_settings.MicrophoneName) || _heard || _mic is not { IsRunning: true }
            || (DateTime.UtcNow - _micStartedAt).TotalSeconds < 8) return;
        var devices = MicCapture.ListDevices();
        // Stops after as many switches as there are devices. With a single listed device that is
        // already in use there is no alternative, but from the -1 default it still tries that
        // device.
        if (_silentSwitches >= devices.Count || (devices.Count == 1 && _device >= 0)) return;
        _silentSwitches++;
        // Takes the device after the current one and wraps around; the -1 default is not in the
        // list, so FindIndex returns -1 and the first device is chosen.
        var next = devices[(devices.FindIndex(d => d.Index == _device) + 1) % devices.Count];
        StartMic(next.Index);
        ShowHint("当前输入没有声音，已尝试：" + next.Name);
    }

    private void BuildTracker()
    {
        // Only lines that yield tokens are kept, so blank or punctuation-only lines never become
        // aligner lines.
        _scriptToDisplay = Enumerable.Range(0, _lines.Length).Where(i => ScriptText.Tokenize(_lines[i]).Count > 0).ToArray();
        _script = new Script(string.Join("\n", _lines));
        // A script without tokens gets no tracker, which keeps voice feeding off.
        _tracker = _script.N > 0 ? new AlignTracker(_script) : null;
        SeekTracker();
        UpdateVoiceState();
    }

    /// <summary>把显示位置（行、字符）换成对齐器的（稿件行、token）。</summary>
    private (int Line, int Character) ToScript(int line, int character, bool end)
    {
        var index = end ? Array.FindLastIndex(_scriptToDisplay, d => d <= line) : Array.FindIndex(_scriptToDisplay, d => d >= line);
        if (index < 0) return end ? (0, 0) : (_scriptToDisplay.Length - 1, int.MaxValue);
        if (_scriptToDisplay[index] == line) return (index, character);
        return (index, end ? int.MaxValue : 0);
    }

    private void SeekTracker()
    {
        if (_tracker is null) return;
        var (line, character) = ToScript(_line, _k, end: false);
        // The character offset becomes a token count by tokenizing the prefix of the display line
        // up to that offset.
        var raw = _lines[_scriptToDisplay[line]];
        _tracker.Seek(line, ScriptText.Tokenize(raw[..Math.Clamp(character, 0, raw.Length)]).Count);
    }

    /// <summary>第 k 个 token（从 1 数）所在的字符位置。</summary>
    private static int CharacterOf(string raw, int k)
    {
        // Finds the shortest prefix holding at least k tokens and returns the index of its last
        // character. For k = 0 it returns 0; if k exceeds the line's tokens, it returns the last
        // index. Each step re-tokenizes a longer prefix.
        for (var end = 1; end <= raw.Length; end++)
            if (ScriptText.Tokenize(raw[..end]).Count >= k) return end - 1;
        return Math.Max(0, raw.Length - 1);
    }

    private void Follow(string text, bool final)
    {
        if (!_feeding || _tracker is null || _script is null) return;
        // The pool turns MatchScope into a visible range of display positions; with "whole" the
        // tracker is told not to restrict its search.
        var (firstLine, firstCharacter, lastLine, lastCharacter) = _pool.SearchWindow(_settings.MatchScope);
        var first = ToScript(firstLine, firstCharacter, end: false);
        var last = ToScript(lastLine, lastCharacter, end: true);
        _tracker.SetSearchWindow(first.Line, first.Character, last.Line, last.Character, _settings.MatchScope == "whole");
        // The current aligner line is the reference for the jump rule below.
        var current = ToScript(_line, _k, end: false).Line;
        int line, k;
        if (final)
        {
            // A final segment commits the alignment. Partial text only peeks and leaves the
            // tracker unchanged.
            var result = _tracker.Update(text);
            var finished = AlignTracker.IsScriptFinished(result.Line, result.K, result.L, _script.LineStart.Length - 1, _tracker.AtEnd);
            // Sets the finished message, and clears it only if that message was showing, so other
            // statuses stay.
            if (finished || _status == Finished) _status = finished ? Finished : "";
            if (!result.Moved) return;
            (line, k) = (result.Line, result.K);
        }
        else
        {
            if (_tracker.Peek(text) is not { } peek) return;
            (line, k) = (peek.Line, peek.K);
        }
        // 仅逐行跟读：跨过下一行或退回前面的行都不采用。
        if (!_settings.AllowJump && (line > current + 1 || line < current)) { SeekTracker(); return; }
        // Maps the aligner line back to its display line and the token count back to a character
        // offset.
        var display = _scriptToDisplay[line];
        MoveTo(display, CharacterOf(_lines[display], k));
    }

    // ================= 自动滚屏 =================

    private void SetAuto(bool enabled)
    {
        _auto = enabled;
        _autoProgress = _nudged = 0;
        _pool.SetAutomaticVisual(enabled);
        // Leaving auto mode reseeks the tracker to where scrolling stopped.
        if (!enabled) SeekTracker();
        UpdateVoiceState();
        ShowHint(enabled ? $"自动滚屏：每秒 {_speed:0.##} 行" : "语音跟随");
    }

    private void AutoScroll(double seconds)
    {
        // At 0.5 rows/s and a 33 ms tick, about 0.0165 is added per tick, which is one row roughly
        // every two seconds.
        _autoProgress += seconds * _speed;
        while (_autoProgress >= 1)
        {
            _autoProgress -= 1;
            var (line, k) = _pool.MoveDisplayPosition(_line, _k, 1);
            // When the pool returns the same position, the script has ended; progress is reset and
            // the loop stops.
            if (line == _line && k == _k) { _autoProgress = 0; break; }
            MoveTo(line, k);
        }
        // The leftover fraction is drawn as an upward pixel offset, and only the change since the
        // last tick is applied.
        var target = -_autoProgress * _pool.LineStep;
        _pool.NudgeDocument(target - _nudged, false, _autoProgress);
        _nudged = target;
    }

    private void ChangeSpeed(double factor)
    {
        // Rounded to two decimals and clamped to 0.1–3 rows/s; 1.2 × 1.25 becomes 1.5, and 2.4 ×
        // 1.25 = 3 reaches the upper bound.
        _speed = Math.Clamp(Math.Round(_speed * factor, 2), 0.1, 3);
        ShowHint($"滚屏速度：每秒 {_speed:0.##} 行");
    }

    // ================= 试音 =================

    private void StartMicTest()
    {
        // Only one test runs at a time.
        if (_micTest is { Running: true }) return;
        var folder = Path.Combine(LocalData.Root, "mic-test");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"试音-{DateTime.Now:yyyyMMdd-HHmmss}.wav");
        var test = new MicTest();
        _micTest = test;
        // The bar holds up to 20 blocks at rms × 80; an RMS of 0.1 shows 8 blocks.
        test.Level += rms => Dispatcher.BeginInvoke(() => ShowHint($"试音中（{test.ElapsedMs / 1000} 秒）音量 {new string('▮', (int)Math.Min(20, rms * 80))}"));
        test.Faulted += message => Dispatcher.BeginInvoke(() => Fault("试音失败：" + message));
        test.Done += (file, peak, rms) => Dispatcher.BeginInvoke(() =>
        {
            ShowHint($"试音完成：峰值 {peak:P0} · RMS {rms:P1}");
            RunLog.Write($"试音完成：{file} 峰值 {peak:0.000} RMS {rms:0.000}");
            // A peak below 0.02 adds a warning that almost no sound was received.
            var answer = MessageBox.Show($"试音已保存：\n{file}\n\n峰值 {peak:P0} · RMS {rms:P1}{(peak < 0.02 ? "\n几乎没有收到声音，请检查麦克风选择和系统输入音量。" : "")}\n\n现在回放吗？",
                "录制试音", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
            {
                try { new System.Media.SoundPlayer(file).Play(); }
                catch (Exception ex) { Fault("回放失败：" + ex.Message); }
            }
        });
        test.Start(ChooseDevice(), path);
    }

    // ================= 快捷键 =================

    private void RegisterHotkeys()
    {
        // Without a window handle nothing is registered. Each call unregisters the previous ids
        // first, so a settings change rebinds every key.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        foreach (var id in _hotkeys.Keys) NativeMethods.UnregisterHotKey(handle, id);
        _hotkeys.Clear();
        var failed = new List<string>();
        var next = 1;
        foreach (var definition in Hotkeys.Table)
        {
            // A binding missing from settings falls back to the table's default text.
            var text = _settings.HotkeyBindings.GetValueOrDefault(definition.Key, definition.Default);
            if (Hotkeys.TryParse(text, out var modifiers, out var key)
                && NativeMethods.RegisterHotKey(handle, next, modifiers | NativeMethods.MOD_NOREPEAT, key))
                _hotkeys[next++] = definition.Action;
            else failed.Add(text);
        }
        if (failed.Count == 0) return;
        RunLog.Write("快捷键注册失败：" + string.Join("、", failed));
        ShowHint("这些快捷键已被其他程序占用，请在设置中更换：" + string.Join("、", failed));
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only ids this window registered are marked handled; every other message passes through.
        if (message == NativeMethods.WM_HOTKEY && _hotkeys.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            Run(action);
        }
        return IntPtr.Zero;
    }

    private void Run(HkAction action)
    {
        switch (action)
        {
            case HkAction.Hide:
                // Hide toggles: a visible screen is dismissed and the tray shows it as not live; a
                // hidden one is shown again.
                if (IsVisible) { if (DismissScreen()) AppServices.Current?.Tray.SetLive(false, false); }
                else AppServices.Current?.ShowPrompt();
                break;
            case HkAction.Through: SetThrough(!_through); break;
            case HkAction.Exclude: SetExcluded(!_excluded); break;
            case HkAction.Quit: Close(); break;
            case HkAction.Next: Step(1); break;
            case HkAction.Prev: Step(-1); break;
            case HkAction.NextParagraph: MoveManually(_line + 1, 0); break;
            // Inside a line this goes to that line's start; at a line start it goes to the
            // previous line.
            case HkAction.PreviousParagraph: MoveManually(_k > 0 ? _line : _line - 1, 0); break;
            case HkAction.Top: ReturnToTop(); break;
            case HkAction.FontUp: ChangeSetting(() => _settings.FontSize = Math.Min(96, _settings.FontSize + 4)); break;
            case HkAction.FontDown: ChangeSetting(() => _settings.FontSize = Math.Max(24, _settings.FontSize - 4)); break;
            case HkAction.BgCycle:
                ChangeSetting(() => _settings.BackdropOpacity = BackdropSteps.FirstOrDefault(s => s > _settings.BackdropOpacity + 0.001, BackdropSteps[0]));
                break;
            case HkAction.Align:
                ChangeSetting(() => _settings.TextAlign = _settings.TextAlign switch { "Left" => "Center", "Center" => "Right", _ => "Left" });
                break;
            case HkAction.Guide: _guideVisible = !_guideVisible; _pool.SetRefLineVisible(_guideVisible); break;
            case HkAction.JumpLock:
                ChangeSetting(() => _settings.AllowJump = !_settings.AllowJump);
                ShowHint(_settings.AllowJump ? "语音跳行：允许跨行跟随" : "语音跳行：仅逐行跟读");
                break;
            case HkAction.Script: PickAndSwitch(this); break;
            case HkAction.Play: TogglePause(); break;
            case HkAction.Mode: SetAuto(!_auto); break;
            // Picks the next preset, then ChangeSpeed(1) rounds, clamps and shows the hint.
            case HkAction.Speed: _speed = SpeedSteps.FirstOrDefault(s => s > _speed + 0.001, SpeedSteps[0]); ChangeSpeed(1); break;
            case HkAction.SpeedUp: ChangeSpeed(1.25); break;
            case HkAction.SpeedDown: ChangeSpeed(0.8); break;
            case HkAction.Settings: OpenSettings(this, "prompt"); break;
            case HkAction.Questions: AppServices.Current?.ToggleQuestionScreen(); break;
            case HkAction.NumberBoard: AppServices.Current?.ToggleNumberBoard(); break;
        }
    }

    private void Step(int rows)
    {
        // Rows are counted by the pool's display rows, so a wrapped line can take several steps.
        var (line, k) = _pool.MoveDisplayPosition(_line, _k, rows);
        MoveManually(line, k);
    }

    private void ChangeSetting(Action change)
    {
        // The change is applied to the screen before it is saved.
        change();
        ApplySettings();
        _settings.Save();
    }

    /// <summary>鼠标穿透：提词屏不再接收鼠标，旁边的"恢复操作"按钮把鼠标操作交还回来。</summary>
    private void SetThrough(bool through)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Without a handle, or when the state is unchanged, nothing happens; this stops a second
        // restore window from opening.
        if (handle == IntPtr.Zero || through == _through) return;
        _through = through;
        var style = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
        // Turning on adds the layered style along with the transparent style; turning off removes
        // only the transparent style.
        NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE,
            through ? style | NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_LAYERED : style & ~NativeMethods.WS_EX_TRANSPARENT);
        if (through)
        {
            // The restore window receives the current capture-exclusion state so it matches the
            // prompt screen.
            _restore = new RestoreControlWindow(() => SetThrough(false), _excluded);
            _restore.Show();
            AppServices.Current?.Windows.PositionRecovery(_restore, this);
        }
        else
        {
            _restore?.Close();
            _restore = null;
        }
    }

    /// <summary>录屏排除：提词屏和恢复按钮一起从屏幕采集里隐藏或恢复；分身始终自行排除，不随此设置。</summary>
    private void SetExcluded(bool excluded)
    {
        // The state is recorded and passed to the restore window even if the system call fails;
        // only the hint and the log show the failure.
        _excluded = excluded;
        var affinity = excluded ? NativeMethods.WDA_EXCLUDEFROMCAPTURE : NativeMethods.WDA_NONE;
        var ok = NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, affinity);
        _restore?.SetCaptureExcluded(excluded);
        if (!ok) RunLog.Write("提词屏采集排除设置失败");
        ShowHint(!ok ? "录屏隐藏设置失败" : excluded ? "录屏隐藏：已开启" : "录屏隐藏：已关闭");
    }

    // ================= 关闭 =================

    private void Shutdown()
    {
        // Set first so the settings window's Closed handler, triggered by the Close call below,
        // does not re-register hotkeys.
        _closed = true;
        _settingsWindow?.Close();
        _tick.Stop();
        var handle = new WindowInteropHelper(this).Handle;
        foreach (var id in _hotkeys.Keys) NativeMethods.UnregisterHotKey(handle, id);
        _hotkeys.Clear();
        _restore?.Close();
        _mirror?.Close();
        _micTest?.Dispose();
        // Cleared before the microphone and engine are disposed, so a block still arriving on the
        // audio thread skips Feed.
        _feeding = false;
        StopMic();
        _asr?.Dispose();
        _asr = null;
        _watchdog.Dispose();
        // Settings and the store are saved last, after everything that writes to them has stopped.
        _settings.Save();
        _store.Flush();
        _store.Dispose();
    }
}
