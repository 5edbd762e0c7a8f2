/*
 * Draws a string one grapheme at a time with a fixed gap between graphemes, aligned left, right or
 * centred within the element's width. On the current line it bolds every grapheme and uses the
 * highlight brush for graphemes that start before ReadPrefix UTF-16 units. With zero or negative
 * spacing it draws nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace WelroRex.App.Rendering;

internal sealed class SpacedTextBlock : FrameworkElement
{
    public FontFamily FontFamily { get; set; } = FontCatalog.Ui;
    public double FontSize { get; set; } = 40;
    public FontStyle FontStyle { get; set; } = FontStyles.Normal;
    public FontWeight FontWeight { get; set; } = FontWeights.Medium;
    public FontStretch FontStretch { get; set; } = FontStretches.Normal;
    public Brush Foreground { get; set; } = Brushes.White;
    public string DisplayText { get; set; } = "";
    public TextAlignment TextAlignment { get; set; }
    public double CharacterSpacing { get; set; }
    public Brush HighlightBrush { get; set; } = Brushes.White;
    public int ReadPrefix { get; set; }
    public bool CurrentLine { get; set; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (CharacterSpacing <= 0) return;
        var glyphs = new System.Collections.Generic.List<(FormattedText Text, int Offset)>();
        var offset = 0;
        // Text elements keep surrogate pairs and combining sequences whole; offset counts UTF-16
        // units, matching how ReadPrefix is compared.
        var glyphEnumerator = StringInfo.GetTextElementEnumerator(DisplayText);
        while (glyphEnumerator.MoveNext())
        {
            var glyph = glyphEnumerator.GetTextElement();
            var formatted = new FormattedText(glyph, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, CurrentLine ? FontWeights.Bold : FontWeight, FontStretch),
                FontSize, CurrentLine && offset < ReadPrefix ? HighlightBrush : Foreground,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            glyphs.Add((formatted, offset));
            offset += glyph.Length;
        }
        // For example, three graphemes 20 wide with spacing 4 give 60 + 2 × 4 = 68.
        var total = glyphs.Sum(p => p.Text.WidthIncludingTrailingWhitespace) + Math.Max(0, glyphs.Count - 1) * CharacterSpacing;
        // Centring 68 in a width of 100 starts at 16; text wider than the element gets a negative
        // x and overflows on the left.
        double x = TextAlignment == TextAlignment.Right ? ActualWidth - total
            : TextAlignment == TextAlignment.Center ? (ActualWidth - total) / 2 : 0;
        foreach (var (text, _) in glyphs)
        {
            drawingContext.DrawText(text, new Point(x, 0));
            x += text.WidthIncludingTrailingWhitespace + CharacterSpacing;
        }
    }
}
