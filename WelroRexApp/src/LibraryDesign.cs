/*
 * Gives library-style windows one look: Apply adjusts an existing window's font and pixel
 * snapping, and TabStyle builds a new TabItem style on each call, so callers never share an
 * instance.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace WelroRex.App;

/// <summary>稿件库一类窗口的统一外观：随包字体、清晰文字渲染、页签样式。</summary>
internal static class LibraryDesign
{
    public static void Apply(Window window)
    {
        // Uses FontCatalog.Ui only when the application resources hold "font.ui", and does nothing
        // when there is no current Application.
        if (Application.Current?.Resources.Contains("font.ui") == true) window.FontFamily = FontCatalog.Ui;
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        // Display mode snaps glyph shapes to device pixels, which keeps small UI text sharp.
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
    }

    public static Style TabStyle()
    {
        var style = new Style(typeof(TabItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 7, 16, 7)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(113, 128, 150))));
        // While a tab is selected, the trigger replaces the base foreground with a second brush
        // and makes the text semi-bold.
        var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(55, 99, 140))));
        selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(selected);
        return style;
    }
}
