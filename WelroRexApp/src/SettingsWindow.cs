/*
 * Builds a topmost settings window that edits a shared AppSettings object in place. Each control
 * writes its value straight into the settings, and most also call the apply callback so the change
 * shows at once. Hotkeys and the jump mode save immediately; everything else is saved when the
 * window closes. The constructor first stacks all controls under heading TextBlocks in one panel,
 * then re-sorts them into tab pages by matching the heading text, folding the reading-mode and
 * guide-line groups into expanders. The question-screen page comes from a separate helper, and the
 * window height follows the selected tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace WelroRex.App;

/// <summary>
/// 客户直接面对的中文设置界面（面向直播场景）：快捷键(可改) + 跳行模式 + 参考线 + 文字。
/// 改动实时应用；点右下角"完成"关闭。
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Settings object shared with the caller. Controls change its properties directly, so the
    /// caller sees edits before anything is saved.
    /// </summary>
    private readonly AppSettings _s;
    /// <summary>
    /// Called after a change that should show on screen right away. Microphone choice, match scope
    /// and jump mode do not call it.
    /// </summary>
    private readonly Action _apply;
    /// <summary>
    /// Runs the test recording. It is a no-op when the caller passed none, and in that case the
    /// test button is also disabled.
    /// </summary>
    private readonly Action _micTest;
    /// <summary>
    /// Called instead of _apply when the jump mode changes, right after that change is saved.
    /// </summary>
    private readonly Action _jumpChanged;

    /// <summary>
    /// section picks the tab that opens first ("prompt", "questions", "sound" or "keys"). When
    /// questionDisplay is null, it is loaded here and saved by default whenever the question page
    /// applies a change.
    /// </summary>
    public SettingsWindow(AppSettings settings, Action apply, Action? micTest = null, Action? jumpChanged = null,
        QuestionDisplaySettings? questionDisplay = null, Action? applyQuestions = null, string section = "prompt")
    {
        // The explicit property assignments below run after this call, so for any property both
        // set, the values below win.
        LibraryDesign.Apply(this);
        questionDisplay ??= QuestionDisplaySettings.Load();
        // Captures the local questionDisplay, which is filled by the previous line, so this
        // default always saves the same object that the page edits.
        applyQuestions ??= () => questionDisplay.Save();
        _s = settings;
        _apply = apply;
        _micTest = micTest ?? (() => { });
        _jumpChanged = jumpChanged ?? (() => { });

        Title = "页伴 · 设置";
        FontSize = 13;
        FontWeight = FontWeights.Normal;
        Width = 760; MinWidth = 480;
        Height = 660; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(244, 246, 250));
        Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72));
        Topmost = true;

        var root = new StackPanel { Margin = new Thickness(26, 18, 26, 20) };

        // ---------------- 快捷键（每项左侧是说明标签，读起来不用猜） ----------------
        root.Children.Add(Section("快捷键"));
        var keyRows = new List<UIElement>();
        // Chinese labels shown beside each hotkey. A key missing from this map falls back to
        // showing its raw key string.
        var keyNames = new Dictionary<string, string>
        {
            ["speedUp"] = "加快滚屏", ["speedDown"] = "减慢滚屏", ["play"] = "开始／暂停提词", ["mode"] = "切换提词模式",
            ["speed"] = "滚屏速度", ["align"] = "文字对齐", ["guide"] = "参考线", ["settings"] = "设置",
            ["hide"] = "显示／隐藏提词屏", ["through"] = "操作下层窗口", ["exclude"] = "录屏隐藏", ["prev"] = "上一行",
            ["next"] = "下一行", ["jumplock"] = "语音跳行", ["top"] = "回顶部", ["fontUp"] = "字号增大", ["fontDown"] = "字号减小",
            ["bg"] = "背景透明度", ["script"] = "选择稿件", ["numberBoard"] = "数字选稿板", ["questions"] = "问答屏", ["quit"] = "关闭提词屏",
            ["previousParagraph"] = "上一段",
            ["nextParagraph"] = "下一段"
        };
        // Builds one label-plus-textbox row per hotkey definition. A binding that is not stored
        // yet shows the definition's default text.
        foreach (var def in Hotkeys.Table)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 14, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var input = new TextBox
            {
                Height = 32, Padding = new Thickness(8, 3, 8, 3), VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 13,
                Text = _s.HotkeyBindings.GetValueOrDefault(def.Key, def.Default),
                ToolTip = "输入组合键，如 Alt+P；也可使用 F9 等单键"
            };
            // Validation runs only when focus leaves the box, so partial text typed along the way
            // is never stored.
            input.LostKeyboardFocus += (_, _) =>
            {
                // A binding is rejected if it does not parse, or if any other stored binding
                // parses to the same modifiers and virtual key. The comparison uses parsed values,
                // so a different spelling of the same combination still counts as a duplicate.
                if (!Hotkeys.TryParse(input.Text.Trim(), out var mods, out var vk)
                    || _s.HotkeyBindings.Any(k => k.Key != def.Key && Hotkeys.TryParse(k.Value, out var m, out var v) && m == mods && v == vk))
                {
                    // On rejection, the stored value (or the default) is put back and the tooltip
                    // explains why.
                    input.Text = _s.HotkeyBindings.GetValueOrDefault(def.Key, def.Default);
                    input.ToolTip = "格式无效或与其他操作重复，已恢复原值";
                    return;
                }

                // The trimmed text is stored and saved at once. The on-screen hint says new keys
                // take effect after the window closes.
                _s.HotkeyBindings[def.Key] = input.Text.Trim();
                _s.Save();
            };
            row.Children.Add(new TextBlock
            {
                Text = keyNames.GetValueOrDefault(def.Key, def.Key),
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            keyRows.Add(row);
        }

        var keyGrid = new Grid();
        foreach (var row in keyRows)
            keyGrid.Children.Add(row);
        // Current column count. Zero forces the first ApplyKeyColumns call to lay out the grid.
        var keyColumns = 0;

        // Lays the rows out column by column. For example, 23 rows in 2 columns gives rows =
        // (23+1)/2 = 12: index 11 lands in column 0, row 11, and index 12 starts column 1 at row
        // 0.
        void ApplyKeyColumns(int columns)
        {
            // SizeChanged fires on every resize, so the grid is rebuilt only when the column count
            // actually flips.
            if (keyColumns == columns) return;
            keyColumns = columns;
            keyGrid.ColumnDefinitions.Clear();
            keyGrid.RowDefinitions.Clear();
            for (var column = 0; column < columns; column++)
                keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Integer ceiling division, so the last column may be shorter than the others.
            var rows = (keyRows.Count + columns - 1) / columns;
            for (var row = 0; row < rows; row++)
                keyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var index = 0; index < keyRows.Count; index++)
            {
                Grid.SetColumn(keyRows[index], index / rows);
                Grid.SetRow(keyRows[index], index % rows);
            }
        }

        // Drops to a single column when the grid is narrower than 540 units.
        keyGrid.SizeChanged += (_, e) => ApplyKeyColumns(e.NewSize.Width < 540 ? 1 : 2);
        // Starts with two columns before the first measurement produces a real width.
        ApplyKeyColumns(2);
        root.Children.Add(keyGrid);
        root.Children.Add(new TextBlock
        {
            Text = "移开输入焦点后保存，关闭设置后启用。若快捷键被其他应用占用，请更换组合。",
            FontSize = 12, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
        });

        // ---------------- 跟读 ----------------
        root.Children.Add(Section("跟读"));
        root.Children.Add(Row("跳行方式", "允许跨行跟随，或仅逐行跟读；手动切行始终可用。"));
        root.Children.Add(JumpRow());

        root.Children.Add(Section("麦克风"));
        // Index 0 is the automatic entry, so device i appears at index i + 1.
        var devices = WelroRex.Core.Asr.MicCapture.ListDevices();
        var mic = new ComboBox
        {
            Margin = new Thickness(0, 6, 0, 8),
            FontSize = 13,
            Padding = new Thickness(8),
            FontFamily = FontCatalog.Ui
        };
        mic.Items.Add("自动选择 · 默认输入优先，无声时尝试其他设备");
        foreach (var d in devices) mic.Items.Add(d.Name);
        // An empty name selects the automatic entry. A saved name that is not found gives
        // FindIndex -1, and +1 turns that into 0.
        mic.SelectedIndex = string.IsNullOrEmpty(_s.MicrophoneName) ? 0 : devices.FindIndex(d => d.Name == _s.MicrophoneName) + 1;
        // Reaching index 0 while a name is saved means that device is missing. It is then shown as
        // a selected, marked extra entry so the saved choice stays visible.
        if (mic.SelectedIndex == 0 && !string.IsNullOrEmpty(_s.MicrophoneName))
        {
            mic.Items.Add(_s.MicrophoneName + "（暂不可用）");
            mic.SelectedIndex = mic.Items.Count - 1;
        }

        // SelectedIndex is set before this handler is attached, so opening the window does not
        // rewrite the setting. This change is only persisted by the save on close.
        mic.SelectionChanged += (_, _) =>
        {
            // The appended "unavailable" entry sits at devices.Count + 1, outside this range, so
            // selecting it leaves the stored name unchanged.
            if (mic.SelectedIndex >= 0 && mic.SelectedIndex <= devices.Count)
                _s.MicrophoneName = mic.SelectedIndex == 0 ? "" : devices[mic.SelectedIndex - 1].Name;
        };
        root.Children.Add(mic);
        root.Children.Add(new TextBlock
        {
            Text = "无线麦、声卡均可使用系统默认输入。使用Studio One等音频软件时，请选择输出人声的通道。更换设备后，关闭设置并重新开始提词。",
            FontSize = 12, LineHeight = 21, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray,
            Margin = new Thickness(0, 0, 0, 12)
        });
        var monitor = new CheckBox
        {
            Content = "自动滚屏时显示麦克风音量",
            ToolTip = "启用后，自动滚屏期间也会采集麦克风，仅用于音量提示",
            IsChecked = _s.MonitorInAuto,
            Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)),
            Margin = new Thickness(0, 6, 0, 10)
        };
        monitor.Checked += (_, _) => { _s.MonitorInAuto = true; _apply(); };
        monitor.Unchecked += (_, _) => { _s.MonitorInAuto = false; _apply(); };
        root.Children.Add(monitor);
        // Gain is snapped to steps of 0.5 with Math.Round's default half-to-even rule. For
        // example, 3.3 becomes 6.6, rounds to 7 and is stored as 3.5, while 2.25 becomes 4.5,
        // rounds to 4 and is stored as 2.0.
        root.Children.Add(MakeSlider(1, 8, _s.MicGain, v => { _s.MicGain = Math.Round(v * 2) / 2; _apply(); }, v => $"{v:0.#}倍", "识别音量增益"));
        root.Children.Add(new TextBlock
        {
            Text = "只调整页伴用于识别的音量，不改变直播音质或直播音量。",
            FontSize = 12, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap
        });
        var test = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        test.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        test.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var testText = new TextBlock
        {
            Text = "录制10秒试音，检查页伴是否收到声音；录音仅保存在本机，可回放。",
            Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 150)), FontSize = 12,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
        var testButton = new Button
        {
            Content = "录制试音", IsEnabled = micTest is not null, Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromRgb(231, 237, 245)),
            Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)),
            BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
        };
        testButton.Click += (_, _) => _micTest();
        Grid.SetRow(testText, 0);
        Grid.SetRow(testButton, 1);
        test.Children.Add(testText);
        test.Children.Add(testButton);
        root.Children.Add(test);

        root.Children.Add(Section("参考线"));
        // Stored as a fraction of screen height, rounded to two decimals, and shown as a
        // percentage, so 0.33 displays as "33%".
        root.Children.Add(MakeSlider(0.05, 0.85, _s.RefLineRatio, v => { _s.RefLineRatio = Math.Round(v, 2); _apply(); }, v => $"{v * 100:0}%", "位置（屏幕高度百分比）"));
        root.Children.Add(MakeSlider(0.2, 1, _s.RefLineOpacity, v => { _s.RefLineOpacity = Math.Round(v, 2); _apply(); }, v => $"{v * 100:0}%", "深浅"));
        root.Children.Add(new Expander
        {
            Header = "参考线样式",
            Content = LineStyleRow(),
            Margin = new Thickness(0, 10, 0, 8)
        });

        // ---------------- 文字 ----------------
        root.Children.Add(Section("文字"));
        root.Children.Add(MakeSlider(24, 96, _s.FontSize, v => { _s.FontSize = Math.Round(v); _apply(); }, v => $"{v:0}", "字号"));
        root.Children.Add(AlignRow());
        root.Children.Add(new TextBlock { Text = "稿件匹配范围", Margin = new Thickness(0, 12, 0, 6) });
        var scope = new ComboBox { Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 12) };
        foreach (var (label, tag) in new[] {
            ("当前屏幕（推荐）", "screen"),
            ("当前行附近半屏", "half"),
            ("当前行及前后1行（共3行）", "near"),
            ("当前行及前后3行（共7行）", "three"),
            ("整篇稿件", "whole")
        })
        {
            var item = new ComboBoxItem { Content = label, Tag = tag };
            scope.Items.Add(item);
            // If the stored scope matches none of these tags, nothing is selected until the user
            // picks an entry.
            if (tag == _s.MatchScope) scope.SelectedItem = item;
        }
        // The Tag string is what gets stored. Like the microphone choice, this value is only
        // persisted by the save on close.
        scope.SelectionChanged += (_, _) =>
        {
            if (scope.SelectedItem is ComboBoxItem selected) _s.MatchScope = (string)selected.Tag;
        };
        root.Children.Add(scope);
        root.Children.Add(new TextBlock
        {
            Text = "只限定在稿件中查找匹配的位置，不影响收音。行数按屏幕上的实际换行计算；范围越大，重复话术越容易匹配到其他位置。",
            FontSize = 12, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        });
        root.Children.Add(MakeSlider(0, 12, _s.LetterSpacing, v => { _s.LetterSpacing = Math.Round(v, 1); _apply(); }, v => $"{v:0.0}", "字距"));
        root.Children.Add(MakeSlider(1.4, 2.8, _s.LineSpacing, v => { _s.LineSpacing = Math.Round(v, 2); _apply(); }, v => $"{v:0.00}倍", "行距"));
        var mirror = new CheckBox
        {
            Content = "文字水平镜像",
            ToolTip = "左右翻转稿件文字，适用于镜面提词设备；操作按钮保持正常方向",
            IsChecked = _s.MirrorText, Margin = new Thickness(0, 10, 0, 10)
        };
        // Click is used here rather than Checked/Unchecked. Comparing with true treats a null
        // (indeterminate) state as off.
        mirror.Click += (_, _) =>
        {
            _s.MirrorText = mirror.IsChecked == true;
            _apply();
        };
        root.Children.Add(mirror);

        // Local helper that adds a caption and a fixed colour palette to root. The setter runs
        // first and the apply callback runs after it.
        void AddPalette(string label, string value, System.Action<string> set)
        {
            root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 6) });
            root.Children.Add(new ColorChoiceRow(value, ["#FFFFFF", "#FFD54A", "#FFE4A3", "#B9E8D0", "#A8D8FF", "#D9C5F5"], color =>
            {
                set(color);
                _apply();
            }));
        }

        AddPalette("文字颜色", _s.TextColor, color => _s.TextColor = color);
        AddPalette("已读文字颜色", _s.ReadColor, color => _s.ReadColor = color);

        // ---------------- 画面 ----------------
        root.Children.Add(Section("画面"));
        // The slider shows transparency, while the setting holds opacity. An opacity of 0.7 shows
        // as 30%, and moving the slider to 45 stores 0.55.
        root.Children.Add(MakeSlider(0, 100, (1 - _s.BackdropOpacity) * 100,
            v => { _s.BackdropOpacity = Math.Round(1 - v / 100.0, 2); _apply(); },
            v => $"{v:0}%", "背景透明度"));
        var numberBoardButton = new Button
        {
            Content = "打开数字选稿板",
            ToolTip = $"快捷键：{_s.HotkeyBindings.GetValueOrDefault("numberBoard", "Alt+N")}",
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0)
        };
        numberBoardButton.Click += (_, _) =>
        {
            // The window is closed first, so the Closed handlers save the settings before the
            // board opens. BeginInvoke defers the board until after that close has run.
            Close();
            Dispatcher.BeginInvoke(() => AppServices.Current?.ShowNumberBoard());
        };
        root.Children.Add(numberBoardButton);

        // ---------------- 分组导航 ----------------
        // 设置项已经足够多. 页签让每类设置都拿到完整宽度和焦点，不再让单个滚动条穿过所有无关内容。
        var panels = new Dictionary<string, StackPanel>
        {
            ["prompt"] = new(), ["sound"] = new(), ["keys"] = new()
        };
        // Everything before the first recognised heading, which is the hotkey section, goes to the
        // keys page.
        var target = "keys";
        // The children are copied out before the panel is cleared, because an element can belong
        // to only one parent panel at a time.
        var rootChildren = root.Children.Cast<UIElement>().ToArray();
        root.Children.Clear();
        foreach (var child in rootChildren)
        {
            // Any TextBlock is checked, but only these exact heading texts switch the target page.
            // Renaming a Section heading therefore changes which tab its controls land on.
            if (child is TextBlock heading)
            {
                if (heading.Text is "跟读" or "参考线" or "文字" or "画面")
                    target = "prompt";
                else if (heading.Text == "麦克风")
                    target = "sound";
            }

            panels[target].Children.Add(child);
        }

        // The jump-mode description and radio buttons are moved out of the prompt page into their
        // own expander. The "跟读" heading itself is removed.
        var readingPrompt = new StackPanel();
        // The first three prompt children are the "跟读" heading, its hint row and the radio row.
        // The guard keeps RemoveAt from failing on a shorter list.
        if (panels["prompt"].Children.Count >= 3)
        {
            panels["prompt"].Children.RemoveAt(0);
            for (var index = 0; index < 2; index++)
            {
                var element = panels["prompt"].Children[0];
                panels["prompt"].Children.RemoveAt(0);
                readingPrompt.Children.Add(element);
            }
        }

        // Splits the remaining prompt children by heading so the text and display groups can come
        // first and the guide-line group can move into an expander.
        var sections = new Dictionary<string, List<UIElement>>
        {
            ["文字"] = [], ["画面"] = [], ["参考线"] = []
        };
        string collectSection = "参考线";
        var promptChildren = panels["prompt"].Children.Cast<UIElement>().ToArray();
        panels["prompt"].Children.Clear();
        foreach (var child in promptChildren)
        {
            if (child is Expander expander && (expander.Header?.ToString()?.StartsWith("高级跟读") ?? false)) continue;

            // Headings stay in their own group, which is why Skip(1) below can drop the guide-line
            // heading.
            if (child is TextBlock heading && sections.ContainsKey(heading.Text))
                collectSection = heading.Text;

            sections[collectSection].Add(child);
        }

        // Fixed order: text settings, then display settings. The guide-line and reading expanders
        // are added after these.
        foreach (var key in new[] { "文字", "画面" })
            foreach (var child in sections[key])
                panels["prompt"].Children.Add(child);

        var guidePrompt = new StackPanel();
        // The first element of this group is the "参考线" heading; the sliders and the nested style
        // expander follow it.
        foreach (var child in sections["参考线"].Skip(1))
            guidePrompt.Children.Add(child);
        panels["prompt"].Children.Add(new Expander
        {
            Header = "参考线位置与样式",
            Content = guidePrompt,
            Margin = new Thickness(0, 18, 0, 8)
        });

        panels["prompt"].Children.Add(new Expander
        {
            Header = "语音跟随 · 跳行方式",
            Content = readingPrompt,
            Margin = new Thickness(0, 12, 0, 8)
        });

        var tabs = new TabControl { BorderThickness = new Thickness(0), Background = Brushes.White, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, ItemContainerStyle = LibraryDesign.TabStyle() };
        // Tab order is fixed here. Only "questions" is built outside this window.
        foreach (var (label, tag) in new[] { ("提词屏", "prompt"), ("问答屏", "questions"), ("声音", "sound"), ("快捷键", "keys") })
        {
            // The question page comes from a separate builder and receives the same save callback
            // that the constructor defaulted.
            var page = tag == "questions" ? QuestionScreenSettingsWindow.BuildPage(questionDisplay, applyQuestions) : panels[tag];
            // Sets inherited text properties on each page so its contents match this window's
            // foreground, weight and size.
            page.SetValue(TextElement.ForegroundProperty, Foreground);
            page.SetValue(TextElement.FontWeightProperty, FontWeights.Normal);
            page.SetValue(TextElement.FontSizeProperty, 13.0);
            page.HorizontalAlignment = HorizontalAlignment.Stretch;
            tabs.Items.Add(new TabItem { Header = label, Tag = tag, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Content = new ScrollViewer { Content = page, HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 8, 16, 14) } });
            // If section matches no tag, this loop does not change the selection.
            if (tag == section) tabs.SelectedIndex = tabs.Items.Count - 1;
        }

        // The tab area is added last so it fills the space left between the docked header and
        // footer.
        var dialog = new DockPanel { Margin = new Thickness(18), Background = Background };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var account = new Button { Content = "我的账号", Padding = new Thickness(12, 5, 12, 5) };
        account.Click += (_, _) => AppServices.Current?.ShowAccount(this);
        DockPanel.SetDock(account, Dock.Right);
        header.Children.Add(account);
        header.Children.Add(new TextBlock { Text = "设置", FontSize = 22, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(header, Dock.Top);
        dialog.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Button { Content = "完成", Padding = new Thickness(24, 9, 24, 9), VerticalAlignment = VerticalAlignment.Bottom };
        ok.Click += (_, _) => Close();
        DockPanel.SetDock(ok, Dock.Right);
        footer.Children.Add(ok);
        var support = new StackPanel();
        support.Children.Add(new TextBlock { Text = $"版本与帮助 · {SupportChannel.CurrentVersion}", Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 5) });
        var links = new WrapPanel();
        string[] actions = { "检查更新", "问题反馈 / 功能建议" };
        for (var index = 0; index < actions.Length; index++)
        {
            // Copies the loop variable into a per-iteration local. A C# for loop shares one index
            // variable, so without this copy every button would see the final value.
            var actionIndex = index;
            var button = new Button { Content = actions[index], Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0) };
            // The second button (index 1) opens the support window in feedback mode; the first
            // opens it for update checking.
            button.Click += (_, _) => AppServices.Current?.ShowSupportWindow(actionIndex == 1, this);
            links.Children.Add(button);
        }
        support.Children.Add(links);
        footer.Children.Add(support);
        DockPanel.SetDock(footer, Dock.Bottom);
        dialog.Children.Add(footer);

        dialog.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Child = tabs });

        Content = dialog;
        // SelectionChanged is a routed event, so it also bubbles up from the ComboBoxes inside the
        // pages. The Source check makes only tab switches resize the window.
        tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, tabs)) SizeToSettings(); };
        SizeToSettings();
        // Both Closed handlers save. This is the only point where settings without their own save,
        // such as the microphone and match scope, are persisted.
        Closed += (_, _) => questionDisplay.Save();
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        Closed += (_, _) => _s.Save();

        // Target heights per tab: sound 560, keys 700, anything else 660.
        void SizeToSettings()
        {
            // Page needs differ: keys need documentation, prompt a slightly larger adjustment surface.
            var height = tabs.SelectedItem is not TabItem { Tag: string tag } ? 660
                : tag switch { "sound" => 560, "keys" => 700, _ => 660 };
            // The height is capped at the work area minus 40 but never goes below MinHeight. On a
            // 620-high work area the keys tab gets min(700, 580) = 580; on a 500-high work area it
            // would be 460, so it is raised to 500.
            Height = Math.Max(MinHeight, Math.Min(height, SystemParameters.WorkArea.Height - 40));
            // Moves the window up so its bottom stays inside the work area. The Math.Max keeps the
            // clamp's upper bound from falling below its lower bound, which would make Math.Clamp
            // throw.
            if (IsLoaded) Top = Math.Clamp(Top, SystemParameters.WorkArea.Top, Math.Max(SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Bottom - Height));
        }
    }

    /// <summary>
    /// Heading text doubles as the routing key that the constructor matches when it builds the
    /// tabs.
    /// </summary>
    private TextBlock Section(string t) => new()
    {
        Text = t, Foreground = new SolidColorBrush(Color.FromRgb(55, 99, 140)), FontSize = 15, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 6)
    };

    /// <summary>
    /// The title and hint are joined by a full-width space and shown as one wrapped grey line.
    /// </summary>
    private TextBlock Row(string title, string hint) => new()
    {
        Text = title + "　" + hint, Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 150)), FontSize = 12,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// Layout: caption at the top left, current value at the top right, and the slider on a second
    /// row spanning both columns.
    /// </summary>
    private UIElement MakeSlider(double min, double max, double val, Action<double> change, Func<double, string> fmt, string label)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var caption = new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        // Value is assigned in the initializer before ValueChanged is attached, so building the
        // slider never fires the change callback.
        var slider = new Slider { Minimum = min, Maximum = max, Value = val, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center };
        var txt = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(55, 99, 140)), FontWeight = FontWeights.Medium, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), MinWidth = 56,
            TextAlignment = TextAlignment.Right, Text = fmt(val)
        };
        Grid.SetColumn(caption, 0);
        Grid.SetColumn(slider, 0);
        Grid.SetRow(slider, 1);
        Grid.SetColumnSpan(slider, 2);
        slider.Margin = new Thickness(0, 8, 0, 10);
        Grid.SetColumn(txt, 1);
        // The label is refreshed before the callback runs, so it shows the raw slider value even
        // though the callback may store a rounded one.
        slider.ValueChanged += (_, e) =>
        {
            txt.Text = fmt(e.NewValue);
            change(e.NewValue);
        };
        grid.Children.Add(caption);
        grid.Children.Add(slider);
        grid.Children.Add(txt);
        return grid;
    }

    /// <summary>
    /// Two radio buttons bound to AllowJump: true allows following across lines, false follows line
    /// by line only.
    /// </summary>
    private UIElement JumpRow()
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        foreach (var (label, val) in new[] { ("允许跨行跟随", true), ("仅逐行跟读", false) })
        {
            var rb = new RadioButton
            {
                Content = label, Tag = val, GroupName = "jump", Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)),
                FontSize = 14, Margin = new Thickness(0, 0, 28, 0), IsChecked = _s.AllowJump == val
            };
            rb.Checked += (_, _) =>
            {
                // Skips the save when the value is unchanged.
                if (_s.AllowJump == (bool)rb.Tag) return;
                _s.AllowJump = (bool)rb.Tag;
                _s.Save();
                // A jump-mode change goes through its own callback instead of _apply.
                _jumpChanged();
            };
            sp.Children.Add(rb);
        }

        return sp;
    }


    /// <summary>
    /// Radio pair for RefLineDashed: false is a solid line, true is dashed.
    /// </summary>
    private UIElement LineStyleRow()
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (label, val) in new[] { ("实线", false), ("虚线", true) })
        {
            var rb = new RadioButton
            {
                Content = label, Tag = val, GroupName = "linestyle", Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)),
                FontSize = 14, Margin = new Thickness(0, 0, 28, 0), IsChecked = _s.RefLineDashed == val
            };
            rb.Checked += (_, _) => { _s.RefLineDashed = (bool)rb.Tag; _apply(); };
            sp.Children.Add(rb);
        }

        return sp;
    }

    /// <summary>
    /// Three centred radio buttons. Their Tag strings "Left", "Center" and "Right" are compared
    /// directly with TextAlign, so any other stored value leaves all three unchecked.
    /// </summary>
    private UIElement AlignRow()
    {
        var sp = new UniformGrid { Columns = 3, Width = 300, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 8) };
        foreach (var (label, val) in new[] { ("靠左", "Left"), ("居中", "Center"), ("靠右", "Right") })
        {
            var rb = new RadioButton
            {
                Content = label, Tag = val, GroupName = "align", Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72)),
                FontSize = 14, Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center, IsChecked = _s.TextAlign == val
            };
            rb.Checked += (_, _) => { _s.TextAlign = (string)rb.Tag; _apply(); };
            sp.Children.Add(rb);
        }

        return sp;
    }
}
