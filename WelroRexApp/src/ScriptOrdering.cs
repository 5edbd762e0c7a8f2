/*
 * Adds drag-and-drop reordering to a ListBox of scripts, along with a button style that shows only
 * on hover and an icon for it. Attach keeps per-list state in captured locals. Mouse down records
 * the pressed row's id, and moving past the system drag threshold starts a drag that carries that
 * id. DragOver moves a translucent ghost and an insertion line, and Drop passes the source and
 * target ids to the caller's move callback. Items are identified only through the caller's
 * identify function, so the list items can be of any type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelroRex.Core.Storage;

namespace WelroRex.App;

/// <summary>稿件列表的拖拽排序。</summary>
internal static class ScriptOrdering
{
    /// <summary>
    /// Buttons with this style stay fully transparent until the enclosing ListBoxItem has the mouse
    /// over it or keyboard focus inside it. Each of those two conditions gets its own DataTrigger,
    /// bound to the nearest ancestor ListBoxItem.
    /// </summary>
    public static Style PinStyle()
    {
        Style style = new(typeof(Button));
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 26.0));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 24.0));
        style.Setters.Add(new Setter(UIElement.OpacityProperty, 0.0));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        foreach (string property in new[] { "IsMouseOver", "IsKeyboardFocusWithin" })
        {
        DataTrigger trigger = new()
        {
            Binding = new System.Windows.Data.Binding(property)
            {
                RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1)
            },
            Value = true
        };
        trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0));
        style.Triggers.Add(trigger);
        }
        return style;
    }

    /// <summary>
    /// Draws an upward arrowhead and shaft below a horizontal bar, stretched to fill 14 by 17.
    /// </summary>
    public static System.Windows.Shapes.Path PinIcon() => new()
    {
        Data = Geometry.Parse("M 2,8 L 7,3 L 12,8 M 7,3 L 7,16 M 1,1 L 13,1"),
        Stroke = Brushes.SteelBlue,
        StrokeThickness = 1.5,
        Width = 14,
        Height = 17,
        Stretch = Stretch.Fill
    };

    /// <summary>
    /// identify maps a list item to its id, or returns null when the item cannot take part in a
    /// drag. move receives the dragged id and the id of the row it was dropped on, and does the
    /// actual reordering.
    /// </summary>
    public static void Attach(ListBox list, Func<object, long?> identify, Action<long, long> move)
    {
        Point start = default;
        long? source = null;
        bool dragged = false;
        DragGhost? ghost = null;
        long? draggingId = null;
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(list);
            // 记录来源行。
            if ((e.OriginalSource as DependencyObject) is { } origin &&
                ItemsControl.ContainerFromElement(list, origin) is ListBoxItem container &&
                list.ItemContainerGenerator.ItemFromContainer(container) is { } item)
            {
                // A press on empty space, or on a row whose identify returns null, leaves source
                // null, so no drag can start from it.
                source = identify(item);
            }
            else
            {
                source = null;
            }
            dragged = false;
        };
        list.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || source is null) return;
            Point position = e.GetPosition(list);
            // Movement below the system minimum on both axes counts as a click, not a drag.
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            dragged = true;
            long id = source.Value;
            // Clearing source makes later mouse-move events during this press return early, so
            // each press starts at most one drag.
            source = null;
            FrameworkElement? visual = list.ItemContainerGenerator
                .ContainerFromItem(list.Items.Cast<object>().First(item => identify(item) == id)) as FrameworkElement;
            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(list);
            draggingId = id;
            if (visual is not null && layer is not null)
            {
                ghost = new(list, visual);
                ghost.Position = position;
                layer.Add(ghost);
            }
            try
            {
                // DoDragDrop blocks until the drop or cancel, so the finally block removes the
                // ghost and clears draggingId only after the drag has ended.
                DragDrop.DoDragDrop(list, new DataObject("WelroRex.ScriptOrder", id), DragDropEffects.Move);
            }
            finally
            {
                if (ghost is not null) layer?.Remove(ghost);
                ghost = null;
                draggingId = null;
            }
        };
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Swallows the button release that ends a drag so the list does not treat it as a
            // click on the row.
            if (dragged) { e.Handled = true; dragged = false; }
            source = null;
        };
        list.AllowDrop = true;
        list.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent("WelroRex.ScriptOrder")) return;
            e.Effects = DragDropEffects.Move;
            if (ghost is not null)
            {
                ghost.Position = e.GetPosition(list);
                object? target = (e.OriginalSource as DependencyObject) is { } origin &&
                    ItemsControl.ContainerFromElement(list, origin) is ListBoxItem container
                    ? list.ItemContainerGenerator.ItemFromContainer(container)
                    : null;
                if (target is not null && list.ItemContainerGenerator.ContainerFromItem(target) is FrameworkElement marker)
                {
                    // Puts the insertion line on the target's bottom edge when the dragged item
                    // comes earlier in the list, and on its top edge otherwise. For example,
                    // dragging index 1 over index 3 draws below row 3, and dragging it over index
                    // 0 draws above row 0. When the pointer is not over a row, LineY keeps its
                    // previous value.
                    bool before = list.Items.Cast<object>().ToList().FindIndex(i => identify(i) == draggingId) <
                        list.Items.IndexOf(target);
                    ghost.LineY = marker.TranslatePoint(new Point(0, before ? marker.ActualHeight : 0), list).Y;
                }
                // Setting Position and LineY does not redraw the ghost, so it is invalidated on
                // every DragOver.
                ghost.InvalidateVisual();
            }
            e.Handled = true;
        };
        list.Drop += (_, e) =>
        {
            if (!e.Data.GetDataPresent("WelroRex.ScriptOrder")) return;
            // 放到列表空白区域时没有命中行，不做移动。
            object? row = (e.OriginalSource as DependencyObject) is { } origin &&
                ItemsControl.ContainerFromElement(list, origin) is ListBoxItem container
                    ? list.ItemContainerGenerator.ItemFromContainer(container) : null;
            // Dropping on the dragged row itself, or on a row with no id, changes nothing.
            if (row is not null && identify(row) is { } targetId &&
                e.Data.GetData("WelroRex.ScriptOrder") is long sourceId && sourceId != targetId)
            {
                move(sourceId, targetId);
            }
            e.Handled = true;
        };
    }

    private sealed class DragGhost : Adorner
    {
        private readonly VisualBrush _brush;
        private readonly double _width;
        private readonly double _height;

        public Point Position { get; set; }
        /// <summary>
        /// NaN means no insertion line is drawn; it stays NaN until DragOver finds a row under the
        /// pointer.
        /// </summary>
        public double LineY { get; set; } = double.NaN;

        public DragGhost(UIElement owner, FrameworkElement source) : base(owner)
        {
            // Being invisible to hit tests lets DragOver and Drop find the rows underneath the
            // ghost.
            IsHitTestVisible = false;
            // The VisualBrush paints the live row element, so the ghost mirrors the row as it is
            // currently rendered.
            _brush = new(source);
            _width = Math.Min(280, source.ActualWidth);
            _height = Math.Min(68, source.ActualHeight);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (double.IsFinite(LineY))
            {
                dc.DrawLine(new Pen(Brushes.SteelBlue, 1.5), new Point(0, LineY),
                    new Point(AdornedElement.RenderSize.Width, LineY));
            }
            // The preview sits 10 right of and 12 below the pointer, with X capped so it stays
            // inside the list's right edge. With a list 400 wide and a preview 280 wide, X is
            // capped at 120, so a pointer at 200 places it at 120 rather than 210.
            Rect rectangle = new(Math.Min(Position.X + 10, Math.Max(0, AdornedElement.RenderSize.Width - _width)),
                Position.Y + 12, _width, _height);
            // The translucency covers both the white rounded backing and the row image, and Pop
            // ends it.
            dc.PushOpacity(0.62);
            dc.DrawRoundedRectangle(Brushes.White, new Pen(Brushes.LightSteelBlue, 1), rectangle, 6, 6);
            dc.DrawRectangle(_brush, null, rectangle);
            dc.Pop();
        }
    }
}
