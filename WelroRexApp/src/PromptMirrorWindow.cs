/*
 * Builds a borderless, topmost, transparent window that mirrors the script display. A second
 * LinePool draws into the window's own canvas and is resynced from the source pool about every 33
 * ms. Bindings keep the backdrop and the canvas transform matched to the originals. Hidden caption
 * buttons appear on hover, thin edge strips start native resizing, and a press anywhere else drags
 * the window. Once the native handle exists, the window asks Windows to leave it out of screen
 * capture and logs when that fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelroRex.App.Interop;
using WelroRex.App.Rendering;

namespace WelroRex.App;

public sealed class PromptMirrorWindow : Window
{
    /// <summary>
    /// WM_SYSCOMMAND; with SizeCommand (SC_SIZE) it starts the system's own resize loop.
    /// </summary>
    private const uint WmSysCommand = 0x0112;
    private const int SizeCommand = 0xF000;

    /// <summary>
    /// Added after the buttons, so the strips lie above every other layer. The corners come last,
    /// so they cover the ends of the edge strips.
    /// </summary>
    private void AddResizeHandles(Grid layers)
    {
        // Edge codes follow the Windows WMSZ numbering (left 1 … bottom-right 8). For example,
        // 0xF000 + 8 asks for a resize from the bottom-right corner.
        AddHandle(1, HorizontalAlignment.Left, VerticalAlignment.Stretch, Cursors.SizeWE);
        AddHandle(2, HorizontalAlignment.Right, VerticalAlignment.Stretch, Cursors.SizeWE);
        AddHandle(3, HorizontalAlignment.Stretch, VerticalAlignment.Top, Cursors.SizeNS);
        AddHandle(6, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, Cursors.SizeNS);
        AddHandle(4, HorizontalAlignment.Left, VerticalAlignment.Top, Cursors.SizeNWSE);
        AddHandle(5, HorizontalAlignment.Right, VerticalAlignment.Top, Cursors.SizeNESW);
        AddHandle(7, HorizontalAlignment.Left, VerticalAlignment.Bottom, Cursors.SizeNESW);
        AddHandle(8, HorizontalAlignment.Right, VerticalAlignment.Bottom, Cursors.SizeNWSE);
        return;

        void AddHandle(
            int edge,
            HorizontalAlignment horizontal,
            VerticalAlignment vertical,
            Cursor cursor)
        {
            // A stretched axis gets NaN (auto) so the strip runs the full side; the other axis is
            // a fixed 7-pixel band.
            var handle = new Border
            {
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Width = horizontal == HorizontalAlignment.Stretch ? double.NaN : 7,
                Height = vertical == VerticalAlignment.Stretch ? double.NaN : 7,
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Cursor = cursor
            };
            // The near-invisible alpha-1 brush above keeps the strip hit-testable, so it receives
            // this press.
            handle.MouseLeftButtonDown += (_, e) =>
            {
                // Outside the Normal state the press is left unhandled and bubbles on to the
                // window's drag handler.
                if (WindowState != WindowState.Normal)
                {
                    return;
                }
                // Marking it handled stops the window-level handler from also calling DragMove.
                e.Handled = true;
                SendMessage(
                    new WindowInteropHelper(this).Handle,
                    WmSysCommand,
                    SizeCommand + edge,
                    nint.Zero);
            };
            layers.Children.Add(handle);
        }
    }

    internal PromptMirrorWindow(
        LinePool source,
        FrameworkElement scriptVisual,
        Border sourceBackdrop)
    {
        Title = "页伴提词分身";
        Width = 550;
        Height = 480;
        MinWidth = 220;
        MinHeight = 160;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        Background = Brushes.Transparent;

        // Background and Opacity are bound, not copied, so later changes on the source backdrop
        // show up here too.
        var backdrop = new Border();
        backdrop.SetBinding(
            Border.BackgroundProperty,
            new Binding("Background") { Source = sourceBackdrop });
        backdrop.SetBinding(
            OpacityProperty,
            new Binding("Opacity") { Source = sourceBackdrop });

        var layers = new Grid
        {
            Background = Brushes.Transparent,
            ClipToBounds = true
        };
        // The margin is copied once, while the transform and its origin are bound. Scrolling or
        // scaling of the source visual is followed live, but a later margin change is not.
        var mirrorHost = new Canvas
        {
            Margin = scriptVisual.Margin,
            ClipToBounds = true
        };
        mirrorHost.SetBinding(
            RenderTransformProperty,
            new Binding("RenderTransform") { Source = scriptVisual });
        mirrorHost.SetBinding(
            RenderTransformOriginProperty,
            new Binding("RenderTransformOrigin") { Source = scriptVisual });

        var renderer = new LinePool(mirrorHost);
        var sync = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        // Polling, rather than events, is how the mirror picks up changes in the source pool; each
        // tick does a full SyncMirror.
        sync.Tick += (_, _) => renderer.SyncMirror(source);
        // The first sync runs at load so content appears before the first 33 ms tick.
        Loaded += (_, _) =>
        {
            renderer.SyncMirror(source);
            sync.Start();
        };
        layers.Children.Add(backdrop);
        layers.Children.Add(mirrorHost);
        // Hidden buttons have zero opacity and no hit-testing, so they cannot be clicked while
        // unseen.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4),
            Opacity = 0,
            IsHitTestVisible = false
        };
        AddButton("−", "最小化", () => WindowState = WindowState.Minimized);
        AddButton(
            "□",
            "最大化／还原",
            () => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized);
        AddButton("×", "关闭分身", Close);
        layers.Children.Add(buttons);
        AddResizeHandles(layers);
        var hide = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(550)
        };
        // The 550 ms delay lets the pointer briefly leave and return. The IsMouseOver check keeps
        // the buttons if the pointer is back inside.
        hide.Tick += (_, _) =>
        {
            hide.Stop();
            if (!IsMouseOver)
            {
                SetButtons(false);
            }
        };
        MouseEnter += (_, _) =>
        {
            hide.Stop();
            SetButtons(true);
        };
        MouseLeave += (_, _) =>
        {
            hide.Stop();
            hide.Start();
        };
        void AddButton(string symbol, string label, Action action)
        {
            var button = new Button
            {
                Content = symbol,
                ToolTip = label,
                Width = 30,
                Height = 28
            };
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }
        void SetButtons(bool visible)
        {
            buttons.Opacity = visible ? 1 : 0;
            buttons.IsHitTestVisible = visible;
        }

        // Stopping both timers ends the periodic SyncMirror calls once the window is gone.
        Closed += (_, _) =>
        {
            hide.Stop();
            sync.Stop();
        };
        Content = layers;
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
        // The native handle first exists at SourceInitialized, which is why display affinity is
        // set here and not in the constructor.
        SourceInitialized += (_, _) =>
        {
            if (!NativeMethods.SetWindowDisplayAffinity(
                    new WindowInteropHelper(this).Handle,
                    NativeMethods.WDA_EXCLUDEFROMCAPTURE))
            {
                // On failure the window stays open and usable; only the title and the log record
                // that capture exclusion is off.
                Title = "页伴提词分身（采集排除未生效）";
                RunLog.Write("提词分身采集排除未生效");
            }
        };
    }
    /// <summary>
    /// SendMessageW is synchronous, so the call returns only after the system resize loop ends.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint hwnd, uint message, nint wParam, nint lParam);
}
