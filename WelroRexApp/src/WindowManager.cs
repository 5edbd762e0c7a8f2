/*
 * Saves and restores the bounds of four window types in a JSON file, keyed by window type and
 * always in physical pixels read and written through the native handle. ShowNew puts back the
 * saved bounds and then starts tracking. From then on, moves and resizes update the in-memory
 * layout through Capture, and a 600 ms debounce writes the file; closing, hiding and Dispose write
 * it at once. Display changes are passed to the UI thread as ScreensChanged, and callers can then
 * use Revalidate or RestoreFullscreen to pull windows back onto a monitor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WelroRex.App.Interop;
using Screen = System.Windows.Forms.Screen;

namespace WelroRex.App;

/// <summary>
/// 关键窗口的位置记录（存于本地资料目录的 windows.json）。
/// 统一按 HWND 用物理像素读写边界。
/// </summary>
public sealed class WindowManager : IDisposable
{
    /// <summary>
    /// The same indented options are used both to write and to read the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

    private readonly string _path;
    private readonly WindowLayout _layout;
    /// <summary>
    /// Windows in this list are captured again at every save; each one is removed when its Closed
    /// event fires.
    /// </summary>
    private readonly List<Window> _tracked = new List<Window>();
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// While a window is in this set, Capture ignores it, so the bounds it passes through while
    /// being shown again or restored from minimized are not recorded.
    /// </summary>
    private readonly HashSet<Window> _restoring = new HashSet<Window>();
    private bool _disposed;

    /// <summary>显示器配置变化后广播（已切回 UI 线程），让各窗口按物理边界重新定位。</summary>
    public event Action? ScreensChanged;

    public WindowManager(string? path = null)
    {
        var dir = LocalData.Profile;
        Directory.CreateDirectory(dir);
        _path = path ?? Path.Combine(dir, "windows.json");
        _layout = Load();
        // Restarted by every move or resize, so the file is written only once the window has
        // stayed still for 600 ms.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) =>
        {
            // Stopping the timer first makes each burst of changes produce exactly one save.
            _saveTimer.Stop();
            Save();
        };
        // SystemEvents is static and keeps this instance referenced until Dispose unsubscribes.
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null Windows dictionary all give an empty layout, so a
    /// damaged file resets positions instead of stopping startup.
    /// </summary>
    private WindowLayout Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var layout = JsonSerializer.Deserialize<WindowLayout>(File.ReadAllText(_path), JsonOpts);
                if (layout != null && layout.Windows != null) return layout;
            }
        }
        catch (Exception ex) { RunLog.Write($"windows.json 读取失败，按默认布局: {ex.Message}"); }
        return new WindowLayout();
    }

    private void Save()
    {
        try
        {
            // Every tracked window is captured again first, so the file reflects the bounds at the
            // moment of writing.
            foreach (var w in _tracked) Capture(w);
            // The layout is written to a temp file and then moved over the target, so a failure
            // part way through leaves the previous file untouched.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_layout, JsonOpts));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { RunLog.Write($"windows.json 保存失败: {ex.Message}"); }
    }

    public void SaveNow()
    {
        // The pending debounce is cancelled so it does not write the same data again.
        _saveTimer.Stop();
        Save();
    }

    /// <summary>
    /// 把弹窗摆到提词屏右下角（物理像素，置顶且不激活）。
    /// </summary>
    public void PositionRecovery(Window popup, Window prompt)
    {
        var hwnd = new WindowInteropHelper(prompt).Handle;
        var popupHwnd = new WindowInteropHelper(popup).Handle;
        if (hwnd == IntPtr.Zero || popupHwnd == IntPtr.Zero) return;
        if (prompt.WindowState == WindowState.Minimized) return;   // 提词器没在屏上，别为一张图抢显示器
        if (!NativeMethods.GetWindowRect(hwnd, out var pr)) return;

        // 按提词屏当前的 DPI 换算弹窗尺寸和边距
        var dpi = VisualTreeHelper.GetDpi(prompt);
        // For example, a 320 DIP popup on a 150% prompt screen becomes 480 px, and the margin is
        // 24 px; the horizontal scale is used for the margin on both axes.
        var w = (int)Math.Ceiling(popup.Width * dpi.DpiScaleX);
        var h = (int)Math.Ceiling(popup.Height * dpi.DpiScaleY);
        var margin = (int)Math.Ceiling(16 * dpi.DpiScaleX);
        NativeMethods.SetWindowPos(popupHwnd, NativeMethods.HWND_TOPMOST,
            pr.Right - w - margin, pr.Bottom - h - margin, w, h, NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>
    /// The duplicate check stops handlers from being attached twice. Closing saves straight away
    /// because after Closed the window leaves the list and is no longer captured.
    /// </summary>
    private void Track(Window w)
    {
        if (_tracked.Contains(w)) return;
        _tracked.Add(w);
        Capture(w);
        w.LocationChanged += (_, _) => { Capture(w); ScheduleSave(); };
        w.SizeChanged += (_, _) => { Capture(w); ScheduleSave(); };
        // A state change only schedules a save; Save captures all tracked windows itself,
        // including the new state.
        w.StateChanged += (_, _) => ScheduleSave();
        w.Closing += (_, _) => SaveNow();
        w.Closed += (_, _) => _tracked.Remove(w);
    }

    /// <summary>
    /// 显示窗口：有保存的位置就按它恢复，首帧渲染后再开始跟踪；没有就照常显示并开始跟踪。
    /// </summary>
    public void ShowNew(Window w)
    {
        var key = KeyOf(w);
        var opacity = w.Opacity;
        // A record with zero or negative size counts as no record.
        if (_layout.Windows.TryGetValue(key, out var saved) && saved.Width > 0 && saved.Height > 0)
        {
            if (w.AllowsTransparency) w.SetCurrentValue(UIElement.OpacityProperty, 0.0);   // 先藏身，按保存的物理边界完成 DPI 换算后再显示
            // The handler removes itself, so the restore runs on the first ContentRendered only.
            EventHandler? onRendered = null;
            onRendered = (_, _) =>
            {
                w.ContentRendered -= onRendered;
                try
                {
                    // If the window was minimized, maximized or hidden before its first frame, the
                    // second restore is skipped.
                    if (w.WindowState == WindowState.Normal && w.IsVisible)
                    {
                        w.UpdateLayout();   // 先完成布局，再按当前 DPI 铺回
                        Restore(w, key);
                    }
                }
                finally
                {
                    if (w.AllowsTransparency) w.SetCurrentValue(UIElement.OpacityProperty, opacity);
                }
                // Tracking starts only after this restore, so the moves caused by Show and the
                // restores are not stored as the user's placement.
                Track(w);
                if (NativeMethods.GetWindowRect(new WindowInteropHelper(w).Handle, out var rr))
                    RunLog.Write($"窗口 {key} 首帧恢复：记录 {saved.Left},{saved.Top} {saved.Width}x{saved.Height} 实际 {rr.Left},{rr.Top} {rr.Width}x{rr.Height}");
            };
            w.ContentRendered += onRendered;
            w.Show();
            // The first placement happens straight after Show; the handler above repeats it once
            // layout has finished.
            Restore(w, key);
        }
        else
        {
            w.Show();
            Track(w);
        }
    }

    /// <summary>从后台重新显示一个已存在的窗口，保留它此刻的位置与尺寸。</summary>
    public void ShowExisting(Window w)
    {
        // Show and un-minimizing can fire LocationChanged and SizeChanged; Capture ignores them
        // while the window is in this set, but a save may still be scheduled.
        _restoring.Add(w);
        try
        {
            if (!w.IsVisible) w.Show();
            // A maximized window is left maximized.
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        }
        finally { _restoring.Remove(w); }
    }

    /// <summary>只隐藏，不关闭；先保存位置，下次打开回到上一次摆放的位置。</summary>
    public void HideRemembered(Window w)
    {
        // The save comes before Hide because Capture skips windows that are not visible.
        SaveNow();
        w.Hide();
    }

    private void Restore(Window w, string key)
    {
        if (!_layout.Windows.TryGetValue(key, out var p) || p.Width <= 0 || p.Height <= 0) return;
        var rect = new Rectangle(p.Left, p.Top, p.Width, p.Height);
        // For example, a saved 1200x800 on a monitor that is gone, with a primary working area of
        // 1920x1040 at the origin, is centred at 360,120; a size bigger than the working area is
        // clamped to it.
        if (!MostlyVisible(rect))
        {
            // 原显示器没了 / 窗口已在屏外 → 回主屏居中
            var scr = Screen.PrimaryScreen ?? ScreenNearest(rect);
            if (scr == null) return;
            var wa = scr.WorkingArea;
            var width = Math.Min(p.Width, wa.Width);
            var height = Math.Min(p.Height, wa.Height);
            rect = new Rectangle(wa.X + (wa.Width - width) / 2, wa.Y + (wa.Height - height) / 2, width, height);
            RunLog.Write($"窗口 {key} 的旧位置不可用，已回主屏居中");
        }
        // 先按保存边界定位，再换算到当前显示器 DPI。
        ApplyPhysical(w, rect);
        if (p.Maximized)
        {
            // 先记下正常态边界，再最大化
            Capture(w);
            w.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>全屏窗口：铺满上次所在显示器的整屏边界；那块屏已经不在了就回主屏。
    /// 没有记录时只记下当前边界。</summary>
    public void RestoreFullscreen(Window w, string key)
    {
        if (!_layout.Windows.TryGetValue(key, out var p))
        {
            // With no record, only the current bounds are stored, so a later call has a monitor to
            // go back to.
            Capture(w);
            return;
        }
        // An empty or unknown device name gives null and so falls back to the primary screen.
        var scr = ScreenByDevice(p.Monitor);
        if (scr == null)
        {
            RunLog.Write($"窗口 {key} 上次所在显示器 {p.Monitor} 已不存在，回到主屏");
            scr = Screen.PrimaryScreen ?? Screen.AllScreens.FirstOrDefault();
        }
        if (scr == null) return;
        // This uses the full Bounds, taskbar area included, unlike Restore, which uses
        // WorkingArea.
        var bounds = scr.Bounds;
        ApplyPhysical(w, new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height));
    }

    /// <summary>记录窗口正常态下的当前边界（物理像素）。最大化态记的是铺满前那个窗口的大小。</summary>
    public void Capture(Window w)
    {
        if (_restoring.Contains(w)) return;   // 铺回途中的过渡边界不算用户的摆法
        if (!w.IsVisible) return;
        var hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero) return;
        if (w.WindowState == WindowState.Minimized) return;
        var key = KeyOf(w);
        // Window types with no key are never recorded.
        if (key.Length == 0) return;
        if (!NativeMethods.GetWindowRect(hwnd, out var r)) return;
        var rect = new Rectangle(r.Left, r.Top, r.Width, r.Height);
        var scr = Screen.FromHandle(hwnd);
        var p = new WindowPlacement { Left = rect.X, Top = rect.Y, Width = rect.Width, Height = rect.Height, Monitor = scr.DeviceName };
        // While maximized, GetWindowRect returns the maximized size, so the earlier normal-state
        // record is kept and only the Maximized flag is set. With no earlier record, the maximized
        // rect itself is stored with the flag.
        if (w.WindowState == WindowState.Maximized && _layout.Windows.TryGetValue(key, out var prev) && prev.Width > 0)
        {
            p.Left = prev.Left; p.Top = prev.Top; p.Width = prev.Width; p.Height = prev.Height;
            p.Monitor = prev.Monitor.Length > 0 ? prev.Monitor : p.Monitor;
            p.Maximized = true;
        }
        else if (w.WindowState == WindowState.Maximized)
        {
            p.Maximized = true;
        }
        _layout.Windows[key] = p;
    }

    /// <summary>
    /// These strings are the dictionary keys in windows.json; changing one loses the saved position
    /// for that window type.
    /// </summary>
    private static string KeyOf(Window w) => w switch
    {
        TeleprompterWindow => "teleprompter",
        QuestionScreenWindow => "questions",
        NumberBoardWindow => "numberBoard",
        PromptMirrorWindow => "promptMirror",
        _ => "",
    };

    private void ScheduleSave()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// The first SetWindowPos moves the window to the target monitor; the DPI read afterwards is
    /// that monitor's. The DIP size is clamped to MinWidth and MinHeight and written back in
    /// pixels. For example, 1500x900 at 150% becomes 1000x600 DIP and then 1500x900 px again, but
    /// with a MinWidth of 1200 the width becomes 1800 px.
    /// </summary>
    private void ApplyPhysical(Window w, Rectangle rect)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero) return;
        // If the first positioning fails, the WPF size is left as it was.
        if (!NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, rect.X, rect.Y, rect.Width, rect.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE)) return;
        // 把 WPF 的 Width/Height 同步为当前 DPI 下的 DIP，再按它回写物理边界
        var dpi = VisualTreeHelper.GetDpi(w);
        w.Width = Math.Max(w.MinWidth, rect.Width / dpi.DpiScaleX);
        w.Height = Math.Max(w.MinHeight, rect.Height / dpi.DpiScaleY);
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, rect.X, rect.Y,
            (int)Math.Round(w.Width * dpi.DpiScaleX), (int)Math.Round(w.Height * dpi.DpiScaleY),
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    private static Screen? ScreenByDevice(string device)
    {
        if (string.IsNullOrEmpty(device)) return null;
        return Screen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, device, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the first screen in AllScreens order that overlaps the rect at all, not the one with
    /// the largest overlap.
    /// </summary>
    private static Screen? ScreenNearest(Rectangle rect)
    {
        foreach (var s in Screen.AllScreens)
            if (s.Bounds.IntersectsWith(rect)) return s;
        // 都不相交：主屏兜底
        return Screen.PrimaryScreen ?? Screen.AllScreens.FirstOrDefault();
    }

    private static bool MostlyVisible(Rectangle rect)
    {
        // A window counts as visible only if a single monitor's working area holds at least 160x90
        // physical pixels of it; overlaps spread over several monitors are not added up.
        const int minW = 160, minH = 90;
        foreach (var s in Screen.AllScreens)
        {
            var area = s.WorkingArea;
            var inter = Rectangle.Intersect(area, rect);
            if (inter.Width >= minW && inter.Height >= minH) return true;
        }
        return false;
    }

    // 显示器插拔 / 改分辨率 / DPI 缩放变更 → 转主线程广播
    private void OnDisplayChanged(object? sender, EventArgs e)
    {
        try
        {
            RunLog.Write($"显示器配置变化：{Screen.AllScreens.Length} 块屏");
            // If there is no current Application, the event is not raised.
            Application.Current?.Dispatcher.BeginInvoke(
                (Action)(() => ScreensChanged?.Invoke()));
        }
        catch (Exception ex) { RunLog.Write($"显示器变化处理失败: {ex.Message}"); }
    }

    /// <summary>屏幕配置变化后，检查跟踪中的正常态窗口；大部分不可见的才移回主屏居中。</summary>
    public void Revalidate()
    {
        // The loop runs over a copy because the list can change while windows are moved.
        foreach (var w in _tracked.ToList())
        {
            try
            {
                if (w.WindowState != WindowState.Normal) continue;
                var hwnd = new WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hwnd, out var r)) continue;
                var rect = new Rectangle(r.Left, r.Top, r.Width, r.Height);
                if (MostlyVisible(rect)) continue;
                var scr = Screen.PrimaryScreen ?? Screen.AllScreens.FirstOrDefault();
                if (scr == null) continue;
                var wa = scr.WorkingArea;
                // A window that is off-screen is grown to at least 800x500 and clamped to the work
                // area; for example, 600x400 on a 1920x1040 primary at the origin becomes 800x500
                // at 560,270.
                var width = Math.Min(Math.Max(rect.Width, 800), wa.Width);
                var height = Math.Min(Math.Max(rect.Height, 500), wa.Height);
                ApplyPhysical(w, new Rectangle(wa.X + (wa.Width - width) / 2, wa.Y + (wa.Height - height) / 2, width, height));
                RunLog.Write("窗口已从失效显示器移回主屏");
            }
            catch (Exception ex) { RunLog.Write($"窗口复位失败: {ex.Message}"); }
        }
        // The file is saved even when nothing moved, so the current bounds are written after a
        // display change.
        SaveNow();
    }

    public void Dispose()
    {
        // The flag makes repeated calls harmless, so the handler is removed and the file saved
        // only once.
        if (_disposed) return;
        _disposed = true;
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        SaveNow();
    }
}

/// <summary>关键窗口的位置记录。坐标是物理像素。</summary>
public sealed class WindowLayout
{
    public int Version { get; set; } = 1;
    public Dictionary<string, WindowPlacement> Windows { get; set; } = new Dictionary<string, WindowPlacement>();
}

public sealed class WindowPlacement
{
    /// <summary>
    /// Left, Top, Width and Height are physical pixels taken from GetWindowRect; a Width or Height
    /// of zero or less is read as no record.
    /// </summary>
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }         // 记录的是最大化前那个窗口的大小
    public string Monitor { get; set; } = "";   // Screen.DeviceName（\\.\DISPLAY2 之类）
}
