/*
 * A modal WPF window that lets the user pick one script from a searchable list, pin or reorder
 * entries, and bring in new documents by file dialog or drag-and-drop. The caller supplies the
 * initial list, an import callback and an optional store. The window keeps a working copy in
 * _scripts and rebuilds every visible row through Reload after each search keystroke, pin toggle,
 * reorder or import. When a store is present, pin, reorder and library edits are written to it and
 * the whole list is then re-read. The caller reads Chosen after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroRex.Core.Storage;

namespace WelroRex.App;

/// <summary>稿件选择器（"稿件"入口）：搜索 + 列表；导入文档（逐篇预览）、管理稿件（打开稿件库）。</summary>
public sealed class ScriptPicker : Window
{
    /// <summary>
    /// Set only by Confirm, so it stays null when the window is closed with Escape or the close
    /// button.
    /// </summary>
    public ScriptInfo? Chosen { get; private set; }
    private readonly ListBox _list = new();
    private readonly TextBox _search = new();
    private readonly ScriptStore? _store;
    /// <summary>
    /// Called once per importable file path; a null result means that file is skipped and not
    /// counted as imported.
    /// </summary>
    private readonly Func<string, ScriptInfo?> _import;
    /// <summary>
    /// Working list, replaced wholesale from the store after store-backed edits but changed in
    /// place by ImportMany.
    /// </summary>
    private List<ScriptInfo> _scripts;
    /// <summary>
    /// The filtered subset on display, in row order, so a list index maps directly to an entry
    /// here.
    /// </summary>
    private List<ScriptInfo> _shown = new();

    public ScriptPicker(List<ScriptInfo> scripts, Func<string, ScriptInfo?> import,
        ScriptStore? store = null, long activeId = 0)
    {
        LibraryDesign.Apply(this);
        _store = store;
        _scripts = scripts;
        _import = import;
        Title = "选择稿件"; Width = 720; Height = 660; MinWidth = 620; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(244, 246, 250));
        Foreground = new SolidColorBrush(Color.FromRgb(38, 53, 72));
        Topmost = true;

        var importBtn = new Button { Content = "导入文档…", Padding = new Thickness(18, 10, 18, 10), MinWidth = 112, Height = 44, FontSize = 14, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        importBtn.Click += (_, _) => Import();
        var libBtn = new Button { Content = "打开稿件库", Padding = new Thickness(18, 10, 18, 10), MinWidth = 112, Height = 44, FontSize = 14, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0) };
        libBtn.Click += (_, _) =>
        {
            // Without a store, the library button does nothing.
            if (_store is null) return;
            new ScriptLibraryWindow(_store, activeId, _import) { Owner = this }.ShowDialog();
            // Re-read after the dialog closes because the library window may have changed the
            // stored scripts.
            _scripts = _store.ListScripts();
            Reload();
        };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right); actions.Children.Add(importBtn); actions.Children.Add(libBtn); head.Children.Add(actions);
        var titleWrap = new StackPanel
        {
        };
        titleWrap.Children.Add(new TextBlock { Text = "选择稿件", FontSize = 24, FontWeight = FontWeights.SemiBold });
        titleWrap.Children.Add(new TextBlock { Text = "单击即可使用，正文、资料和问答一起切换", FontSize = 12, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 5, 0, 0) });
        head.Children.Add(titleWrap);
        var top = new StackPanel();
        top.Children.Add(head);
        top.Children.Add(new TextBlock { Text = "搜索稿件", FontSize = 12, Foreground = Brushes.SlateGray });
        _search.Margin = new Thickness(0, 7, 0, 15);
        top.Children.Add(_search);
        DockPanel.SetDock(top, Dock.Top);
        _search.TextChanged += (_, _) => Reload();

        _list.Background = Brushes.Transparent; _list.Foreground = Foreground; _list.FontSize = 15; _list.BorderThickness = new Thickness(0);
        // The first lambda recovers a row's script id from the Tag set in Reload. The second
        // lambda saves a drag move and refreshes the list. Without a store, drags leave the order
        // unchanged.
        ScriptOrdering.Attach(_list,
            item => (item as FrameworkElement)?.Tag is long id ? id : null,
            (from, to) =>
            {
                if (_store is null) return;
                _store.MoveScript(from, to);
                _scripts = _store.ListScripts();
                Reload();
            });
        // The container check limits this to clicks that land inside a row, not on empty list
        // space.
        _list.MouseLeftButtonUp += (_, e) => { if (e.OriginalSource is DependencyObject o && ItemsControl.ContainerFromElement(_list, o) is ListBoxItem && _list.SelectedItem is not null) Confirm(); }; // 单击已有项 = 选择并工作
        // Enter confirms the highlighted row; Escape closes without setting Chosen.
        _list.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Confirm(); e.Handled = true; } else if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        // 支持直接拖拽文档文件到此窗口
        AllowDrop = true;
        DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) ImportMany(files); e.Handled = true; };
        var root = new DockPanel { Margin = new Thickness(24), Background = Background };
        root.Children.Add(top);
        var hint = new TextBlock { Text = "单击选择 · 拖动排序 · 悬停显示置顶按钮 · Esc取消", FontSize = 11, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(hint, Dock.Bottom); root.Children.Add(hint);
        root.Children.Add(new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(8),
            Child = _list
        });
        Content = root;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        Reload();
        // Selecting the first row and focusing the list on load lets Enter confirm at once.
        Loaded += (_, _) => { if (_list.Items.Count > 0) _list.SelectedIndex = 0; _list.Focus(); };
    }

    private void Reload()
    {
        _list.Items.Clear();
        // The search text is trimmed and matched as a case-insensitive substring of the name. For
        // example, "  abc " matches "Notes ABC draft", and an empty box matches every script.
        _shown = _scripts.Where(s => s.Name.Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var s in _shown)
        {
            // The Tag holds the script id that ScriptOrdering reads back during drag reordering.
            var row = new DockPanel { Tag = s.Id, Margin = new Thickness(8, 6, 8, 6) };
            var pin = new Button { Content = ScriptOrdering.PinIcon(), Style = ScriptOrdering.PinStyle(), ToolTip = s.PinLabel, Padding = new Thickness(3), Margin = new Thickness(8, 0, 0, 0), Tag = s.Id };
            // The lambda captures s, so each button flips the pinned state of its own script. The
            // click is marked handled after the toggle.
            pin.Click += (_, args) =>
            {
                if (_store is not null)
                {
                    _store.SetPinned(s.Id, !s.Pinned);
                    _scripts = _store.ListScripts();
                    Reload();
                }
                args.Handled = true;
            };
            DockPanel.SetDock(pin, Dock.Right); row.Children.Add(pin);
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(new TextBlock { Text = s.DateLabel, FontSize = 11, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 4, 0, 0) });
            row.Children.Add(body);
            _list.Items.Add(row);
        }
    }

    private void Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "支持的文稿|*.txt;*.md;*.markdown;*.docx|Word 文档|*.docx|Markdown|*.md;*.markdown|纯文本|*.txt",
            Title = "导入文稿（逐篇预览后保存）",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) is not true) return;
        ImportMany(dialog.FileNames);
    }

    private void ImportMany(IEnumerable<string> files)
    {
        var imported = 0;
        // Files the importer does not support are dropped before the callback runs.
        foreach (var f in files.Where(IsImportable))
        {
            var info = _import(f);
            if (info is null) continue;
            imported++;
            // An import whose id already exists replaces that entry in place, while a new id goes
            // to the top. For example, importing id 7 when id 7 sits at index 3 overwrites index
            // 3.
            var index = _scripts.FindIndex(s => s.Id == info.Id);
            if (index >= 0) _scripts[index] = info;
            else _scripts.Insert(0, info);
        }
        // Nothing is refreshed when every file was skipped or rejected.
        if (imported == 0) return;
        // Selects the first visible row. That row is the newest import only if it passes the
        // current search filter; with no visible rows, the selection is cleared.
        Reload(); _list.SelectedIndex = _shown.Count > 0 ? 0 : -1;
    }

    private static bool IsImportable(string path) => ScriptImporter.Supports(path);

    private void Confirm()
    {
        // ElementAtOrDefault returns null for SelectedIndex -1 or any out-of-range index, so
        // Chosen becomes null instead of throwing.
        Chosen = _shown.ElementAtOrDefault(_list.SelectedIndex);
        Close();
    }
}
