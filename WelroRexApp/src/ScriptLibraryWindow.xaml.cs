/*
 * Builds a WPF script library window entirely in code: a category and trash navigation column, a
 * searchable card list of scripts from the ScriptStore, and an editor pane with tabs for the body,
 * notes and Q&A. Refresh rebuilds the category list and the visible list, restores the selection
 * while _loadingPreview is set, and then calls ShowPreview. ShowPreview loads the selected script
 * into the editors and snapshots their text into the _original fields. Any action that would
 * replace or leave the loaded script first calls FinishPreview, which compares the editors with
 * that snapshot and then saves, reverts or cancels. Trash mode switches the list to multi-select
 * and swaps the toolbar to restore and purge actions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelroRex.Core;
using WelroRex.Core.Storage;
using MessageBox = System.Windows.MessageBox;

namespace WelroRex.App;

public sealed class ScriptLibraryWindow : Window
{
    /// <summary>
    /// Toolbar buttons created in the constructor. Refresh shows copy, history and delete in the
    /// normal view, and restore and purge only in trash mode.
    /// </summary>
    private Button _copyAction;
    private Button _historyAction;
    private Button _deleteAction;
    private Button _restoreAction;
    private Button _purgeAction;
    private readonly ScriptStore _store;
    /// <summary>
    /// Id of the script currently in use. Delete refuses to move this script to the trash.
    /// </summary>
    private readonly long _activeId;
    /// <summary>
    /// Optional callback that imports one file path and returns null when that file fails. Without
    /// it, Import only posts a status message.
    /// </summary>
    private readonly Func<string, ScriptInfo?>? _import;
    /// <summary>
    /// Index 0 always holds the "all categories" entry, and Refresh treats index 0 or -1 as no
    /// category filter.
    /// </summary>
    private readonly ComboBox _categories = new()
    {
        Margin = new Thickness(0, 8, 0, 4),
        Height = 40,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
    };
    private readonly TextBlock _summary = new() { Foreground = Brushes.SlateGray, FontSize = 12 };
    private readonly TextBox _details = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 16,
        Padding = new Thickness(8),
        MinHeight = 280,
        Background = Brushes.White,
        Foreground = Brushes.Black
    };
    private readonly TextBox _previewName = new() { FontSize = 18, Padding = new Thickness(8) };
    private readonly TextBox _previewCategory = new() { Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 12) };
    private readonly TextBox _notes = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 16,
        Padding = new Thickness(10),
        MinHeight = 300,
        IsUndoEnabled = true,
        UndoLimit = 100
    };

    private readonly TextBox _questions = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 16,
        Padding = new Thickness(10),
        MinHeight = 300,
        IsUndoEnabled = true,
        UndoLimit = 100
    };
    /// <summary>
    /// Wraps the _questions box. Its Validate gates SavePreview, and ResetHistory runs whenever
    /// ShowPreview reloads the editors.
    /// </summary>
    private readonly QuestionBookEditor _qa;
    private readonly TabControl _materialTabs;
    /// <summary>
    /// Editor text as last loaded or saved. FinishPreview and SavePreview compare all five editors
    /// against these fields to detect unsaved edits.
    /// </summary>
    private string _originalNotes = "";
    private string _originalQuestions = "";
    /// <summary>
    /// Script whose data the editors hold. When it is null or trashed (DeletedAt set), the editors
    /// are read-only and SavePreview refuses to write.
    /// </summary>
    private LibraryScript? _editing;
    private string _originalBody = "", _originalName = "", _originalCategory = "";
    /// <summary>
    /// _loadingPreview mutes the list's SelectionChanged handler while code changes the selection.
    /// _refreshing blocks Refresh from re-entering, for example through the category box's
    /// SelectionChanged. _showTrash selects the trash view.
    /// </summary>
    private bool _loadingPreview, _refreshing, _showTrash;
    // 打开时要选中的稿件；加载后即清空，避免干扰正常选择流程。
    private long? _initialScriptId;
    private readonly ListBox _list = new()
    {
        DisplayMemberPath = "DisplayName",
        Background = Brushes.White,
        Foreground = Brushes.Black
    };
    private readonly TextBox _search = new()
    {
        Margin = new Thickness(0, 8, 0, 8),
        Background = Brushes.White,
        Foreground = Brushes.Black
    };
    private readonly Button _allNav = new()
    {
        Content = "全部稿件",
        Padding = new Thickness(10, 9, 10, 9),
        Margin = new Thickness(0, 4, 0, 4),
        Height = 40,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
        BorderThickness = new Thickness(0)
    };

    private readonly Button _trashNav = new()
    {
        Content = "回收站",
        Padding = new Thickness(10, 9, 10, 9),
        Margin = new Thickness(0, 4, 0, 16),
        Height = 40,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
    };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Shown when creating, copying or restoring a script fails and ScriptQuotaReached reports
    /// true.
    /// </summary>
    private const string QuotaMessage = "当前账号无法新增稿件。请检查登录状态和稿件配额。";

    /// <summary>
    /// selectedScriptId is used by the first Refresh only. selectedSection picks the starting tab
    /// and is clamped to 0..2.
    /// </summary>
    public ScriptLibraryWindow(ScriptStore store, long activeId, Func<string, ScriptInfo?>? import = null, long? selectedScriptId = null, int selectedSection = 0)
    {
        LibraryDesign.Apply(this); _store = store; _activeId = activeId; _import = import; _initialScriptId = selectedScriptId;
        _qa = new QuestionBookEditor(_questions);
        // The pin style is also copied into the list's resources so that the DynamicResource in
        // the item template resolves for each card's pin button.
        Resources["PinButtonStyle"] = ScriptOrdering.PinStyle();
        _list.Resources["PinButtonStyle"] = Resources["PinButtonStyle"];
        Title = "页伴 · 稿件管理";
        FontSize = 14;
        Width = 1120;
        Height = 740;
        MinWidth = 960;
        MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        FontFamily = FontCatalog.Ui;
        Background = new SolidColorBrush(Color.FromRgb(244, 246, 250));
        Foreground = new SolidColorBrush(Color.FromRgb(34, 45, 61));

        var root = new DockPanel { Margin = new Thickness(26, 22, 26, 12), Background = Background };
        Content = root;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 22) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        header.Children.Add(buttons);
        buttons.Children.Add(Button("导入文档", Import));
        buttons.Children.Add(Button("新建稿件", () => Edit(null), true));
        var headerText = new StackPanel();
        headerText.Children.Add(new TextBlock { Text = "稿件库", FontSize = 26, FontWeight = FontWeights.SemiBold });
        headerText.Children.Add(new TextBlock { Text = "选择左侧稿件，在右侧阅读或编辑", Foreground = Brushes.SlateGray, Margin = new Thickness(0, 5, 0, 0) });
        header.Children.Add(headerText);

        DockPanel.SetDock(_status, Dock.Bottom);
        _status.Foreground = Brushes.SlateGray;
        _status.FontSize = 12;
        _status.Margin = new Thickness(0, 7, 0, 0);
        root.Children.Add(_status);

        var layout = new Grid();
        // Three columns: 132 px for navigation, 300 px for the list, and the remaining width for
        // the editor pane.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(layout);

        var navigation = new StackPanel { Margin = new Thickness(0, 6, 20, 0) };
        layout.Children.Add(navigation);
        navigation.Children.Add(new TextBlock { Text = "分类", FontSize = 12, Foreground = Brushes.SlateGray });
        navigation.Children.Add(_categories);
        navigation.Children.Add(_allNav);
        navigation.Children.Add(_trashNav);
        navigation.Children.Add(_summary);

        var listPanel = new DockPanel { Margin = new Thickness(0, 0, 18, 0) };
        Grid.SetColumn(listPanel, 1);
        layout.Children.Add(listPanel);
        var searchLabel = new TextBlock { Text = "搜索标题或分类", FontSize = 12, Foreground = Brushes.SlateGray };
        DockPanel.SetDock(searchLabel, Dock.Top);
        listPanel.Children.Add(searchLabel);
        _search.Padding = new Thickness(10, 3, 10, 3);
        _search.Height = 34;
        _search.MinHeight = 0;
        _search.FontSize = 13;
        _search.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(_search, Dock.Top);
        listPanel.Children.Add(_search);
        var toolbar = new WrapPanel { Margin = new Thickness(0, 2, 0, 14) };
        DockPanel.SetDock(toolbar, Dock.Top);
        listPanel.Children.Add(toolbar);
        _copyAction = Button("复制", Copy);
        _historyAction = Button("历史版本", History);
        _deleteAction = Button("移入回收站", Delete);
        _restoreAction = Button("恢复稿件", Restore);
        // 回收站中的稿件可在这里永久删除。
        _purgeAction = Button("永久清理", Purge);
        _purgeAction.ToolTip = "选中则清理选中的稿件，未选中则清空回收站。按 Esc 可取消选择。";
        _copyAction.ToolTip = "复制选中的稿件及其资料";
        _historyAction.ToolTip = "查看并恢复近30天的编辑版本";
        _deleteAction.ToolTip = "将选中的稿件移入回收站";
        _restoreAction.ToolTip = "从回收站恢复选中的稿件";
        foreach (var action in new[] { _copyAction, _historyAction, _deleteAction, _restoreAction, _purgeAction })
            toolbar.Children.Add(action);
        // 以稿件为中心的卡片式列表
        _list.DisplayMemberPath = "";
        _list.Background = Brushes.Transparent;
        _list.BorderThickness = new Thickness(0);
        _list.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        // The card template binds Name, Category, DateLabel and PinLabel. The pin button's Tag
        // carries the script Id, which the routed click handler below reads.
        _list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<Border Padding='10,9' Margin='0,1' CornerRadius='5' Background='Transparent' BorderBrush='Transparent' BorderThickness='0'>" +
            "<StackPanel>" +
            "<DockPanel><Button DockPanel.Dock='Right' Style='{DynamicResource PinButtonStyle}' ToolTip='{Binding PinLabel}' Tag='{Binding Id}' Margin='6,0,0,0'><Path Data='M 2,8 L 7,3 L 12,8 M 7,3 L 7,16 M 1,1 L 13,1' Stroke='#37638C' StrokeThickness='1.5' Width='14' Height='17' Stretch='Uniform'/></Button>" +
            "<TextBlock DockPanel.Dock='Right' Text='{Binding Category}' MaxWidth='70' TextTrimming='CharacterEllipsis' FontSize='11' Foreground='#718096' Margin='8,0,0,0'/>" +
            "<TextBlock Text='{Binding Name}' FontSize='14' FontWeight='Medium' TextTrimming='CharacterEllipsis' Foreground='#222D3D'/>" +
            "</DockPanel>" +
            "<TextBlock Text='{Binding DateLabel}' FontSize='11' Foreground='#718096' Margin='0,4,0,0'/>" +
            "</StackPanel></Border></DataTemplate>");
        listPanel.Children.Add(_list);

        foreach (var textBox in new[] { _details, _notes, _questions, _previewName, _previewCategory })
        {
            textBox.IsUndoEnabled = true; textBox.UndoLimit = 100; textBox.BorderThickness = new Thickness(0);
        }
        _previewName.FontSize = 20; _previewName.FontWeight = FontWeights.SemiBold;
        _previewName.ToolTip = "稿件标题"; _previewCategory.ToolTip = "分类（可选）"; _previewCategory.Background = new SolidColorBrush(Color.FromRgb(246, 248, 251));
        var preview = new DockPanel();
        // MinHeight is reset to 0 so these boxes fill the available tab area and scroll, instead
        // of forcing the 280 or 300 px set in their initializers.
        foreach (var textBox in new[] { _details, _notes, _questions })
        {
            textBox.MinHeight = 0;
            textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            textBox.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }
        var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        _previewName.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        _previewCategory.Margin = new Thickness(10, 0, 0, 0);
        _previewCategory.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        titleRow.Children.Add(_previewName);
        Grid.SetColumn(_previewCategory, 1); titleRow.Children.Add(_previewCategory);
        DockPanel.SetDock(titleRow, Dock.Top); preview.Children.Add(titleRow);
        _materialTabs = new TabControl
        {
            Margin = new Thickness(0, 0, 0, 0),
            Background = Brushes.White,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch
        };
        _materialTabs.ItemContainerStyle = LibraryDesign.TabStyle();
        // Tab order is significant. Index 0 is the body, 1 the notes and 2 the Q&A, which matches
        // the clamp at the end of the constructor and the SelectedSection passed to the separate
        // editor.
        _materialTabs.Items.Add(new TabItem { Header = "稿件", Content = _details });
        var materialPane = new DockPanel();
        var materialHint = new TextBlock { Text = "补充规格、卖点、使用方法或售后信息；选填，不影响正文提词。", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(8) };
        DockPanel.SetDock(materialHint, Dock.Top); materialPane.Children.Add(materialHint); materialPane.Children.Add(_notes);
        _materialTabs.Items.Add(new TabItem { Header = "补充资料", Content = materialPane });
        _materialTabs.Items.Add(new TabItem { Header = "问答", Content = _qa });
        preview.Children.Add(_materialTabs);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var separateEditor = Button("独立窗口编辑", OpenSeparateEditor);
        separateEditor.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center; actions.Children.Add(separateEditor);
        // Refresh runs only after a successful save, so the list card picks up a changed title or
        // category.
        var saveAction = Button("保存修改", () => { if (SavePreview()) Refresh(); }, true);
        saveAction.Margin = new Thickness(10, 0, 0, 0);
        saveAction.MinWidth = 112;
        saveAction.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
        actions.Children.Add(saveAction);
        var previewHost = new DockPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        previewHost.Children.Add(actions);
        previewHost.Children.Add(preview);
        var previewPanel = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Child = previewHost }; Grid.SetColumn(previewPanel, 2); layout.Children.Add(previewPanel);
        // Each keystroke refreshes the list. Refresh calls FinishPreview, so a search can first
        // trigger the unsaved-changes prompt.
        _search.TextChanged += (_, _) => Refresh();
        _allNav.Click += (_, _) => Navigate(false);
        _trashNav.Click += (_, _) => Navigate(true);
        // Refresh resets this box's ItemsSource and SelectedIndex, which raises SelectionChanged.
        // The _refreshing check keeps that from starting a nested refresh.
        _categories.SelectionChanged += (_, _) => { if (!_refreshing) Refresh(); };
        // Esc clears a trash multi-selection, which makes purge fall back to emptying the whole
        // trash.
        PreviewKeyDown += (_, e) => { if (_showTrash && e.Key == Key.Escape && _list.SelectedItems.Count > 0) { _list.UnselectAll(); e.Handled = true; } };
        // If the user cancels the unsaved-changes prompt, the previously selected item (first of
        // RemovedItems) is put back while _loadingPreview is set, so this handler does not run
        // again. For example, the user edits A, clicks B and picks Cancel: A stays selected with
        // its edits intact.
        _list.SelectionChanged += (_, e) =>
        {
            if (_loadingPreview) return;
            if (!FinishPreview())
            {
                _loadingPreview = true;
                _list.SelectedItem = e.RemovedItems.Cast<LibraryScript>().FirstOrDefault();
                _loadingPreview = false;
                return;
            }
            ShowPreview(); UpdateTrashActions();
        };
        // 置顶按钮作为模板内部控件：用路由事件处理，避免选中切换。
        _list.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is Button b && b.Tag is long id)
            {
                if (!FinishPreview()) return;
                var current = _store.ListLibrary(false).FirstOrDefault(s => s.Id == id);
                if (current is not null) _store.SetPinned(id, !current.Pinned);
                Refresh();
                e.Handled = true;
            }
        }));
        // MoveScript returns false when a drag crosses between pinned and unpinned scripts. The
        // list is refreshed either way, so it shows the stored order; the warning is set after the
        // refresh, which rewrites the status line.
        ScriptOrdering.Attach(_list, item => (item as LibraryScript)?.Id, (from, to) => { if (!FinishPreview()) return; var moved = _store.MoveScript(from, to); Refresh(); if (!moved) _status.Text = "请在同一分组内排序：置顶稿件和普通稿件分别排列。"; });
        // Closing is cancelled when the user picks Cancel at the prompt or when the save they
        // choose fails.
        Closing += (_, e) => { if (!FinishPreview()) e.Cancel = true; };
        Refresh();
        // Clamped after the first Refresh. For example, 5 becomes 2 (Q&A) and -1 becomes 0 (body).
        _materialTabs.SelectedIndex = Math.Clamp(selectedSection, 0, 2);
    }

    /// <summary>
    /// Loads the selected script, or blank text when nothing is selected, into the five editors and
    /// records the loaded text as the unsaved-changes baseline.
    /// </summary>
    private void ShowPreview()
    {
        var item = Selected;
        // 同一篇稿件且内容与已存储的一致时，不重新载入。
        if (_editing is not null && item is not null
            && _editing.Id == item.Id && _editing.DeletedAt == item.DeletedAt
            && (item.Name == _previewName.Text.Trim() && item.Category == _previewCategory.Text.Trim()
                && _store.GetMaterials(item.Id) == new ScriptMaterials(_notes.Text, _questions.Text)
                && string.Join(Environment.NewLine, _store.GetLines(item.Id) ?? [])
                == string.Join(Environment.NewLine, _details.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))))
        { _editing = item; return; }
        _editing = item;
        _previewName.Text = _editing?.Name ?? ""; _previewCategory.Text = _editing?.Category ?? "";
        _details.Text = _editing is null ? "" : string.Join(Environment.NewLine, _store.GetLines(_editing.Id) ?? []);
        var materials = _editing is null ? new ScriptMaterials("", "") : _store.GetMaterials(_editing.Id);
        _notes.Text = materials.Notes; _questions.Text = materials.Questions;
        // Turning IsUndoEnabled off clears a TextBox's undo stack, so Ctrl+Z cannot bring back the
        // previous script's text.
        foreach (var textBox in new[] { _details, _notes, _questions, _previewName, _previewCategory }) { textBox.IsUndoEnabled = false; textBox.IsUndoEnabled = true; }
        _originalBody = _details.Text; _originalName = _previewName.Text; _originalCategory = _previewCategory.Text;
        _originalNotes = _notes.Text; _originalQuestions = _questions.Text; _qa.ResetHistory();
        _qa.IsReadOnly = _notes.IsReadOnly = _questions.IsReadOnly = _editing is null || _editing.DeletedAt is not null;
        _details.IsReadOnly = _previewName.IsReadOnly = _previewCategory.IsReadOnly = _editing is null || _editing.DeletedAt is not null;
    }

    /// <summary>
    /// Passes the current editor text, including unsaved edits, to a modal editor. If the dialog is
    /// cancelled, nothing changes. If it is accepted, the results are copied back and saved right
    /// away.
    /// </summary>
    private void OpenSeparateEditor()
    {
        if (_editing is null || _editing.DeletedAt is not null) return;
        var editor = new ScriptEditorWindow(_previewName.Text, _previewCategory.Text, _details.Text, _notes.Text, _questions.Text)
        { Owner = this, SelectedSection = _materialTabs.SelectedIndex };
        if (editor.ShowDialog() != true) return;
        _previewName.Text = editor.ScriptName; _previewCategory.Text = editor.Category;
        _details.Text = string.Join(Environment.NewLine, editor.Lines); _notes.Text = editor.Materials.Notes; _questions.Text = editor.Materials.Questions;
        if (SavePreview()) Refresh();
    }

    /// <summary>
    /// Returns true when the caller may proceed. That happens when nothing is loaded, nothing
    /// changed, the user saves successfully, or the user discards. On "No", the editors are reset
    /// to the baseline so later comparisons see no change. Returns false on Cancel or when the save
    /// fails.
    /// </summary>
    private bool FinishPreview()
    {
        if (_editing is null || (_details.Text == _originalBody && _previewName.Text == _originalName && _previewCategory.Text == _originalCategory && _notes.Text == _originalNotes && _questions.Text == _originalQuestions)) return true;
        var result = MessageBox.Show(this, "当前稿件有未保存修改，是否保存？", "稿件修改", MessageBoxButton.YesNoCancel);
        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.Yes) return SavePreview();
        _details.Text = _originalBody; _previewName.Text = _originalName; _previewCategory.Text = _originalCategory;
        _notes.Text = _originalNotes; _questions.Text = _originalQuestions;
        return true;
    }

    private bool SavePreview()
    {
        if (_editing is null || _editing.DeletedAt is not null) return false;
        // Q&A validation runs before the no-change check, so invalid Q&A makes this return false
        // even when nothing was edited.
        if (!_qa.Validate(out var message)) { MessageBox.Show(this, message, "问答未填写完整"); return false; }
        if (_details.Text == _originalBody && _previewName.Text == _originalName && _previewCategory.Text == _originalCategory && _notes.Text == _originalNotes && _questions.Text == _originalQuestions) return true;
        // Splits on any line ending and drops blank and whitespace-only lines. For example, "a\r\n
        // \nb" is saved as ["a","b"].
        var lines = _details.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        if (!_store.EditScript(_editing.Id, _previewName.Text, _previewCategory.Text, lines, new ScriptMaterials(_notes.Text, _questions.Text))) { MessageBox.Show(this, "保存失败，请检查标题和正文。"); return false; }
        // The baselines take the raw editor text, blank lines included, so comparisons against the
        // editors match right after a save.
        _originalBody = _details.Text; _originalName = _previewName.Text; _originalCategory = _previewCategory.Text; _originalNotes = _notes.Text; _originalQuestions = _questions.Text;
        return true;
    }

    /// <summary>
    /// Each chosen file goes through the import callback, and only non-null results are counted.
    /// The view then switches to the main list, and the status is set after Refresh because Refresh
    /// rewrites it.
    /// </summary>
    private void Import()
    {
        if (!FinishPreview()) return;
        if (_import is null) { _status.Text = "请从选稿窗口导入文档。"; return; }
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "支持的文稿|*.txt;*.md;*.markdown;*.docx", Multiselect = true, Title = "导入文稿，逐篇预览" };
        if (dialog.ShowDialog(this) != true) return;
        var imported = 0;
        foreach (var path in dialog.FileNames) if (_import(path) is not null) imported++;
        _showTrash = false;
        Refresh();
        _status.Text = $"已导入{imported}篇稿件。";
    }

    /// <summary>
    /// In trash mode with several items selected, WPF's SelectedItem returns the first selected
    /// one.
    /// </summary>
    private LibraryScript? Selected => _list.SelectedItem as LibraryScript;

    /// <summary>
    /// Does nothing when the requested mode is already active. UnselectAll runs under
    /// _loadingPreview so it does not re-trigger the prompt. Because the selection is empty before
    /// Refresh, the trash view opens with nothing selected, and the main view selects its first
    /// item.
    /// </summary>
    private void Navigate(bool trash)
    {
        if (_showTrash == trash || !FinishPreview()) return;
        _showTrash = trash;
        _loadingPreview = true;
        try { _list.UnselectAll(); _list.SelectionMode = trash ? SelectionMode.Extended : SelectionMode.Single; }
        finally { _loadingPreview = false; }
        Refresh();
    }

    /// <summary>
    /// Restore needs exactly one selection. The status line states whether purge will affect the
    /// selection or the whole trash.
    /// </summary>
    private void UpdateTrashActions()
    {
        if (!_showTrash) return;
        if (_restoreAction is not null) _restoreAction.IsEnabled = _list.SelectedItems.Count == 1;
        _status.Text = _list.SelectedItems.Count > 0 ? $"已选 {_list.SelectedItems.Count} 篇。永久清理只处理选中稿件，按 Esc 取消选择。" : "未选稿件时，永久清理会清空整个回收站。按 Ctrl 或 Shift 可多选。";
    }

    private void Refresh()
    {
        if (_refreshing || !FinishPreview()) return;
        // The initial id is used only when nothing is selected, and it is cleared after the first
        // Refresh.
        var selectedId = Selected?.Id ?? _initialScriptId;
        _initialScriptId = null;
        _refreshing = true;
        // 多选只作用于回收站；选稿与置顶的刷新使用单篇稿件详情。
        var trashSelection = _showTrash ? _list.SelectedItems.Cast<LibraryScript>().Select(s => s.Id).ToHashSet() : null;
        try
        {
        if (_copyAction is not null) _copyAction.Visibility = _showTrash ? Visibility.Collapsed : Visibility.Visible;
        if (_historyAction is not null) _historyAction.Visibility = _showTrash ? Visibility.Collapsed : Visibility.Visible;
        if (_deleteAction is not null) _deleteAction.Visibility = _showTrash ? Visibility.Collapsed : Visibility.Visible;
        if (_restoreAction is not null) _restoreAction.Visibility = _showTrash ? Visibility.Visible : Visibility.Collapsed;
        if (_purgeAction is not null) _purgeAction.Visibility = _showTrash ? Visibility.Visible : Visibility.Collapsed;
        // The category is captured by name before the box's items are replaced.
        var category = _categories.SelectedIndex <= 0 ? "" : _categories.SelectedItem?.ToString() ?? "";
        var items = _store.ListLibrary(_showTrash);
        var categories = new[] { "全部分类" }.Concat(items.Select(s => s.Category).Where(c => c.Length > 0).Distinct().OrderBy(c => c)).ToList();
        _categories.ItemsSource = categories;
        // Reselects the previous category by name. If it no longer exists, IndexOf returns -1 and
        // Math.Max turns that into 0, the all-categories view. For example, after trashing the
        // last script in "X", the filter falls back to all scripts, because the SelectedIndex == 0
        // test short-circuits the stale name.
        _categories.SelectedIndex = category.Length > 0 ? Math.Max(0, categories.IndexOf(category)) : 0;
        var query = _search.Text.Trim();
        // The search matches name or category without regard to case. An empty query matches every
        // item, because Contains("") is true.
        var visible = items.Where(s => (_categories.SelectedIndex == 0 || s.Category == category) && (s.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || s.Category.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        _allNav.Background = _showTrash ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(224, 233, 244));
        _trashNav.Background = _showTrash ? new SolidColorBrush(Color.FromRgb(224, 233, 244)) : Brushes.Transparent;
        // 原生多选已覆盖 Ctrl+Click / Shift+Click / Ctrl+A，不额外抢占快捷键。
        _loadingPreview = true;
        _list.SelectionMode = _showTrash ? SelectionMode.Extended : SelectionMode.Single;
        _list.ItemsSource = visible;
        if (trashSelection is not null)
            foreach (var record in visible.Where(s => trashSelection.Contains(s.Id))) _list.SelectedItems.Add(record);
        else
            _list.SelectedItem = visible.FirstOrDefault(s => s.Id == selectedId) ?? visible.FirstOrDefault();
        _loadingPreview = false;
        ShowPreview();
        _summary.Text = $"共{items.Count}篇 · 当前{visible.Count}篇";
        // Every refresh rewrites the status line. Callers that report results, such as Import,
        // Purge and the drag handler, therefore set their message after calling Refresh.
        _status.Text = visible.Count == 0 ? "这里还没有稿件，可新建或导入TXT、Markdown、DOCX文档。" : "右侧直接编辑并保存 · 点击置顶 · 拖动排序（同组内） · 回收站与历史可恢复30天";
        UpdateTrashActions();
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// A null item creates a new script through SaveScript, where an id above 0 means success.
    /// Otherwise the script is edited through EditScript. The header's "new" button calls this with
    /// null.
    /// </summary>
    private void Edit(LibraryScript? item)
    {
        if (!FinishPreview()) return;
        var materials = item is null ? new ScriptMaterials("", "") : _store.GetMaterials(item.Id);
        var editor = new ScriptEditorWindow(item?.Name ?? "", item?.Category ?? "", item is null ? "" : string.Join(Environment.NewLine, _store.GetLines(item.Id) ?? []), materials.Notes, materials.Questions) { Owner = this };
        if (editor.ShowDialog() != true) return;
        if (!(item is null ? _store.SaveScript(editor.ScriptName, editor.Lines, editor.Category, editor.Materials) > 0 : _store.EditScript(item.Id, editor.ScriptName, editor.Category, editor.Lines, editor.Materials)))
        { _status.Text = item is null && _store.ScriptQuotaReached() ? QuotaMessage : "保存失败，请查看运行日志。"; return; }
        _showTrash = false; Refresh();
    }

    /// <summary>
    /// Duplicates the selected non-trashed script with a suffixed name, the same lines, category
    /// and materials. If the lines cannot be read, it returns without a message.
    /// </summary>
    private void Copy()
    {
        if (!FinishPreview()) return;
        var item = Selected; if (item is null || item.DeletedAt is not null) return;
        var lines = _store.GetLines(item.Id); if (lines is null) return;
        if (_store.SaveScript(item.Name + "（副本）", lines, item.Category, _store.GetMaterials(item.Id)) <= 0)
        { _status.Text = _store.ScriptQuotaReached() ? QuotaMessage : "复制失败。"; return; }
        Refresh();
    }

    private void Delete()
    {
        if (!FinishPreview()) return;
        var item = Selected; if (item is null || item.DeletedAt is not null) return;
        // The script in use cannot be trashed. The user must switch away from it first.
        if (item.Id == _activeId) { _status.Text = "请先切换到其他稿件，再删除当前使用的稿件。"; return; }
        if (MessageBox.Show(this, "移入回收站？30天内可恢复。", "删除稿件", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        if (!_store.SetScriptDeleted(item.Id, true)) { _status.Text = "删除失败。"; return; }
        Refresh();
    }

    private void Restore()
    {
        // Only a trashed selection can be restored. With several trashed items selected, this acts
        // on the first, although UpdateTrashActions disables the button in that case.
        if (Selected is { DeletedAt: not null } item)
        {
            // A failed restore reports the quota message first when the quota is reached,
            // otherwise a generic failure that mentions the 30-day limit.
            if (!_store.SetScriptDeleted(item.Id, false)) { _status.Text = _store.ScriptQuotaReached() ? QuotaMessage : "恢复失败，可能已超出30天。"; return; }
            Refresh();
        }
    }

    /// <summary>永久清理回收站中的稿件。</summary>
    /// <remarks>
    /// 只有这里会删除正文/资料/问答/历史。日常“删除”仍然只是移入回收站，
    /// 因此这里需要确认后才执行。
    /// </remarks>
    private void Purge()
    {
        if (!_showTrash || !FinishPreview()) return;
        // The selection covers only the currently visible, filtered items.
        var selected = _list.SelectedItems.Cast<LibraryScript>().ToArray();
        var wholeTrash = selected.Length == 0;
        // 空选择表示清空整个回收站，包括未在当前筛选中显示的稿件。
        var ids = wholeTrash ? (IReadOnlyCollection<long>?)_store.GetTrashIds() : selected.Select(s => s.Id).ToArray();
        // A null id collection means the trash could not be read, which is different from an empty
        // trash.
        if (ids is null) { _status.Text = "无法读取回收站，请稍后重试。"; return; }
        if (ids.Count == 0) { _status.Text = "回收站已经为空。"; return; }
        var target = wholeTrash
            ? $"清空整个回收站的 {ids.Count} 篇稿件，包括未在当前筛选中显示的稿件？"
            : selected.Length == 1 ? $"永久清理「{selected[0].Name}」？" : $"永久清理选中的 {ids.Count} 篇稿件？";
        // The dialog defaults to No, so pressing Enter does not purge.
        if (MessageBox.Show(this, target + "\n\n正文、资料、问答和历史版本都会删除，无法从回收站恢复。",
            wholeTrash ? "清空回收站" : "永久清理稿件", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // 提示以实际删除的数量为准。
        var deleted = _store.PurgeTrash(ids);
        // A null result means the purge failed. Zero means none of the ids were still in the
        // trash.
        if (deleted is null) { _status.Text = "永久清理失败，请稍后重试。"; return; }
        Refresh();
        _status.Text = deleted == 0 ? "这些稿件已不在回收站。" : $"已永久清理 {deleted} 篇稿件。";
    }

    /// <summary>
    /// Opens a modal list of recent revisions, each showing local time, name and total character
    /// count summed over the lines. For example, lines ["ab","cde"] show 5. The list refreshes
    /// after the dialog closes, so a restored revision differs from the editors and ShowPreview
    /// reloads it.
    /// </summary>
    private void History()
    {
        if (!FinishPreview()) return;
        var item = Selected; if (item is null || item.DeletedAt is not null) return;
        var revisions = _store.ListScriptHistory(item.Id);
        var window = new Window { Title = "最近30天编辑历史", Owner = this, Width = 650, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner, FontFamily = FontCatalog.Ui, Background = Brushes.White, Foreground = Brushes.Black };
        LibraryDesign.Apply(window);
        var panel = new DockPanel { Margin = new Thickness(16) };
        window.Content = panel;
        var list = new ListBox { Background = Brushes.White, Foreground = Brushes.Black };
        foreach (var revision in revisions) list.Items.Add(new ListBoxItem { Content = $"{revision.CreatedAt.ToLocalTime():MM-dd HH:mm:ss} · {revision.Name} · {revision.Lines.Sum(x => x.Length)}字", Tag = revision });
        var restore = new Button { Content = "恢复选中版本", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
        DockPanel.SetDock(restore, Dock.Bottom);
        panel.Children.Add(restore);
        panel.Children.Add(list);
        restore.Click += (_, _) =>
        {
            if (list.SelectedItem is not ListBoxItem { Tag: ScriptRevision revision }) return;
            if (MessageBox.Show(window, "恢复此版本？当前内容也会存入编辑历史。", "恢复历史", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The revision dialog closes only on success. On failure it stays open so the user can
            // pick another version.
            if (_store.RestoreRevision(item.Id, revision)) { window.Close(); }
            else MessageBox.Show(window, "恢复失败。");
        };
        window.ShowDialog(); Refresh();
    }

    /// <summary>
    /// Creates a toolbar button. A primary button gets larger padding and a blue fill with white
    /// text. Others are white with the window's foreground. A click invokes the action with no
    /// arguments.
    /// </summary>
    private Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = text, Padding = primary ? new Thickness(15, 9, 15, 9) : new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand, BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(216, 223, 233)), Background = primary ? new SolidColorBrush(Color.FromRgb(55, 99, 140)) : Brushes.White, Foreground = primary ? Brushes.White : Foreground };
        button.Click += (_, _) => action();
        return button;
    }
}
