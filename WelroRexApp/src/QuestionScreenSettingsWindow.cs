/*
 * Builds the question-screen display settings UI: a window holding a scrolling page of sliders and
 * color rows bound to a QuestionDisplaySettings object, plus a button that only closes. Each
 * control writes its new value into the settings object and then calls the apply callback, so
 * changes show while the user adjusts them and closing undoes nothing. BuildPage is static and can
 * be called without constructing the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelroRex.App;

sealed class QuestionScreenSettingsWindow : Window
{
    public QuestionScreenSettingsWindow(QuestionDisplaySettings settings, Action apply)
    {
        LibraryDesign.Apply(this);
        Title = "问答屏显示设置"; Width = 440; Height = 610; MinWidth = 400; MinHeight = 480;
        Topmost = true; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = new SolidColorBrush(Color.FromRgb(244,246,250)); Foreground = new SolidColorBrush(Color.FromRgb(38,53,72)); FontSize = 13;
        var root = new DockPanel { Margin = new Thickness(22), Background = Background }; Content = root;
        // The button is docked to the bottom and added before the ScrollViewer, so the
        // ScrollViewer, as the last child, fills the remaining space and the button stays visible
        // while the page scrolls.
        var done = new Button { Content = "完成", Padding = new Thickness(24,9,24,9), HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,14,0,0) }; done.Click += (_, _) => Close(); DockPanel.SetDock(done, Dock.Bottom); root.Children.Add(done);
        root.Children.Add(new ScrollViewer { Content = BuildPage(settings, apply), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    internal static FrameworkElement BuildPage(QuestionDisplaySettings settings, Action apply)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "画面与文字", FontSize = 15, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "显示设置即时生效，自动保存。", FontSize = 11, Foreground = Brushes.SlateGray, Margin = new Thickness(0,5,0,12) });
        // The slider shows transparency, the inverse of BackdropOpacity: 0.75 appears as 25, and
        // dragging to 40 stores 0.6.
        Slider("背景透明度", 0, 100, Math.Round((1 - settings.BackdropOpacity) * 100), v => settings.BackdropOpacity = 1 - v / 100, v => $"{v:0}%");
        panel.Children.Add(new TextBlock { Text = "只调整背景，文字保持清晰。", FontSize = 11, Foreground = Brushes.SlateGray });
        Slider("文字大小", 14, 40, settings.FontSize, v => settings.FontSize = v, v => $"{v:0}");
        // The slider range of 20 to 80 keeps both areas at least 20 percent; a ratio of 0.35 shows
        // as 35 with 65 for the other area.
        Slider("参考区与常用区比例", 20, 80, Math.Round(settings.RealtimeRatio * 100), v => settings.RealtimeRatio = v / 100, v => $"{v:0}% · 常用区 {100 - v:0}%");
        panel.Children.Add(new TextBlock { Text = "也可直接拖动问答屏中间的虚线。", FontSize = 11, Foreground = Brushes.SlateGray });
        Slider("分隔线深浅", 0, 100, settings.DividerOpacity * 100, v => settings.DividerOpacity = v / 100, v => $"{v:0}%");
        Colors("分隔线颜色", settings.DividerColor, v => settings.DividerColor = v);
        Colors("问题文字颜色", settings.QuestionColor, v => settings.QuestionColor = v);
        Colors("回答文字颜色", settings.AnswerColor, v => settings.AnswerColor = v);
        return panel;

        // Each call appends a header row, with the formatted value docked to the right, and a
        // slider that snaps to whole steps to the shared panel.
        void Slider(string title, double min, double max, double value, Action<double> setValue, Func<double, string> format)
        {
            var header = new DockPanel { Margin = new Thickness(0, 16, 0, 7) };
            var number = new TextBlock { Text = format(value), Foreground = new SolidColorBrush(Color.FromRgb(55,99,140)), FontWeight = FontWeights.Medium, FontSize = 13 };
            DockPanel.SetDock(number, Dock.Right); header.Children.Add(number); header.Children.Add(new TextBlock { Text = title, FontSize = 13 });
            panel.Children.Add(header);
            // Value is set in the initializer before the handler is attached, so building the page
            // does not call apply.
            var slider = new Slider { Minimum = min, Maximum = max, Value = value, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 3, 0, 4), Focusable = true };
            // The label is updated, the setting written, then apply is run, so apply sees the new
            // value; this happens on every step during a drag.
            slider.ValueChanged += (_, e) => { number.Text = format(e.NewValue); setValue(e.NewValue); apply(); };
            panel.Children.Add(slider);
        }
        void Colors(string title, string current, Action<string> set)
        {
            panel.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0,18,0,7) });
            // Every color row offers the same six-entry palette; a choice is written through set
            // before apply runs.
            panel.Children.Add(new ColorChoiceRow(current, ["#F1F5FA", "#B7CADF", "#FFE4A3", "#B9E8D0", "#A8D8FF", "#D9C5F5"], value => { set(value); apply(); }, null));
        }
    }
}
