/*
 * Puts an icon in the notification area with a context menu, and turns each menu click into a
 * parameterless event for the owner to handle; the service carries out none of the actions itself.
 * A left click on the icon raises the same event as the first menu entry. The only state that
 * comes back in is through SetLive, which enables or disables the pause and end entries, switches
 * the pause label and rewrites the tooltip. Dispose takes the icon out of the notification area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelroRex.App;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    /// <summary>
    /// The pause and end items are kept as fields because SetLive changes them; most other entries
    /// are created inline and never touched again.
    /// </summary>
    private readonly ToolStripMenuItem _miPause;
    private readonly ToolStripMenuItem _miEnd;
    private readonly ToolStripMenuItem _miPrompt;
    /// <summary>
    /// Every event is raised with a null-conditional invoke, so a click that has no subscriber does
    /// nothing.
    /// </summary>
    public event Action? ShowPromptRequested;
    public event Action? ShowQuestionsRequested;
    public event Action? ShowNumberBoardRequested;
    public event Action? TogglePromptMirrorRequested;
    public event Action? TogglePauseRequested;
    public event Action? EndLiveRequested;
    public event Action? ExitRequested;
    public event Action? ShowLibraryRequested;
    public event Action? ShowSettingsRequested;
    public event Action? CheckUpdatesRequested;
    public event Action? FeedbackRequested;
    public event Action? AccountRequested;
    public event Action? DataTransferRequested;

    public TrayService()
    {
        _miPrompt = new ToolStripMenuItem("打开提词屏");
        _miPrompt.Click += (_, _) => ShowPromptRequested?.Invoke();
        _miPause = new ToolStripMenuItem("暂停提词");
        _miPause.Click += (_, _) => TogglePauseRequested?.Invoke();
        _miEnd = new ToolStripMenuItem("关闭提词屏");
        _miEnd.Click += (_, _) => EndLiveRequested?.Invoke();

        var menu = new ContextMenuStrip();
        menu.Items.Add(_miPrompt);
        menu.Items.Add(_miPause);
        // This Add overload creates the item and attaches its click handler in one call, which is
        // why no field is needed for it.
        menu.Items.Add("稿件库", null, (_, _) => ShowLibraryRequested?.Invoke());
        var auxMenu = new ToolStripMenuItem("辅助窗口");
        auxMenu.DropDownItems.Add("打开问答屏", null, (_, _) => ShowQuestionsRequested?.Invoke());
        auxMenu.DropDownItems.Add("打开数字选稿板", null, (_, _) => ShowNumberBoardRequested?.Invoke());
        auxMenu.DropDownItems.Add("打开／关闭提词分身", null, (_, _) => TogglePromptMirrorRequested?.Invoke());
        menu.Items.Add(auxMenu);
        menu.Items.Add(_miEnd);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("我的账号", null, (_, _) => AccountRequested?.Invoke());
        menu.Items.Add("设置", null, (_, _) => ShowSettingsRequested?.Invoke());
        menu.Items.Add("导出 / 导入本地资料", null, (_, _) => DataTransferRequested?.Invoke());
        var helpMenu = new ToolStripMenuItem("帮助与更新");
        helpMenu.DropDownItems.Add("检查更新", null, (_, _) => CheckUpdatesRequested?.Invoke());
        helpMenu.DropDownItems.Add("问题反馈 / 功能建议", null, (_, _) => FeedbackRequested?.Invoke());
        menu.Items.Add(helpMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出页伴", null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "页伴",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // Only the left button raises an event here, so a right click still opens the
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowPromptRequested?.Invoke();
        };
        // The icon starts in the not-live state, so pause and end stay disabled until the owner
        // calls SetLive(true).
        SetLive(false, false);
    }

    /// <summary>
    /// Reads the icon from the application's pack resources; a null stream or any exception falls
    /// back to the stock application icon, so building the tray never fails over the icon.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/app.ico"));
            if (res != null) return new Icon(res.Stream);
        }
        catch (Exception ex) { RunLog.Write("托盘图标加载失败，用系统图标: " + ex.Message); }
        return SystemIcons.Application;
    }

    public void SetLive(bool live, bool paused = false)
    {
        _miPause.Enabled = live;
        _miEnd.Enabled = live;
        _miPause.Text = paused ? "继续提词" : "暂停提词";
        // AppServices.Current can be null early in startup, and then the fixed product name is
        // used as the tooltip prefix.
        var edition = AppServices.Current?.Account.Edition ?? "页伴";
        // For example, live=true and paused=true give the edition followed by the paused suffix,
        // while live=false gives the click-to-open hint whatever paused is.
        _icon.Text = edition + (live ? (paused ? " · 提词已暂停" : " · 提词运行中") : " · 单击打开提词屏");
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed so that it leaves the notification area at
        // once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
