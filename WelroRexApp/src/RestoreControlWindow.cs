/*
 * Shows a small borderless, topmost window with a rounded restore button that calls the supplied
 * restore callback when the left mouse button is released over it. When the window loads, the
 * button's border is thickened and brightened, and a two-second timer then returns it to the
 * normal look. Once the native handle exists, the window becomes a tool window that does not take
 * activation, and the capture-exclusion setting is applied. SetCaptureExcluded can change that
 * setting later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelroRex.App.Interop;

namespace WelroRex.App;

/// <summary>提词屏鼠标穿透后，宿主托管的右上角恢复操作。</summary>
internal sealed class RestoreControlWindow : Window
{
    public RestoreControlWindow(Action restore, bool excluded)
    {
        Width = 110;
        Height = 38;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        FontFamily = FontCatalog.Ui;

        var label = new TextBlock
        {
            Text = "恢复操作",
            FontSize = 12,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var surface = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x18, 0x21, 0x2D)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x83, 0x9C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Cursor = Cursors.Hand,
            ToolTip = "恢复提词屏鼠标操作",
            Child = label,
        };

        surface.MouseEnter += (_, _) => surface.Opacity = 0.85;
        surface.MouseLeave += (_, _) => surface.Opacity = 1;
        surface.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the click as handled stops it from bubbling further before the callback
            // runs.
            e.Handled = true;
            restore();
        };
        Content = surface;

        // Each Tick stops the timer first, so the highlight plays once per Loaded event.
        var emphasis = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        Loaded += (_, _) =>
        {
            surface.BorderThickness = new Thickness(2);
            surface.BorderBrush = new SolidColorBrush(Color.FromRgb(0x9C, 0xC6, 0xDF));
            emphasis.Start();
        };
        emphasis.Tick += (_, _) =>
        {
            emphasis.Stop();
            surface.BorderThickness = new Thickness(1);
            surface.BorderBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x83, 0x9C));
        };
        // Stopping on Closed keeps a pending Tick from restyling a closed window.
        Closed += (_, _) => emphasis.Stop();

        // SourceInitialized is the first point where the native handle exists. The extended styles
        // are OR'd into the current value, so the bits already set are kept.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var style = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(
                handle,
                NativeMethods.GWL_EXSTYLE,
                style | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);
            SetCaptureExcluded(excluded);
        };
    }

    public void SetCaptureExcluded(bool excluded)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before the handle exists, the handle is zero and the call is skipped without logging.
        // The constructor applies the flag again in SourceInitialized. On failure, the result is
        // only logged.
        if (handle != IntPtr.Zero
            && !NativeMethods.SetWindowDisplayAffinity(
                handle,
                excluded
                    ? NativeMethods.WDA_EXCLUDEFROMCAPTURE
                    : NativeMethods.WDA_NONE))
        {
            RunLog.Write("恢复操作按钮：采集排除设置失败");
        }
    }
}
