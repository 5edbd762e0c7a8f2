using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelroRex.Core.Watchdog;

/// <summary>
/// 单次采集结果。Time 采集时刻；RssBytes 工作集（物理内存，字节）；
/// HandleCount 进程句柄总数；GdiObjects GDI 对象数（user32::GetGuiResources）；
/// UserObjects USER 对象数；OverThreshold 本次是否超阈值；Alert 是否达到连续超阈值上限。
/// </summary>
public sealed record WatchdogSample(DateTime Time, long RssBytes, int HandleCount,
    int GdiObjects, int UserObjects, bool OverThreshold, bool Alert)
{
    public double RssMb => RssBytes / 1024d / 1024d;
}

/// <summary>
/// 进程内存/句柄/GDI/USER 看门狗。定时器线程内 Process.Refresh 取工作集与句柄数，
/// user32::GetGuiResources 取 GDI/USER。超阈值时先 GC.Collect 压一次再复测，
/// 仍超则计入连续超阈值计数，达到上限（BreachLimit）发 ThresholdBreached。
/// 采集走 Sampled 事件，Process 刷新/查询用锁保护。
/// </summary>
public sealed class ProcessWatchdog : IDisposable
{
    // 阈值：RSS/GDI/句柄任一超限即视为超阈值。
    public long RssThreshold = 419430400L;       // 400 MB
    public int GdiThreshold = 5000;
    public int HandleThreshold = 10000;
    public int BreachLimit = 3;                  // 连续超阈值达此次数发警报
    public TimeSpan Interval = TimeSpan.FromSeconds(30);

    public event Action<WatchdogSample>? Sampled;
    public event Action<WatchdogSample>? ThresholdBreached;

    private readonly Process _proc = Process.GetCurrentProcess();
    private readonly object _lock = new();
    private Timer? _timer;
    private int _consecutive;

    /// <summary>启动定时采集（重复调用忽略）。定时时长由 Interval 决定。</summary>
    public void Start()
    {
        if (_timer != null)
        {
            return;
        }

        // The first sample runs one Interval after Start, not immediately. Later changes to
        // Interval do not affect a running timer.
        // A callback still running when Dispose releases the Process ends quietly.
        _timer = new Timer(_ => { try { RunOnce(); } catch (InvalidOperationException) { /* 已 Dispose */ } }, null, Interval, Interval);
    }

    /// <summary>执行一次采集：读取工作集/句柄数/GDI/USER，超阈值先 GC.Collect 再复测。直接返回采样结果。</summary>
    public WatchdogSample RunOnce()
    {
        long rss;
        int handles, gdi, user;
        // Refresh and the property reads share one lock, so a timer callback and a direct RunOnce
        // call never interleave on the same Process instance.
        lock (_lock)
        {
            try { _proc.Refresh(); } catch { /* 进程退出后刷新抛异常 */ }
            rss = _proc.WorkingSet64;
            handles = _proc.HandleCount;
            gdi = (int)GetGuiResources(_proc.Handle, GR_GDIOBJECTS);
            user = (int)GetGuiResources(_proc.Handle, GR_USEROBJECTS);
        }

        if (Over(rss, gdi, handles))
        {
            // 超阈值先触发一次 GC.Collect 压测，再复测确认。
            try
            {
                // The full compacting collection, the finalizer wait and a second collection let
                // objects freed by finalizers be reclaimed before the re-measure. This keeps a
                // transient spike from counting as a breach.
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            }
            catch { /* GC 调用失败不影响采集 */ }

            lock (_lock)
            {
                try { _proc.Refresh(); } catch { }
                rss = _proc.WorkingSet64;
                handles = _proc.HandleCount;
                gdi = (int)GetGuiResources(_proc.Handle, GR_GDIOBJECTS);
                user = (int)GetGuiResources(_proc.Handle, GR_USEROBJECTS);
            }
        }

        var over = Over(rss, gdi, handles);
        // A sample counts toward the streak only if it is still over after the forced collection;
        // any sample under every threshold resets the streak to zero.
        int streak;
        lock (_lock) streak = _consecutive = over ? _consecutive + 1 : 0;
        // With BreachLimit 3 and a 30 s Interval, the first alert comes on the third consecutive
        // over sample, about 90 s after the first breach. It then repeats on every further over
        // sample rather than once.
        var alert = over && streak >= BreachLimit;
        var s = new WatchdogSample(DateTime.Now, rss, handles, gdi, user, over, alert);

        // Subscriber exceptions are swallowed so that a failing handler cannot stop the timer
        // callback or keep the result from being returned.
        try { Sampled?.Invoke(s); } catch { /* 订阅方异常不影响采集 */ }
        if (alert)
        {
            try { ThresholdBreached?.Invoke(s); } catch { }
        }

        return s;

        // Crossing any one threshold is enough; the USER object count is reported but never
        // compared.
        bool Over(long r, int g, int h) => r > RssThreshold || g > GdiThreshold || h > HandleThreshold;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        lock (_lock) _proc.Dispose();
    }

    private const uint GR_GDIOBJECTS = 0u;
    private const uint GR_USEROBJECTS = 1u;

    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);
}
