/*
 * Lays out a script as a scrolling teleprompter on a WPF Canvas, using a fixed set of reusable
 * text blocks and a horizontal reference line. BuildRows splits each logical line into display
 * rows (logical line, start character, text) that fit the host width. Render anchors the target
 * row just above the guide and fills the 21 slots with neighbouring rows, fading them by distance.
 * Setters change typography, guide or offset, then re-render, and they rebuild rows when widths
 * can change. SyncMirror copies another pool's state into this one. A debounced width change makes
 * the rows rebuild and the view snap back to its anchored position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WelroRex.App.Rendering;

/// <summary>实时投屏用的 21 块复用文本槽。</summary>
public sealed class LinePool
{
    /// <summary>
    /// Render keeps between 1 and 18 slots above the target row, so at least two slots always
    /// remain below it.
    /// </summary>
    public const int PoolSize = 21;

    /// <summary>每格深度表：1.0, 0.65, 0.4, 0.2, 0.0，按距离插值。</summary>
    private static readonly double[] FadeLevels = { 1.0, 0.65, 0.4, 0.2, 0.0 };

    /// <summary>纯白 × 0.62 = 158/255。</summary>
    private static readonly Brush NearBrush = new SolidColorBrush(Color.FromArgb(0x9E, 0xFF, 0xFF, 0xFF));
    /// <summary>初始字色：纯白 × 0.42。</summary>
    private static readonly Brush DimBrush = new SolidColorBrush(Color.FromArgb(0x6B, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// One shared font family is used for both drawing and measuring, so measured widths match what
    /// is drawn.
    /// </summary>
    private static readonly FontFamily UiFont = FontCatalog.CreateComposite();

    private readonly Canvas _host;
    /// <summary>
    /// Slots are positioned by index relative to the target row, not by logical line, so scrolling
    /// only re-assigns text and tops.
    /// </summary>
    private readonly TextBlock[] _blocks = new TextBlock[PoolSize];
    private readonly Line _refLine;
    /// <summary>
    /// A private copy of the script; SyncMirror compares this array by reference to decide whether
    /// its own rows must be rebuilt.
    /// </summary>
    private string[] _lines = Array.Empty<string>();
    private double _fontSize = 40;
    /// <summary>
    /// Letter-spaced overlays for each slot are created lazily on first use and then kept; when
    /// spacing returns to 0 they are collapsed, not removed.
    /// </summary>
    private readonly SpacedTextBlock?[] _spaced = new SpacedTextBlock?[PoolSize];
    private double _letterSpacing;

    /// <summary>行距倍数（1.4–2.8）。</summary>
    private double _lineSpacing = 1.75;
    /// <summary>行步进 = 字号 × 行距。</summary>
    private double _step = 70;
    /// <summary>参考线 Y = 高度 × 比例。</summary>
    private double _guideRatio = 0.30;
    private byte _guideAlpha = 166;
    private bool _guideDashed;
    /// <summary>字形底部深度，由 MeasureFoot 测得；测量失败时为字号 × 1.05。</summary>
    private double _footOffset = 42;
    /// <summary>当前逻辑行。</summary>
    public int Current { get; private set; }
    /// <summary>
    /// Logical line and display row drawn last; if the next target differs from either, Render
    /// resets the scroll offset.
    /// </summary>
    private int _renderedLine = -1;
    /// <summary>当前念行内 k（0-based）；滚动只在 k 或念行变化时发生。</summary>
    private int _lastK = -1;
    /// <summary>显示段：逻辑行按可视宽度切成若干段。</summary>
    private readonly List<DisplayRow> _rows = new();
    /// <summary>
    /// Reset to -1 by BuildRows, so the first Render after a reflow always snaps.
    /// </summary>
    private int _renderedRow = -1;

    /// <summary>
    /// Preview means the user is scrolling the document freely, and fading then centres on
    /// whichever row sits at the guide.
    /// </summary>
    private bool _previewDocument;
    private bool _automaticVisual;
    /// <summary>
    /// Progress from 0 to 1 toward the next row in automatic mode; it shifts the fade centre by a
    /// fraction of a row.
    /// </summary>
    private double _autoFraction;
    /// <summary>
    /// Y of the target row's slot; other slots sit whole steps above and below it.
    /// </summary>
    private double _docOffset;
    private bool _hasRendered;
    /// <summary>
    /// The last state tuple applied by SyncMirror; clearing it forces the next sync to apply again.
    /// </summary>
    private object? _mirrorFrame;

    private Brush _readBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4A));
    private Brush _textBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));

    /// <summary>
    /// Start is a UTF-16 index into the logical line, and callers pass it back as k; rows stay
    /// sorted by (Line, Start), which DisplayIndex relies on.
    /// </summary>
    private record DisplayRow(int Line, int Start, string Text);

    /// <summary>
    /// Builds the guide first and then the 21 blocks, so the blocks are added to the canvas after
    /// the guide line.
    /// </summary>
    public LinePool(Canvas host)
    {
        _host = host;

        _refLine = new Line
        {
            StrokeThickness = 2,
            Stroke = new SolidColorBrush(Color.FromArgb(_guideAlpha, 0xFF, 0xD5, 0x4A)),
            StrokeStartLineCap = PenLineCap.Flat,
            StrokeEndLineCap = PenLineCap.Flat,
            X1 = 0,
            // 参考线横贯舞台：X2 跟随宿主宽度。
            Y1 = 0,
            Y2 = 0,
            IsHitTestVisible = false,
        };
        // X1 stays 0 and X2 follows the host width, so the guide always spans the full stage.
        _refLine.SetBinding(Line.X2Property, new Binding("ActualWidth") { Source = _host });
        _host.Children.Add(_refLine);

        // Every block is created once with empty text; Render only re-assigns text, position,
        // opacity and brush.
        for (var i = 0; i < PoolSize; i++)
        {
            var tb = new TextBlock
            {
                FontFamily = UiFont,
                FontSize = _fontSize,
                FontWeight = FontWeights.Medium,
                Foreground = DimBrush,
                TextTrimming = TextTrimming.None,
                Text = "",
            };
            // 宽度跟随宿主，TextAlignment 铺满。
            tb.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = _host });
            _blocks[i] = tb;
            _host.Children.Add(tb);
        }

        // Measures the foot with the starting 40 size so that the first snap can place rows
        // against the guide.
        MeasureFoot();
        // 展示窗口改宽度时整稿复排。高度变化（全屏开关）不触发：文稿只随宽度、字体变，全屏往返不必复排。
        var reflow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The tick handler drops the mirror frame so the next sync re-applies the layout at the
        // new width, then rebuilds the rows and snaps.
        reflow.Tick += (_, _) =>
        {
            reflow.Stop();
            _mirrorFrame = null;
            BuildRows();
            Render(forceSnap: true);
        };
        // Each width change restarts the 150 ms timer, so a drag-resize reflows only once after
        // the last change.
        _host.SizeChanged += (_, e) =>
        {
            if (!e.WidthChanged)
                return;
            reflow.Stop();
            reflow.Start();
        };
    }

    public void SetScript(IList<string> lines)
    {
        _lastK = 0;
        // ToArray makes a new array on each call, so mirrors see a different reference and rebuild
        // their rows.
        _lines = lines.ToArray();
        BuildRows();
        Current = 0;
        _renderedLine = -1;
        _hasRendered = false;
        GoTo(0);
    }

    /// <summary>文档行数；阅读会话校验用。</summary>
    public int LineCount => _lines.Length;

    /// <summary>文档的单行纯文本（主窗口预览）。</summary>
    public string PreviewLine(int line) => _lines[Math.Clamp(line, 0, _lines.Length - 1)];

    /// <summary>第 line 逻辑行内第 k 段。</summary>
    public string ReadingExcerpt(int line, int k) =>
        _rows.Count == 0 ? "" : _rows[DisplayIndex(line, k)].Text;

    /// <summary>第 k 段结尾之后的下一可视位置。</summary>
    public (int Line, int K)? NextDisplayPosition(int line, int k)
    {
        // Returns null at the last row and also when there are no rows, because DisplayIndex
        // returns 0 and 0 + 1 is not below 0.
        var index = DisplayIndex(line, k);
        return index + 1 < _rows.Count ? (_rows[index + 1].Line, _rows[index + 1].Start) : null;
    }

    internal IReadOnlyList<(int Line, int Start, string Text)> DisplayRowsForTest =>
        _rows.Select(row => (row.Line, row.Start, row.Text)).ToArray();

    /// <summary>
    /// Steps by delta display rows across logical line boundaries and clamps at both ends, so
    /// passing -1 on the first row returns that same row.
    /// </summary>
    public (int Line, int K) MoveDisplayPosition(int line, int k, int delta)
    {
        if (_rows.Count == 0)
            return default;
        var index = Math.Clamp(DisplayIndex(line, k) + delta, 0, _rows.Count - 1);
        return (_rows[index].Line, _rows[index].Start);
    }

    /// <summary>按模式取当前段前后的检索范围：起始行、起点、结束行、终点。</summary>
    public (int, int, int, int) SearchWindow(string mode)
    {
        // Returns an inclusive start (line, char) and an exclusive end (line, char); "near" and
        // "three" take 1 or 3 rows around the current row, and any other mode uses visible rows.
        if (_rows.Count == 0)
            return (0, 0, 0, 0);
        var index = DisplayIndex(Current, _lastK);
        var first = index;
        var last = index;
        if (mode == "three" || mode == "near")
        {
            var reach = mode == "near" ? 1 : 3;
            first = Math.Max(0, index - reach);
            last = Math.Min(_rows.Count - 1, index + reach);
        }
        else
        {
            var height = _host.ActualHeight;
            // "half" uses a half-height band centred on the target row's top, clamped inside the
            // host; any other mode uses the whole host height.
            var top = mode == "half" ? Math.Clamp(_docOffset - height / 4, 0, height / 2) : 0;
            var bottom = mode == "half" ? top + height / 2 : height;
            // The first row whose bottom (top plus font size) reaches the band top; for example
            // height 600, offset 100, step 70, size 40 in full mode gives ceil(-140/70) = -2,
            // which is two rows above.
            first = Math.Clamp(index + (int)Math.Ceiling((top - _docOffset - _fontSize) / _step), 0, _rows.Count - 1);
            // Last row whose top is inside the band; with the same numbers floor(500/70) = 7 rows
            // below the target.
            last = Math.Clamp(index + (int)Math.Floor((bottom - _docOffset) / _step), first, _rows.Count - 1);
            // Same slot split as Render, so the window never includes rows that have no slot on
            // screen.
            var mid = Math.Clamp((int)Math.Floor(_docOffset / _step) + 1, 1, 18);
            first = Math.Max(first, Math.Max(0, index - mid));
            last = Math.Min(last, Math.Min(_rows.Count - 1, index - mid + PoolSize - 1));
            // An empty band collapses to the start of the current row.
            if (first > last)
            {
                var row = _rows[index];
                return (row.Line, row.Start, row.Line, row.Start);
            }
        }

        // The end is the character just past the last row's text.
        return (_rows[first].Line, _rows[first].Start, _rows[last].Line, _rows[last].Start + _rows[last].Text.Length);
    }

    public double LineStep => _step;
    public double FontSize => _fontSize;
    /// <summary>
    /// The gap between the glyph bottoms and the guide: size 40 gives 12, while 24 is raised to 10
    /// and 96 is capped at 20.
    /// </summary>
    public double GuideGap => Math.Clamp(_fontSize * 0.3, 10, 20);
    public double RefRatio => _guideRatio;
    internal Line RefLineForTest => _refLine;
    internal TextBlock BlockForTest(int i) => _blocks[i];
    internal double FootOffsetForTest => _footOffset;
    internal double StepForTest => _step;
    internal double GuideYForTest => GuideY();
    internal double DocOffsetForTest => _docOffset;
    internal byte GuideAlphaForTest => _guideAlpha;
    internal bool GuideDashedForTest => _guideDashed;

    /// <summary>切换自动视觉；切换时清除预览状态与进度。</summary>
    public void SetAutomaticVisual(bool enabled)
    {
        // Switching to the mode already active does nothing, so preview state and progress survive
        // a repeated call.
        if (_automaticVisual == enabled)
            return;
        _automaticVisual = enabled;
        _previewDocument = false;
        _autoFraction = 0;
        Render();
    }

    public void SetRefLineVisible(bool visible) =>
        _refLine.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>参考线 Y 比例，这里只夹范围。</summary>
    public void SetRefLine(double ratio)
    {
        _guideRatio = Math.Clamp(ratio, 0.05, 0.85);
        ApplyGuide();
    }

    /// <summary>参考线透明度与点画。</summary>
    public void SetRefLineStyle(double opacity, bool dashed)
    {
        // Opacity is clamped so the guide never drops below 20 %; 0.65 gives round(165.75) = 166,
        // the starting alpha.
        _guideAlpha = (byte)Math.Round(Math.Clamp(opacity, 0.2, 1) * 255);
        _guideDashed = dashed;
        _refLine.Stroke = new SolidColorBrush(Color.FromArgb(_guideAlpha, 0xFF, 0xD5, 0x4A));
        // WPF scales dash values by stroke thickness, so at thickness 2 this is an 8-unit dash and
        // a 6-unit gap.
        _refLine.StrokeDashArray = dashed ? new DoubleCollection { 4, 3 } : null;
        ApplyGuide();
    }

    /// <summary>
    /// Moves only the guide; text slots keep their tops until the next Render.
    /// </summary>
    private void ApplyGuide() => Canvas.SetTop(_refLine, GuideY() - 1);

    /// <summary>平移展示文档（偏移夹在 ±2000 之内）。</summary>
    public void NudgeDocument(double delta, bool preview = false, double autoProgress = 0)
    {
        // Each nudge replaces the preview flag and progress, so callers must pass them on every
        // call.
        _previewDocument = preview;
        _autoFraction = Math.Clamp(autoProgress, 0, 1);
        _docOffset = Math.Clamp(_docOffset + delta, -2000, 2000);
        Render();
    }

    /// <summary>
    /// 展示颜色：文字色、朗读色（无效时用默认）。
    /// 字间距：0–12；行距：1.4–2.8 倍（越界钳制，非有限值回默认）。
    /// </summary>
    public void SetTypography(string textColor, string readColor, double letterSpacing, double lineSpacing)
    {
        // Non-finite input falls back to defaults here, before the values are compared with the
        // current ones.
        letterSpacing = double.IsFinite(letterSpacing) ? Math.Clamp(letterSpacing, 0, 12) : 0;
        lineSpacing = double.IsFinite(lineSpacing) ? Math.Clamp(lineSpacing, 1.4, 2.8) : 1.75;
        // Only spacing affects row widths or step, so a change of colour alone skips the rebuild
        // and keeps the current scroll offset.
        var spacingChanged = _letterSpacing != letterSpacing || _lineSpacing != lineSpacing;
        _letterSpacing = letterSpacing;
        _lineSpacing = lineSpacing;
        _step = _fontSize * _lineSpacing;
        // An invalid colour falls back to white text and amber reading colour, the same values as
        // the initial brushes.
        _textBrush = (Brush)new BrushConverter().ConvertFromString(
            QuestionDisplaySettings.IsColor(textColor) ? textColor! : "#FFFFFF")!;
        _readBrush = (Brush)new BrushConverter().ConvertFromString(
            QuestionDisplaySettings.IsColor(readColor) ? readColor! : "#FFD54A")!;
        if (spacingChanged)
            BuildRows();
        Render(forceSnap: spacingChanged);
    }

    /// <summary>内容对齐。</summary>
    public void SetAlign(TextAlignment align)
    {
        foreach (var tb in _blocks)
            tb.TextAlignment = align;
        Render();
    }

    /// <summary>字号 24–96 立即重排。页脚深度是字号的函数，届时重测。</summary>
    public void SetFontSize(double size)
    {
        // The step and foot are recomputed even if the size is unchanged, since SetFontSize is
        // also the path to re-measure after DPI or layout.
        size = Math.Clamp(size, 24, 96);
        var changed = Math.Abs(size - _fontSize) > 0.01;
        _fontSize = size;
        _step = _fontSize * _lineSpacing;
        MeasureFoot();
        foreach (var tb in _blocks)
            tb.FontSize = _fontSize;
        if (changed)
            BuildRows();
        // With _renderedLine set to -1, the Render(Current) below sees a different line and snaps
        // the offset to the new foot and step.
        if (changed)
            _renderedLine = -1;
        Render(Current);
    }

    private double GuideY()
    {
        var h = _host.ActualHeight;
        // 极矮窗口退回固定行位：参考线上 5 步。
        return h < _step * 3 ? 5 * _step : h * _guideRatio;
    }

    public void GoTo(int line, int k = -1) => Render(line, k);

    /// <summary>
    /// Scroll distance from the snapped position in steps, with positive values meaning moved down;
    /// RestoreReadingPosition and SyncMirror turn it back into an offset.
    /// </summary>
    public double DocumentSteps => (_docOffset - (GuideY() - _footOffset - GuideGap)) / _step;

    /// <summary>
    /// Mirrors another pool; it has its own blocks and host size but copies the source's script,
    /// typography, guide style and scroll in steps.
    /// </summary>
    internal void SyncMirror(LinePool source)
    {
        var steps = source.DocumentSteps;
        // The frame includes this host's size, so a resize alone also makes the state apply again;
        // brushes and dash arrays compare by reference.
        var frame = (source._lines, source.Current, source._lastK, steps, source._autoFraction,
            source._automaticVisual, source._previewDocument,
            source._fontSize, source._letterSpacing, source._lineSpacing,
            source._blocks[0].TextAlignment, source._textBrush, source._readBrush,
            source._guideRatio, source._refLine.Stroke, source._refLine.StrokeDashArray,
            source._refLine.Visibility, _host.ActualWidth, _host.ActualHeight);
        if (frame.Equals(_mirrorFrame))
            return;
        _mirrorFrame = frame;
        // Rows depend on script, font size, letter spacing and own width; line spacing only
        // changes the step.
        var rebuild = !ReferenceEquals(_lines, source._lines) || _fontSize != source._fontSize
            || _letterSpacing != source._letterSpacing;
        _lines = source._lines;
        _fontSize = source._fontSize;
        _letterSpacing = source._letterSpacing;
        _lineSpacing = source._lineSpacing;
        _step = source._step;
        // The source's foot is reused so both stages anchor rows the same way without measuring
        // again.
        _footOffset = source._footOffset;
        _guideRatio = source._guideRatio;
        _textBrush = source._textBrush;
        _readBrush = source._readBrush;
        _refLine.Stroke = source._refLine.Stroke;
        _refLine.StrokeDashArray = source._refLine.StrokeDashArray;
        _refLine.Visibility = source._refLine.Visibility;
        foreach (var tb in _blocks)
            tb.TextAlignment = source._blocks[0].TextAlignment;
        _automaticVisual = source._automaticVisual;
        _autoFraction = source._autoFraction;
        _previewDocument = source._previewDocument;
        if (rebuild)
            BuildRows();
        // mirrorSteps rebuilds the offset from this host's guide, so the same relative scroll
        // holds even when the heights differ.
        Render(source.Current, source._lastK, mirrorSteps: steps);
    }

    /// <summary>
    /// 恢复念行后随即恢复该任务保存的滚动偏移。
    /// 历史任务没有有效修正记录时传 0：沿用恢复点活跃行的规范滚动。
    /// </summary>
    public void RestoreReadingPosition(int line, int k, double documentSteps, double scrollFraction)
    {
        // Preview is cleared before the snap so the fade centres on the restored row.
        _previewDocument = false;
        Render(line, k, forceSnap: true);
        // Steps are clamped to ±100 and then scaled by the current step, so a saved scroll
        // survives font-size changes; the fraction restores automatic progress.
        NudgeDocument(Math.Clamp(documentSteps, -100, 100) * _step, false, scrollFraction);
    }

    public void ReturnToTop()
    {
        // With no script there is nothing to reset, and Render would return early anyway.
        if (_lines.Length == 0)
            return;
        _lastK = 0;
        _renderedLine = -1;
        _hasRendered = false;
        Render(0, 0, forceSnap: true);
    }

    /// <summary>
    /// line and k default to the last rendered ones; forceSnap resets the scroll, and mirrorSteps
    /// overrides the offset afterwards.
    /// </summary>
    private void Render(int? line = null, int? k = null, bool forceSnap = false,
        double? mirrorSteps = null)
    {
        if (_lines.Length == 0)
            return;
        var targetK = k ?? _lastK;
        // When line is null and nothing has been rendered yet, -1 is clamped to 0.
        Current = Math.Clamp(line ?? _renderedLine, 0, _lines.Length - 1);
        var targetRow = DisplayIndex(Current, targetK);
        // 换显示段或念行时重置滚动位置。
        if (forceSnap || !_hasRendered || targetRow != _renderedRow || Current != _renderedLine)
            _docOffset = GuideY() - _footOffset - GuideGap;
        // Snapping puts the target row's glyph bottom GuideGap above the guide: top + foot + gap =
        // guide.
        if (mirrorSteps is { } steps)
            _docOffset = GuideY() - _footOffset - GuideGap + steps * _step;
        _renderedLine = Current;
        _renderedRow = targetRow;
        _lastK = targetK;
        _hasRendered = true;
        var guideY = GuideY();
        Canvas.SetTop(_refLine, guideY - 1);

        var offset = _docOffset;
        // Number of slots above the target, that is rows that fit above offset plus one partial
        // row; for offset 100 and step 70 it is 2, with tops -40, 30, 100.
        var mid = Math.Clamp((int)Math.Floor(offset / _step) + 1, 1, 18);
        var firstIndex = targetRow - mid;

        for (var i = 0; i < PoolSize; i++)
        {
            var lineIndex = firstIndex + i;
            var tb = _blocks[i];
            // Slot i sits (i - mid) steps from the target slot, so the target always occupies slot
            // mid.
            Canvas.SetTop(tb, offset + (i - mid) * _step);

            // Slots beyond either end of the document are blanked, including any spaced overlay,
            // but they keep their positions.
            if (lineIndex < 0 || lineIndex >= _rows.Count)
            {
                if (_spaced[i] is { } parked)
                {
                    parked.DisplayText = "";
                    parked.InvalidateVisual();
                }
                tb.Text = "";
                continue;
            }

            // While previewing, the fade centres on the row now nearest the guide: moving the
            // offset up by 140 at step 70 centres two rows later.
            var documentCurrent = _previewDocument
                ? targetRow + (int)Math.Round((guideY - _footOffset - GuideGap - _docOffset) / _step)
                : targetRow;
            // In automatic mode the centre moves smoothly by _autoFraction between whole rows.
            var dist = Math.Abs(lineIndex - documentCurrent
                - (_automaticVisual && !_previewDocument ? _autoFraction : 0));
            // Linear blend between adjacent fade levels: distance 1.5 gives 0.65 + (0.4 - 0.65) ×
            // 0.5 = 0.525; a distance of 4 or more is hidden.
            var depthIdx = Math.Min(4, (int)dist);
            tb.Opacity = depthIdx >= 4
                ? 0
                : FadeLevels[depthIdx] + (FadeLevels[depthIdx + 1] - FadeLevels[depthIdx]) * (dist - depthIdx);
            if (_automaticVisual)
            {
                // Automatic mode replaces this with a smoothstep that is fully opaque up to
                // distance 1.5 and gone by 3.5; distance 2.5 gives 0.5.
                var visibility = Math.Clamp((dist - 1.5) / 2, 0, 1);
                tb.Opacity = 1 - visibility * visibility * (3 - 2 * visibility);
            }
            tb.FontSize = _fontSize;
            // Outside preview no row fades below 0.4, even ones the fade table would hide.
            if (!_previewDocument)
                tb.Opacity = Math.Max(0.4, tb.Opacity);
            // For manual reading this overrides the fade for the target and later rows: the target
            // and next row stay at 1.0, three rows later gets 0.89, and no row drops below 0.68.
            if (!_automaticVisual && !_previewDocument && lineIndex >= targetRow)
            {
                // 目标行及其之后预览行保持稳定可读，仅逐行轻度变淡。
                tb.Opacity = Math.Max(0.68, 1.0 - 0.055 * Math.Max(0, lineIndex - targetRow - 1));
            }

            // Only manual mode highlights a row, and that row is also bold.
            var isCurrent = lineIndex == targetRow && !_automaticVisual;
            var text = _rows[lineIndex].Text;
            var lineBrush = isCurrent ? _readBrush : _textBrush;
            // 字间距：行内逐字加宽。
            if (_letterSpacing > 0 || _spaced[i] != null)
            {
                // The overlay takes its size from the hidden block, so the block's wrapping and
                // height still drive the overlay's layout.
                var sp = _spaced[i];
                if (sp == null)
                {
                    sp = new SpacedTextBlock { IsHitTestVisible = false };
                    sp.SetBinding(FrameworkElement.WidthProperty,
                        new Binding("ActualWidth") { Source = tb });
                    sp.SetBinding(FrameworkElement.HeightProperty,
                        new Binding("ActualHeight") { Source = tb });
                    _host.Children.Add(sp);
                    _spaced[i] = sp;
                }
                sp.DisplayText = text;
                sp.CharacterSpacing = _letterSpacing;
                sp.CurrentLine = isCurrent;
                sp.ReadPrefix = 0;
                sp.HighlightBrush = lineBrush;
                sp.FontFamily = UiFont;
                sp.FontSize = _fontSize;
                sp.Foreground = lineBrush;
                sp.TextAlignment = tb.TextAlignment;
                sp.Opacity = tb.Opacity;
                // Once spacing is back to 0 the overlay is only collapsed, and the plain block
                // shows again at its computed opacity.
                sp.Visibility = _letterSpacing > 0 ? Visibility.Visible : Visibility.Collapsed;
                Canvas.SetTop(sp, Canvas.GetTop(tb));
                sp.InvalidateVisual();
                // Zeroes the block after its opacity was already copied, so only the overlay is
                // visible.
                if (_letterSpacing > 0)
                    tb.Opacity = 0;   // 行内由逐字绘制承担，换行仍由原块镜像
            }
            tb.Text = text;
            tb.FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Medium;
            tb.Foreground = lineBrush;
        }
    }

    /// <summary>
    /// Foot depth is the distance from the text box top to the lowest ink of a bold CJK sample at
    /// the current size.
    /// </summary>
    private void MeasureFoot()
    {
        try
        {
            var tf = new Typeface(UiFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var foot = new FormattedText("汉字深度测试水平", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tf, _fontSize, Brushes.Black,
                VisualTreeHelper.GetDpi(_host).PixelsPerDip)
                .BuildGeometry(new Point(0, 0)).Bounds.Bottom;
            // A non-finite or zero result keeps the previous value rather than replacing it.
            if (double.IsFinite(foot) && foot > 0)
                _footOffset = foot;
        }
        catch
        {
            // Any exception from formatting or DPI lookup falls back to 1.05 × font size.
            _footOffset = _fontSize * 1.05;
        }
    }

    /// <summary>
    /// Binary search for the last row at or before (line, k), which is the row containing character
    /// k; it returns 0 when no row qualifies or when there are no rows.
    /// </summary>
    private int DisplayIndex(int line, int k)
    {
        var low = 0;
        var high = _rows.Count - 1;
        var answer = 0;
        while (low <= high)
        {
            var middle = low + (high - low) / 2;
            var row = _rows[middle];
            // A negative k counts as 0, so -1 selects the line's first row.
            if (row.Line < line || (row.Line == line && row.Start <= Math.Max(0, k)))
            {
                answer = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return answer;
    }

    /// <summary>
    /// Rows follow host width, font size and letter spacing, and are measured bold so that the
    /// highlighted current row also fits.
    /// </summary>
    private void BuildRows()
    {
        _rows.Clear();
        // Before layout the width is 0 or 1, so a huge limit keeps each logical line as a single
        // row.
        var maximum = _host.ActualWidth > 1 ? _host.ActualWidth : 100000;
        // Widths are cached per text element for this build only, so repeated characters are
        // measured once.
        var widths = new Dictionary<string, double>();
        var typeface = new Typeface(UiFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        for (var line = 0; line < _lines.Length; line++)
        {
            var text = _lines[line];
            var start = 0;
            var offset = 0;
            var width = 0.0;
            // Walking text elements rather than chars keeps surrogate pairs and combining marks in
            // one row.
            var enumerator = StringInfo.GetTextElementEnumerator(text);
            while (enumerator.MoveNext())
            {
                var element = enumerator.GetTextElement();
                if (!widths.TryGetValue(element, out var elementWidth))
                {
                    elementWidth = new FormattedText(element, CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, typeface, _fontSize, _textBrush,
                        VisualTreeHelper.GetDpi(_host).PixelsPerDip).WidthIncludingTrailingWhitespace;
                    widths[element] = elementWidth;
                }

                // Breaks before the element that would pass width minus 2; for width 300 and
                // 40-wide glyphs, 7 fit and the 8th starts a new row; offset > start makes even an
                // oversized element form a row of its own.
                if (width + elementWidth > maximum - 2 && offset > start)
                {
                    _rows.Add(new DisplayRow(line, start, text[start..offset]));
                    start = offset;
                    width = 0;
                }

                // Spacing is added after every element, the last one included, so spaced rows
                // break slightly earlier.
                width += elementWidth + _letterSpacing;
                offset += element.Length;
            }

            // Always adds the remainder, so an empty logical line still gets one empty row and
            // every line is present.
            _rows.Add(new DisplayRow(line, start, text[start..]));
        }

        // Invalidates the row index recorded by the last Render, so the next Render treats its
        // target as a different row and snaps.
        _renderedRow = -1;
    }
}
