/*
 * Runs an UpdateManager through check, download and apply-on-exit, driven by a four-hour
 * DispatcherTimer and by explicit CheckNow calls. State only moves forward: _pending holds an
 * update that was found but not yet downloaded, and _ready holds the downloaded release. Once
 * _ready is set, no further checks run. Every step reports through Status and Changed.
 */
using System.Windows.Threading;
using Velopack;

namespace WelroRex.App;

/// <summary>
/// 安装版的自动更新：后台检查并下载新版，只在退出时安装（直播中不打断）。提词运行中先不下载，等空闲再下。
/// </summary>
public sealed class DesktopUpdates : IDisposable
{
    private readonly UpdateManager _manager;
    private readonly Func<bool> _isBusy;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(4) };
    /// <summary>
    /// Kept across calls, so an update deferred because _isBusy returned true, or one whose
    /// download failed, is downloaded on the next call without checking again.
    /// </summary>
    private UpdateInfo? _pending;
    private VelopackAsset? _ready;
    /// <summary>
    /// _working stops a timer tick or a manual call from starting a second pass while an await is
    /// still pending.
    /// </summary>
    private bool _working, _disposed;

    public string Status { get; private set; } = "尚未检查更新。";
    public bool IsReady => _ready != null;
    public event Action? Changed;

    private DesktopUpdates(UpdateManager manager, Func<bool> isBusy)
    {
        _manager = manager;
        _isBusy = isBusy;
        _timer.Tick += (_, _) => CheckNow();
        _timer.Start();
    }

    /// <summary>没有更新源、或程序不是安装版时返回 null。</summary>
    public static DesktopUpdates? Start(string? feed, Func<bool> isBusy)
    {
        // Only an installed copy with a feed gets an instance; any exception from creating the
        // manager is logged and also yields null.
        if (string.IsNullOrWhiteSpace(feed)) return null;
        try
        {
            var manager = new UpdateManager(feed);
            if (!manager.IsInstalled) return null;
            var updates = new DesktopUpdates(manager, isBusy);
            updates.CheckNow();
            return updates;
        }
        catch (Exception ex)
        {
            RunLog.Write("自动更新不可用: " + ex.Message);
            return null;
        }
    }

    public async void CheckNow()
    {
        if (_working || _disposed || IsReady) return;
        _working = true;
        try
        {
            if (_pending == null)
            {
                SetStatus("正在检查更新…");
                _pending = await _manager.CheckForUpdatesAsync();
                if (_pending == null) { SetStatus("当前已是最新版本。"); return; }
            }
            var version = _pending.TargetFullRelease.Version;
            if (_isBusy()) { SetStatus($"发现新版 {version}，提词暂停后再下载。"); return; }
            SetStatus($"正在下载新版 {version}…");
            await _manager.DownloadUpdatesAsync(_pending);
            _ready = _pending.TargetFullRelease;
            SetStatus($"新版 {version} 已下载，退出页伴时安装。");
        }
        catch (Exception ex)
        {
            RunLog.Write("检查更新失败: " + ex.Message);
            SetStatus("暂时无法检查更新，请稍后重试。");
        }
        finally { _working = false; }
    }

    /// <summary>退出时调用：等本进程退出后安装已下载的新版，restart 决定装完是否重开。</summary>
    public void ApplyOnExit(bool restart)
    {
        if (_ready == null) return;
        try { _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: restart, []); }
        catch (Exception ex) { RunLog.Write("安装更新失败: " + ex.Message); }
    }

    private void SetStatus(string status)
    {
        Status = status;
        // After Dispose, Status still changes, but a pass that completes late raises no event.
        if (!_disposed) Changed?.Invoke();
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
    }
}
