/*
 * Shows a grid of numbered buttons, each bound through settings to a script ID: a left click
 * switches to that script through the select callback, and a right click binds or clears the slot
 * using the pick dialog. Every settings change is passed to the save delegate as soon as it is
 * made. Refresh rebuilds the whole grid from the settings, the script list and a feed snapshot.
 * Feed notifications are posted to the dispatcher and cause a rebuild only when the snapshot epoch
 * has moved. Once the native handle exists, the window is made non-activating and is asked to be
 * excluded from screen capture.
 */
global using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using WelroRex.App.Interop;
using WelroRex.Core.Questions;
using WelroRex.Core.Storage;

namespace WelroRex.App;

/// <summary>Numbered script switchboard with 1–50 slots. Each slot stores only the linked script ID.</summary>
public sealed class NumberBoardWindow : Window
{
    readonly NumberBoardSettings _settings;
    readonly Func<List<ScriptInfo>> _list;
    readonly Func<Window, long?> _pick;
    readonly Func<long, bool> _select;
    readonly Action<NumberBoardSettings> _save;
    readonly QuestionFeed _feed;
    readonly UniformGrid _numbers = new() { Columns = 5, VerticalAlignment = VerticalAlignment.Top };
    readonly ComboBox _count = new() { ToolTip = "显示的数字个数（1–50）", Width = 72, Height = 34, Margin = new Thickness(6, 0, 6, 0) };
    readonly TextBlock _status = new() { Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0) };
    readonly TextBlock _captureWarning = new() { Text = "录屏排除未生效，请检查直播采集画面。", Foreground = Brushes.IndianRed, FontSize = 11, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Set when the window closes and checked both before and inside the dispatched callback,
    /// because feed notifications can still arrive after closing.
    /// </summary>
    bool _closed;
    /// <summary>
    /// Epoch of the snapshot that Refresh last drew. It starts at -1 until the constructor's first
    /// Refresh, and ContextChanged compares against it to skip redundant rebuilds.
    /// </summary>
    long _epoch = -1;

    public NumberBoardWindow(QuestionFeed feed, Func<List<ScriptInfo>> list, Func<Window, long?> pick, Func<long, bool> select, NumberBoardSettings? settings = null, Action<NumberBoardSettings>? save = null)
    {
        LibraryDesign.Apply(this);
        _feed = feed; _list = list; _pick = pick; _select = select;
        // Sanitize runs before Count and ScriptIds are used below to index the combo box and the
        // slots.
        _settings = settings ?? NumberBoardSettings.Load(); _settings.Sanitize();
        // Caller-supplied settings with no save delegate stay in memory only, while settings
        // loaded here are written back through their own Save.
        _save = save ?? (settings is null ? value => value.Save() : _ => { });
        Button Small(string text, Action click)
        {
            var button = new Button { Content = text, Width = 30, Height = 32, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) => click(); return button;
        }
        Title = "页伴 · 数字选稿板"; Width = 560; Height = 360; MinWidth = 360; MinHeight = 280;
        Topmost = _settings.AlwaysOnTop; ShowActivated = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush("#F4F6FA"); Foreground = Brush("#263548"); FontSize = 13;
        var root = new DockPanel { Margin = new Thickness(18), Background = Background };
        Content = root;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(tools, Dock.Right);
        header.Children.Add(tools);
        // Count is 1-based and SelectedIndex is 0-based, so Count 5 selects index 3, which the
        // SelectionChanged handler turns into Count 4. The minimum index is 0, which means Count
        // 1.
        tools.Children.Add(Small("−", () => _count.SelectedIndex = Math.Max(0, _settings.Count - 2)));
        tools.Children.Add(_count);
        // Selecting index Count raises the count by one, capped at index 49, which means 50 slots.
        tools.Children.Add(Small("+", () => _count.SelectedIndex = Math.Min(49, _settings.Count)));
        var pin = new CheckBox { Content = "置顶", IsChecked = _settings.AlwaysOnTop, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), ToolTip = "始终显示在其他窗口上方" };
        pin.Checked += (_, _) => { Topmost = true; _settings.AlwaysOnTop = true; _save(_settings); };
        pin.Unchecked += (_, _) => { Topmost = false; _settings.AlwaysOnTop = false; _save(_settings); };
        tools.Children.Insert(0, pin);
        for (var number = 1; number <= 50; ++number) _count.Items.Add(number);
        // This is set before the SelectionChanged handler is attached, so the initial selection
        // neither saves nor refreshes.
        _count.SelectedIndex = _settings.Count - 1;
        // An index of -1 means nothing is selected and is ignored.
        _count.SelectionChanged += (_, _) => { if (_count.SelectedIndex < 0) return; _settings.Count = _count.SelectedIndex + 1; _save(_settings); Refresh(); };
        header.Children.Add(new TextBlock { Text = "数字选稿", FontSize = 22, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var instructions = new TextBlock { Text = "单击切换稿件 · 右键设置对应稿件", Foreground = Brushes.SlateGray, FontSize = 11, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(instructions, Dock.Top);
        root.Children.Add(instructions);
        DockPanel.SetDock(_captureWarning, Dock.Bottom);
        root.Children.Add(_captureWarning);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(new ScrollViewer { Content = _numbers, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Together with ShowActivated = false, WS_EX_NOACTIVATE keeps clicks on the board from
            // taking focus away from the foreground window.
            NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE, NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_NOACTIVATE);
            // A false return means capture exclusion was not applied, so the red warning becomes
            // visible and the failure is logged.
            if (!NativeMethods.SetWindowDisplayAffinity(handle, NativeMethods.WDA_EXCLUDEFROMCAPTURE))
            {
                _captureWarning.Visibility = Visibility.Visible;
                RunLog.Write("数字选稿板采集排除未生效");
            }
        };
        // For example, an ActualWidth of 560 gives 524 / 90 = 5 columns (always clamped to 3–10),
        // and a Count of 12 then needs ceil(12/5) = 3 rows, which is 240 pixels.
        SizeChanged += (_, _) => { _numbers.Columns = Math.Clamp((int)((ActualWidth - 36) / 90), 3, 10); _numbers.Height = Math.Ceiling(_settings.Count / (double)_numbers.Columns) * 80; };
        // Hovering rebuilds the grid, so script names and deletions are read again from the list.
        MouseEnter += (_, _) => Refresh();
        feed.Changed += ContextChanged;
        Closed += (_, _) => { _closed = true; feed.Changed -= ContextChanged; };
        Refresh();
    }

    /// <summary>
    /// Parses a hex color string with BrushConverter into a solid brush.
    /// </summary>
    static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    void ContextChanged()
    {
        if (_closed) return;
        // If Refresh has already drawn this epoch by the time the posted call runs, nothing is
        // rebuilt.
        _ = Dispatcher.BeginInvoke(() => { if (!_closed && _feed.Snapshot().Epoch != _epoch) Refresh(); });
    }

    /// <summary>
    /// A non-null reason blocks both binding and switching and is shown in the status line instead.
    /// </summary>
    internal Func<string?>? SwitchBlockedReason { get; init; }

    void Bind(int slot, bool switchAfter)
    {
        var blocked = SwitchBlockedReason?.Invoke();
        if (blocked is not null) { _status.Text = blocked; return; }
        // The pick dialog is owned by this window. A null result means the user cancelled, so the
        // slot is left unchanged.
        var selected = _pick(this);
        if (selected is null) return;
        _settings.ScriptIds[slot] = selected.Value; _save(_settings); Refresh();
        if (switchAfter) Select(slot);
    }

    void Select(int slot)
    {
        var blocked = SwitchBlockedReason?.Invoke();
        if (blocked is not null) { _status.Text = blocked; return; }
        var id = _settings.ScriptIds[slot];
        // Clicking an empty slot (ID 0) opens binding first and then switches, and Bind checks the
        // block reason again.
        if (id == 0) { Bind(slot, switchAfter: true); return; }
        // If the ID is not in the list, the name lookup yields null, which concatenates as empty
        // text after the prefix.
        _status.Text = _select(id) ? "已切换：" + _list().FirstOrDefault(s => s.Id == id)?.Name : "未切换：请关闭其他编辑窗口，或检查绑定稿件是否已删除。";
        Refresh();
    }

    void Refresh()
    {
        // The height is recomputed here because Count may have changed since the last SizeChanged.
        _numbers.Height = Math.Ceiling(_settings.Count / (double)_numbers.Columns) * 80;
        var snapshot = _feed.Snapshot(); _epoch = snapshot.Epoch;
        // Script IDs returned by _list must be unique, or ToDictionary throws.
        var scripts = _list().ToDictionary(s => s.Id);
        _numbers.Children.Clear();
        for (var index = 0; index < _settings.Count; ++index)
        {
            // The per-iteration copy of slot gives each click lambda its own index. Capturing the
            // shared for-loop variable would leave every lambda holding the final value.
            var number = index + 1; var slot = index; var id = _settings.ScriptIds[index];
            // A slot is highlighted only when its script still exists and matches the snapshot's
            // current script.
            var found = scripts.TryGetValue(id, out var script); var active = found && id == snapshot.ScriptId;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = number.ToString(), FontSize = 23, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center });
            // The label shows the script name, "not set" for ID 0, or "deleted" for an ID missing
            // from the list.
            panel.Children.Add(new TextBlock { Text = found ? script!.Name : id == 0 ? "未设置稿件" : "稿件已删除", FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 5, 0, 0) });
            var button = new Button
            {
                Content = panel, MinHeight = 70, Margin = new Thickness(4), Padding = new Thickness(7), HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = active ? Brush("#E2EDF9") : Brushes.White, BorderBrush = active ? Brush("#719BBF") : Brush("#DFE6EF"),
                ToolTip = found ? $"数字{number} · {script!.Name}" : "选择这个数字对应的稿件",
            };
            button.Click += (_, _) => Select(slot);
            var menu = new ContextMenu { FontFamily = FontCatalog.Ui };
            var chooseSlot = new MenuItem { Header = "选择对应稿件" }; chooseSlot.Click += (_, _) => Bind(slot, switchAfter: false); menu.Items.Add(chooseSlot);
            // Clearing is disabled for slots that are already empty.
            var clear = new MenuItem { Header = "清除对应稿件", IsEnabled = id != 0 }; clear.Click += (_, _) => { _settings.ScriptIds[slot] = 0; _save(_settings); Refresh(); }; menu.Items.Add(clear);
            button.ContextMenu = menu;
            _numbers.Children.Add(button);
        }
    }

    /// <summary>
    /// Builds a 30×32 button that runs click on each Click, the same way as the constructor's local
    /// Small helper.
    /// </summary>
    internal static Button CreateSmallButton(string text, Action click)
    {
        var button = new Button { Content = text, Width = 30, Height = 32, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) => click(); return button;
    }
}
