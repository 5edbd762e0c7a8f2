/*
 * Builds a modal editor for one script with a title, an optional category, body text, notes and
 * questions, and exposes the edited values through read-only properties for the caller to read
 * after the dialog closes. The constructor creates every control and lays it out in code. It also
 * wires the save button, which sets DialogResult to true only after the question editor validates
 * and the title and body are non-empty. The body, notes and question editors share one TabControl,
 * whose selected index is exposed as SelectedSection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroRex.Core.Storage;
namespace WelroRex.App;
/// <summary>新建 / 编辑单个稿件。标题必填，正文按行分段。</summary>
internal sealed class ScriptEditorWindow : Window
{
    /// <summary>
    /// The questions box is never placed in a tab directly; it is handed to _editorQa, which sits
    /// on the third tab, while Materials still reads its Text.
    /// </summary>
    private readonly TextBox _name, _category, _body, _editorNotes, _editorQuestions;
    private readonly QuestionBookEditor _editorQa;
    private readonly TabControl _editorTabs;
    /// <summary>当前编辑标签：0 稿件、1 补充资料、2 问答。</summary>
    public int SelectedSection { get => _editorTabs.SelectedIndex; set => _editorTabs.SelectedIndex = Math.Clamp(value, 0, 2); }
    /// <summary>当前的补充资料。</summary>
    public ScriptMaterials Materials => new(_editorNotes.Text, _editorQuestions.Text);
    private readonly TextBlock _notice;
    /// <summary>
    /// A blank or whitespace-only string collapses the notice so it takes no space above the
    /// editor; any other text makes it visible.
    /// </summary>
    public string ImportNotice { set { _notice.Text = value; _notice.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible; } }
    public string ScriptName => _name.Text.Trim();
    public string Category => _category.Text.Trim();
    /// <summary>
    /// Turns CRLF and lone CR into LF, splits on LF and drops blank or whitespace-only lines
    /// without trimming the rest; for example "a\r\n\r\n  \rb" gives ["a", "b"]. Save refuses to
    /// close while this array is empty.
    /// </summary>
    public string[] Lines => _body.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
    /// <summary>
    /// Opens the editor with empty notes and questions.
    /// </summary>
    public ScriptEditorWindow(string name, string category, string body)
        : this(name, category, body, "", "") { }
    public ScriptEditorWindow(string name, string category, string body, string notes, string questions)
    {
        LibraryDesign.Apply(this);
        Title = "编辑稿件"; FontSize = 14; Width = 900; Height = 740; MinWidth = 640; MinHeight = 500;
        FontFamily = FontCatalog.Ui; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(243, 246, 250));
        Foreground = new SolidColorBrush(Color.FromRgb(34, 45, 61));
        _name = new TextBox { Background = Brushes.White, Foreground = Brushes.Black }; _name.Text = name;
        _category = new TextBox { Background = Brushes.White, Foreground = Brushes.Black }; _category.Text = category;
        _body = new TextBox(); _body.AcceptsReturn = true; _body.AcceptsTab = true; _body.TextWrapping = TextWrapping.Wrap; _body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _body.Background = Brushes.White; _body.Foreground = Brushes.Black; _body.Text = body;
        _editorNotes = new TextBox(); _editorNotes.AcceptsReturn = true; _editorNotes.TextWrapping = TextWrapping.Wrap; _editorNotes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _editorNotes.FontSize = 17; _editorNotes.Text = notes;
        _editorQuestions = new TextBox(); _editorQuestions.AcceptsReturn = true; _editorQuestions.TextWrapping = TextWrapping.Wrap; _editorQuestions.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; _editorQuestions.FontSize = 17; _editorQuestions.Text = questions;
        _editorQa = new(_editorQuestions);
        // Each of the five boxes keeps its own undo history of up to 100 steps.
        foreach (TextBox textBox in new[] { _name, _category, _body, _editorNotes, _editorQuestions }) { textBox.IsUndoEnabled = true; textBox.UndoLimit = 100; }
        // Gives the title and category boxes a compact single-line look; this background replaces
        // the white one set when they were created.
        foreach (TextBox textBox in new[] { _name, _category })
        {
            textBox.Padding = new(8, 3, 8, 3); textBox.Height = 36; textBox.VerticalContentAlignment = VerticalAlignment.Center; textBox.BorderThickness = new(0);
            textBox.Background = new SolidColorBrush(Color.FromRgb(242, 245, 249));
        }
        _body.Padding = new(4, 12, 4, 12); _body.FontSize = 17; _body.BorderThickness = new(0);
        _notice = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Foreground = Brushes.SlateGray, Margin = new(0, 8, 0, 8) };
        // A DockPanel gives its remaining space to its last child, so the notice (top) and footer
        // (bottom) must be added before the bordered editor that is appended last.
        DockPanel root = new() { Margin = new(18), Background = Background };
        Content = root;
        DockPanel.SetDock(_notice, Dock.Top); root.Children.Add(_notice);
        DockPanel footer = new() { Margin = new(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons);
        // IsCancel lets Esc close the window with DialogResult false without running the save
        // checks.
        Button cancel = new() { Content = "取消", IsCancel = true, Padding = new(20, 10, 20, 10), Margin = new(0, 0, 10, 0), Background = Brushes.White };
        buttons.Children.Add(cancel);
        Button save = new() { Content = "保存稿件", Padding = new(24, 10, 24, 10), Background = new SolidColorBrush(Color.FromRgb(55, 99, 140)), Foreground = Brushes.White };
        buttons.Children.Add(save);
        TextBlock count = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.SlateGray };
        footer.Children.Add(count);
        // Counts every character of the body, including line breaks and blank lines, with group
        // separators; under a culture that uses commas, 12345 characters show as "12,345 字". The
        // immediate call makes the count correct before the first edit.
        void updateCount() => count.Text = $"{_body.Text.Length:N0} 字";
        _body.TextChanged += (_, _) => updateCount(); updateCount();
        DockPanel editor = new();
        Grid row = new() { Margin = new(0, 0, 0, 8) };
        // The title column takes two thirds of the row width and the category column one third.
        row.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        DockPanel titlePanel = new() { Margin = new(0, 0, 12, 0) };
        TextBlock titleLabel = new() { Text = "标题", FontSize = 12, Foreground = Brushes.SlateGray, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
        DockPanel.SetDock(titleLabel, Dock.Left); titlePanel.Children.Add(titleLabel); titlePanel.Children.Add(_name); row.Children.Add(titlePanel);
        DockPanel categoryPanel = new();
        Grid.SetColumn(categoryPanel, 1);
        TextBlock categoryLabel = new() { Text = "分类", ToolTip = "可选填写", FontSize = 12, Foreground = Brushes.SlateGray, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
        DockPanel.SetDock(categoryLabel, Dock.Left); categoryPanel.Children.Add(categoryLabel); categoryPanel.Children.Add(_category); row.Children.Add(categoryPanel);
        DockPanel.SetDock(row, Dock.Top); editor.Children.Add(row);
        _editorTabs = new() { Background = Brushes.White, BorderThickness = new(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, ItemContainerStyle = LibraryDesign.TabStyle() };
        _editorTabs.Items.Add(new TabItem { Header = "稿件", Content = _body });
        _editorTabs.Items.Add(new TabItem { Header = "补充资料", Content = _editorNotes });
        _editorTabs.Items.Add(new TabItem { Header = "问答", Content = _editorQa });
        editor.Children.Add(_editorTabs);
        root.Children.Add(new Border { Background = Brushes.White, CornerRadius = new(12), Padding = new(16), Child = editor });
        // The checks run in order: the question editor first, then the title and at least one
        // non-blank body line. The first failure shows a message and leaves the window open.
        // Setting DialogResult closes a window opened with ShowDialog.
        save.Click += (_, _) =>
        {
            if (!_editorQa.Validate(out string error)) { MessageBox.Show(this, error, "问答未填写完整"); return; }
            if (ScriptName.Length == 0 || Lines.Length == 0) { MessageBox.Show(this, "请填写稿件标题和正文。"); return; }
            DialogResult = true; };
    }
}
