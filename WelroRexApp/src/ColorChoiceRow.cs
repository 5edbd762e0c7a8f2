/*
 * Builds a wrapping row of clickable colour swatches, each a rounded Border whose Tag holds its
 * colour string. A click first re-marks the row and then reports the colour to onPick. The local
 * Mark function, shared by the click handlers and the initial call, gives exactly the matching
 * swatch the thick border.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace WelroRex.App;

/// <summary>一排颜色色块：点哪块就选哪块并回调；当前颜色描粗边。caption 不为空时显示在色块前。</summary>
internal sealed class ColorChoiceRow : WrapPanel
{
    public ColorChoiceRow(string current, string[] colors, Action<string> onPick, string? caption = null)
    {
        Margin = new Thickness(0, 0, 0, 4);
        if (caption != null) Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        var swatches = new List<Border>();
        foreach (var color in colors)
        {
            var swatch = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 8, 4),
                Background = (Brush)new BrushConverter().ConvertFromString(color)!, Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = color, Tag = color,
            };
            swatch.MouseLeftButtonUp += (_, _) => { Mark(color); onPick(color); };
            swatches.Add(swatch);
            Children.Add(swatch);
        }
        Mark(current);

        void Mark(string selected)
        {
            foreach (var swatch in swatches)
            {
                // The comparison ignores case, so "#ffd54a" marks the "#FFD54A" swatch; if current
                // matches no entry, every swatch keeps the thin border.
                var on = string.Equals((string)swatch.Tag, selected, StringComparison.OrdinalIgnoreCase);
                swatch.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(55, 99, 140)) : new SolidColorBrush(Color.FromRgb(216, 223, 233));
                swatch.BorderThickness = new Thickness(on ? 3 : 1);
            }
        }
    }
}
