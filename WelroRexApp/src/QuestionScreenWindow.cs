/*
 * Builds, in code, a borderless topmost question screen over a QuestionFeed. Render is the single
 * redraw. It takes a fresh snapshot, rebuilds both panels and re-runs the search. It is triggered
 * by the feed and bookmark Changed events, by ApplySettings and after a rejected choice. Choosing
 * a search result asks the feed to select it under the snapshot's Epoch, so a choice made from an
 * outdated list fails and the view is redrawn instead. Settings are changed in place and handed to
 * the save callback.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelroRex.Core.Questions;

namespace WelroRex.App;

/// <summary>
/// 本席问答屏：上方参考区显示选为参考的问答，下方常用区显示标为常用的问答，中间虚线可拖动分隔；
/// 搜索当前稿件的问答，点结果即设为参考并暂停提词，接回按钮回到暂停前的阅读位置。
/// </summary>
public sealed class QuestionScreenWindow : Window
{
    private readonly QuestionFeed _feed;
    private readonly QuestionDisplaySettings _settings;
    private readonly Action<QuestionDisplaySettings> _save;
    private readonly ReadingBookmark? _bookmark;
    private readonly Action _beginReference;
    private readonly Border _backdrop = new() { Background = Brushes.Black, CornerRadius = new CornerRadius(10) };
    private readonly Grid _areas = new();
    private readonly StackPanel _reference = new() { Margin = new Thickness(18, 12, 18, 12) };
    private readonly StackPanel _common = new() { Margin = new Thickness(18, 12, 18, 12) };
    private readonly Line _divider = new() { X1 = 0, Y1 = 0, Y2 = 0, StrokeThickness = 2, StrokeDashArray = [5, 4], Stretch = Stretch.Fill, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _search = new() { Padding = new Thickness(8, 4, 8, 4), FontSize = 14, MinWidth = 180, ToolTip = "搜索当前稿件的问答" };
    private readonly ListBox _results = new() { MaxHeight = 220, Visibility = Visibility.Collapsed, Margin = new Thickness(12, 0, 12, 6) };
    private readonly Button _resume;
    private readonly StackPanel _empty = new() { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly TextBlock _emptyText = new() { Foreground = Brushes.Gainsboro, FontSize = 16, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    /// <summary>
    /// The last snapshot read; Search and Choose rely on it, which is why Render refreshes it
    /// before doing anything else.
    /// </summary>
    private QuestionFeedSnapshot _snapshot;

    public QuestionScreenWindow(QuestionFeed feed, QuestionDisplaySettings settings, Action<QuestionDisplaySettings> save,
        Action openLibrary, Action openSettings, Action showPrompt, ReadingBookmark? bookmark,
        Action beginReference, Action resumeReference)
    {
        _feed = feed; _settings = settings; _save = save; _bookmark = bookmark; _beginReference = beginReference;
        _snapshot = feed.Snapshot();
        Title = "页伴 · 问答屏"; Width = 520; Height = 640; MinWidth = 320; MinHeight = 300;
        // WPF allows AllowsTransparency only with WindowStyle.None; with a transparent window
        // background, _backdrop's opacity alone decides how much shows through.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip; Topmost = true; FontFamily = FontCatalog.Ui;

        Button Tool(string text, Action click)
        {
            var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), FontSize = 12 };
            button.Click += (_, _) => click();
            return button;
        }
        // Built before the toolbar so Render can show or hide it; its click calls resumeReference
        // directly.
        _resume = Tool("接回提词", resumeReference);
        var bar = new DockPanel { Margin = new Thickness(12, 10, 12, 8) };
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { _resume, Tool("稿件库", openLibrary), Tool("设置", openSettings), Tool("提词屏", showPrompt), Tool("×", Close) }) tools.Children.Add(button);
        // Docked right and added before the search box, so the box, as the DockPanel's last child,
        // fills the remaining width.
        DockPanel.SetDock(tools, Dock.Right);
        bar.Children.Add(tools);
        bar.Children.Add(_search);
        _search.TextChanged += (_, _) => Search();
        // Only real results carry a QuestionEntry Tag; the disabled "no results" item fails the
        // pattern and does nothing.
        _results.MouseLeftButtonUp += (_, _) => { if (_results.SelectedItem is ListBoxItem { Tag: QuestionEntry entry }) Choose(entry); };
        _results.KeyDown += (_, e) => { if (e.Key == Key.Enter && _results.SelectedItem is ListBoxItem { Tag: QuestionEntry entry }) Choose(entry); };

        // Reference area, draggable dashed divider, common area.
        _areas.RowDefinitions.Add(new RowDefinition());
        // This fixed 14-pixel divider row is why the drag handler subtracts 14 to get the height
        // shared by the two star rows.
        _areas.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        _areas.RowDefinitions.Add(new RowDefinition());
        var referenceScroll = new ScrollViewer { Content = _reference, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var commonScroll = new ScrollViewer { Content = _common, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(commonScroll, 2);
        // Invisible but still hit-testable, and laid over the dashed line so the line itself can
        // be dragged.
        var splitter = new Thumb { Cursor = Cursors.SizeNS, Opacity = 0, ToolTip = "拖动调整参考区与常用区" };
        var dividerRow = new Grid();
        dividerRow.Children.Add(_divider);
        dividerRow.Children.Add(splitter);
        Grid.SetRow(dividerRow, 1);
        splitter.DragDelta += (_, e) =>
        {
            var height = _areas.ActualHeight - 14;
            if (height <= 0) return;
            // For example, with 514 pixels in total, 500 are shared, so dragging 50 pixels down
            // adds 0.1 and turns 0.5 into 0.6; the result stays within 0.2–0.8.
            _settings.RealtimeRatio = Math.Clamp(_settings.RealtimeRatio + e.VerticalChange / height, 0.2, 0.8);
            ApplySettings();
        };
        // Saved once when the drag ends, not on every move.
        splitter.DragCompleted += (_, _) => _save(_settings);
        _areas.Children.Add(referenceScroll);
        _areas.Children.Add(dividerRow);
        _areas.Children.Add(commonScroll);

        _empty.Children.Add(_emptyText);
        var library = Tool("打开稿件库", openLibrary);
        library.HorizontalAlignment = HorizontalAlignment.Center; library.Margin = new Thickness(0, 14, 0, 0);
        _empty.Children.Add(library);

        var body = new Grid();
        body.Children.Add(_areas);
        body.Children.Add(_empty);
        var layout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        // The bar and _results dock to the top in that order; body, added last, fills the rest.
        DockPanel.SetDock(_results, Dock.Top);
        layout.Children.Add(bar);
        layout.Children.Add(_results);
        layout.Children.Add(body);
        var root = new Grid();
        root.Children.Add(_backdrop);
        root.Children.Add(layout);
        Content = root;
        // Dragging starts only when the press lands on a background element, so buttons, text and
        // the list keep their own mouse handling.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is Border or Grid or StackPanel) DragMove(); };

        // Feed and bookmark events may come from any thread; both are unhooked when the window closes.
        feed.Changed += OnChanged;
        if (bookmark != null) bookmark.Changed += OnChanged;
        Closed += (_, _) =>
        {
            feed.Changed -= OnChanged;
            if (bookmark != null) bookmark.Changed -= OnChanged;
        };
        ApplySettings();
        Render();
    }

    /// <summary>
    /// Marshals to the UI thread, and redraws only while the window is loaded or visible.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(() => { if (IsLoaded || IsVisible) Render(); });

    /// <summary>按显示设置重新着色与分配区域；设置页改动时也调用。</summary>
    internal void ApplySettings()
    {
        _backdrop.Opacity = Math.Clamp(_settings.BackdropOpacity, 0, 1);
        // Both rows use the same clamped ratio as stars; for example, 0.3 gives 0.3* and 0.7*, so
        // the reference area takes 30% of the shared height.
        _areas.RowDefinitions[0].Height = new GridLength(Math.Clamp(_settings.RealtimeRatio, 0.2, 0.8), GridUnitType.Star);
        _areas.RowDefinitions[2].Height = new GridLength(1 - Math.Clamp(_settings.RealtimeRatio, 0.2, 0.8), GridUnitType.Star);
        _divider.Stroke = Paint(_settings.DividerColor, "#B7CADF");
        _divider.Opacity = Math.Clamp(_settings.DividerOpacity, 0, 1);
        // With Stretch.Fill, a line from X 0 to 1 is stretched across the row's full width.
        _divider.X2 = 1;
        // Colours and sizes are baked into the TextBlocks that Render creates, so a redraw is
        // needed to apply new settings.
        Render();
    }

    private static SolidColorBrush Paint(string color, string fallback)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(QuestionDisplaySettings.IsColor(color) ? color : fallback)!;

    private void Render()
    {
        _snapshot = _feed.Snapshot();
        // The areas show only when a script is active and has rules; otherwise the empty panel's
        // text says which of the two is missing.
        var hasRules = _snapshot.ScriptId > 0 && _snapshot.HasRules;
        _empty.Visibility = hasRules ? Visibility.Collapsed : Visibility.Visible;
        _areas.Visibility = hasRules ? Visibility.Visible : Visibility.Collapsed;
        _emptyText.Text = _snapshot.ScriptId <= 0 ? "还没有正在使用的稿件。请先在提词屏选择稿件，或到稿件库新建。"
            : $"「{_snapshot.ScriptName}」还没有问答规则。请到稿件库的“问答”页添加问答。";
        // Shown only while the bookmark holds a position, with that position's excerpt as tooltip.
        _resume.Visibility = _bookmark?.Current is null ? Visibility.Collapsed : Visibility.Visible;
        _resume.ToolTip = _bookmark?.Current is { } position ? "接回：" + position.Excerpt : null;

        _reference.Children.Clear();
        // The current reference is drawn at 1.15 of the base size and pinned entries at 0.85;
        // placeholders are smaller still.
        if (_snapshot.CurrentReference is { } current) AddEntry(_reference, current, 1.15);
        else _reference.Children.Add(Text("搜索问题，点击结果后在这里显示参考答案。", Paint(_settings.QuestionColor, "#B7CADF"), _settings.FontSize * 0.75));
        _common.Children.Clear();
        var pinned = _snapshot.Entries.Where(e => e.Pinned).ToArray();
        foreach (var entry in pinned) AddEntry(_common, entry, 0.85);
        if (pinned.Length == 0) _common.Children.Add(Text("在问答卡片上勾选“常用”，会固定显示在这里。", Paint(_settings.QuestionColor, "#B7CADF"), _settings.FontSize * 0.7));
        // Re-runs the query so the result list matches the new snapshot.
        Search();
    }

    private void AddEntry(Panel panel, QuestionEntry entry, double scale)
    {
        // The question is 0.8 of its answer's size: with FontSize 22 in the reference area, the
        // answer is 25.3 and the question 20.24.
        panel.Children.Add(Text(entry.Question, Paint(_settings.QuestionColor, "#B7CADF"), _settings.FontSize * scale * 0.8));
        var answer = Text(entry.Answer, Paint(_settings.AnswerColor, "#F1F5FA"), _settings.FontSize * scale);
        answer.Margin = new Thickness(0, 4, 0, 14);
        panel.Children.Add(answer);
    }

    private static TextBlock Text(string text, Brush brush, double size)
        => new() { Text = text, Foreground = brush, FontSize = Math.Max(10, size), TextWrapping = TextWrapping.Wrap };

    private void Search()
    {
        _results.Items.Clear();
        var query = _search.Text.Trim();
        // An empty query, or no active script, hides the list.
        if (query.Length == 0 || _snapshot.ScriptId <= 0) { _results.Visibility = Visibility.Collapsed; return; }
        foreach (var entry in _feed.Search(query))
            _results.Items.Add(new ListBoxItem { Content = entry.Question, Tag = entry, ToolTip = entry.Answer });
        if (_results.Items.Count == 0) _results.Items.Add(new ListBoxItem { Content = "没有找到相关问答", IsEnabled = false });
        _results.Visibility = Visibility.Visible;
    }

    private void Choose(QuestionEntry entry)
    {
        // False means the feed refused the choice under this epoch; redrawing takes a fresh
        // snapshot and re-runs the search.
        if (!_feed.SelectReference(_snapshot.Epoch, entry.Id)) { Render(); return; }
        // Clearing the box fires TextChanged, whose Search hides the result list before
        // beginReference runs.
        _search.Clear();
        _beginReference();
    }
}
