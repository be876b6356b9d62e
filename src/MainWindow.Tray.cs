/*
 * Keeps the app living in the notification area. InitTray builds the NotifyIcon and its menu.
 * OnClosing turns the close button into hiding unless ExitFromTray has set _reallyExit.
 * OnTrayNotify and OnUpdateReady route new messages and update notices into a balloon, and
 * _trayTipIsUpdate tells OnTrayBalloonClicked whether a click restores the window or starts
 * installing. RefreshTrayUnread recomputes the unread count and swaps the icon for a copy with a
 * red dot.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TelveVo.Client.Services;
using WinForms = System.Windows.Forms;

namespace TelveVo.Client;

// 托盘：图标（有未读时右上角加红点）、右键菜单、点「×」藏到托盘、新消息气泡和任务栏闪烁、新版下好后的安装提示。
public partial class MainWindow
{
    /// <summary>
    /// NotifyIcon raises one click event for every balloon, so this flag is rewritten each time a
    /// balloon is shown and tells which kind was clicked.
    /// </summary>
    private bool _trayTipIsUpdate;                    // 当前这个托盘气泡是"新版已下好"（点了就装）

    /// <summary>建托盘图标：左键点一下还原窗口，右键出菜单，点气泡按气泡的事办。</summary>
    private void InitTray()
    {
        _trayIcon = LoadTrayIcon();
        _tray = new WinForms.NotifyIcon
        {
            Icon = _trayIcon,
            Text = Title,
            Visible = true,
            ContextMenuStrip = BuildTrayMenu(),
        };
        // Only left clicks restore; right clicks are left to the context menu.
        _tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) RestoreFromTray(); };
        _tray.BalloonTipClicked += (_, _) => OnTrayBalloonClicked();
    }

    /// <summary>托盘图标取程序里嵌的那张；取不到就用系统的程序图标。</summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            // The stream is disposed once the icon is built; any failure reading the resource
            // falls through to the system icon.
            using var s = typeof(MainWindow).Assembly.GetManifestResourceStream(TrayIconResource);
            if (s != null) return new System.Drawing.Icon(s);
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    private WinForms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new WinForms.ContextMenuStrip();
        // ProbeTrayMenu checks this order: this item first, the separator second to last, "退出"
        // last.
        menu.Items.Add("打开主窗口", null, (_, _) => RestoreFromTray());
        menu.Items.Add("检查更新…", null, async (_, _) =>
        {
            RestoreFromTray();
            // 装新版要先退出：更新程序等本进程退了才换文件
            if (await ClientUpdater.CheckAndInstallInteractiveAsync(this)) ExitFromTray();
        });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => ExitFromTray());
        return menu;
    }

    private void RestoreFromTray()
    {
        // Show comes first because a hidden window must be visible before un-minimizing and
        // Activate can bring it forward.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>真退出：不再藏到托盘。</summary>
    private void ExitFromTray()
    {
        // Set before Shutdown so that a close reaching OnClosing is let through instead of hidden.
        _reallyExit = true;
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>点「×」：设置里开着「最小化到托盘」就只藏起来（第一次弹个气泡说一声）；退出 / 换登录页才真关。</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // 记下窗口大小，下次启动还原（最大化 / 最小化时不记；工具用的无头窗口不记）
        if (!_headless && WindowState == WindowState.Normal)
        {
            App.Ui.WindowW = ActualWidth;
            App.Ui.WindowH = ActualHeight;
            App.Ui.Save();
        }
        // The close is cancelled only while not exiting, a tray icon exists and close-to-tray is
        // on.
        if (!_reallyExit && _tray != null && App.Ui.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            if (App.Ui.ShowTrayTip)
            {
                ShowTrayBalloon(Title, "还在右下角托盘里跑着，有新消息会提醒你。点托盘图标就能打开，右键 →「退出」才是真退出。", false);
                // Cleared and saved at once, so this first-time tip appears only once.
                App.Ui.ShowTrayTip = false;
                App.Ui.Save();
            }
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// 新消息 / 有人 @ 我，而我没对着那个聊天：任务栏按钮闪；再按设置弹托盘气泡
    /// （2 = 有新消息就弹，1 = 只弹 @ 我的，0 = 不弹）。
    /// </summary>
    private void OnTrayNotify(string title, string text, bool atMe)
    {
        FlashTaskbar();
        var mode = App.Ui.NotifyMode;
        // The taskbar flashes in every mode. Example: mode 1 with atMe false returns here after
        // the flash, so no balloon appears.
        if (mode == 0 || (mode == 1 && !atMe)) return;
        ShowTrayBalloon(title, text, false);
    }

    private void ShowTrayBalloon(string title, string text, bool isUpdate)
    {
        if (_tray == null) return;
        _trayTipIsUpdate = isUpdate;
        // The balloon is requested for 5000 ms.
        _tray.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.Info);
    }

    private void OnTrayBalloonClicked()
    {
        if (!_trayTipIsUpdate) { RestoreFromTray(); return; }
        // When the pending install starts, the app exits so the updater can replace its files;
        // otherwise err is shown and nothing is changed.
        if (AutoUpdater.InstallPending(out var err)) ExitFromTray();
        else System.Windows.MessageBox.Show("没能开始安装新版，所以【什么都没改】，客户端照常用。\n\n" + err, Title,
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>自动更新把新版下好、校验过了：托盘弹个气泡，点了才装。</summary>
    private void OnUpdateReady(AutoUpdateOutcome o) => Dispatcher.BeginInvoke(new Action(() =>
        ShowTrayBalloon("新版本 " + o.Version + " 已经下好了", "点这里安装：客户端会自己关一下、装完自动打开（大概十几秒）。", true)));

    /// <summary>任务栏按钮一直闪到窗口回到前台（窗口已在前台就不闪）。</summary>
    private void FlashTaskbar()
    {
        // Nothing flashes when the window is already active.
        if (IsActive) return;
        // FLASHW_TRAY flashes only the taskbar button and FLASHW_TIMERNOFG keeps flashing until
        // the window comes to the foreground; a timeout of 0 uses the default blink rate.
        var fi = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = new WindowInteropHelper(this).Handle,
            dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG,
            uCount = uint.MaxValue,
            dwTimeout = 0,
        };
        // The handle is zero while the window has never been shown, and the call is skipped then.
        if (fi.hwnd != IntPtr.Zero) FlashWindowEx(ref fi);
    }

    /// <summary>未读总数（免打扰的不算）重算一遍，托盘提示文字跟上，有未读时图标右上角加红点。</summary>
    private void RefreshTrayUnread()
    {
        // Muted conversations are left out of the sum.
        _unreadTotal = _allConvs.Where(c => !c.IsMuted).Sum(c => c.UnreadCount);
        if (_tray == null || _trayIcon == null) return;
        // Example: 150 unread gives "<Title> · 99+ 条未读"; 0 unread shows just the title.
        _tray.Text = _unreadTotal > 0 ? $"{Title} · {(_unreadTotal > 99 ? "99+" : _unreadTotal.ToString())} 条未读" : Title;
        var old = _trayBadgeIcon;
        // Cleared here so that when the count reaches 0 no stale handle is left in the field.
        _trayBadgeIcon = IntPtr.Zero;
        if (_unreadTotal > 0)
        {
            using var bmp = _trayIcon.ToBitmap();
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The dot's diameter is half the icon width, in the top-right corner: on a
                // 32-pixel bitmap d is 16 and the dot spans x 16–32, y 0–16.
                var d = bmp.Width / 2f;
                g.FillEllipse(System.Drawing.Brushes.Red, bmp.Width - d, 0, d, d);
            }
            // GetHicon creates an unmanaged handle that must be freed with DestroyIcon; it is kept
            // in _trayBadgeIcon so the next refresh can free it.
            _trayBadgeIcon = bmp.GetHicon();
            _tray.Icon = System.Drawing.Icon.FromHandle(_trayBadgeIcon);
        }
        else _tray.Icon = _trayIcon;
        // 换上新图标之后才销毁旧的红点图标
        if (old != IntPtr.Zero) DestroyIcon(old);
    }

    /// <summary>托盘菜单自检（--tray-menu-test）：菜单项的顺序；无头窗口不建托盘图标。</summary>
    internal string ProbeTrayMenu()
    {
        try
        {
            using var menu = BuildTrayMenu();
            // Separators appear as "—" so the check can find them.
            var items = menu.Items.Cast<WinForms.ToolStripItem>().Select(i => i is WinForms.ToolStripSeparator ? "—" : i.Text).ToList();
            // items[^2] throws when there are fewer than two items, which the catch reports as
            // FAIL. A pass also needs no tray icon, as in a headless run.
            bool pass = items.FirstOrDefault() == "打开主窗口" && items.Contains("检查更新…") && items.LastOrDefault() == "退出"
                        && items[^2] == "—" && _tray == null;
            return "TRAY-MENU-TEST  菜单=[" + string.Join(" | ", items) + "] 托盘图标=" + (_tray == null ? "没建（无头）" : "已建")
                + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "TRAY-MENU-TEST => FAIL (" + ex.Message + ")"; }
    }
}
