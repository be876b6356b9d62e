using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Client.Services;

namespace TelveVo.Client;

// 主窗口建好界面之后启动它的活，关掉时收回来；演示模式的截图、模板里按名字找元素。
public partial class MainWindow
{
    /// <summary>
    /// 真窗口（两个构造函数在 InitializeComponent 之后调）：列表接上数据、订阅实时消息、两个定时器、侧栏宽度、
    /// 托盘、第一轮加载、自动更新。无头窗口（工具用的 MainWindow(true)）不走这里，什么都不启动。
    /// Alt+A 截图热键已经取消（OnSourceInitialized 里 _shotHotkeyMode 一直是 "off"），这里不注册。
    /// </summary>
    private void InitAfterUi()
    {
        LstConv.ItemsSource = _rows;
        PinTiles.ItemsSource = _pinTileRows;
        _trayPrefixes.UnionWith(App.Ui.TrayPrefixes ?? new List<string>());

        App.Chat.MessageReceived += OnMessageReceived;
        App.Chat.MessageRecalled += OnMessageRecalled;
        App.Chat.ReactionChanged += OnReactionChanged;
        App.Chat.StateChanged += OnChatStateChanged;
        ApplyChatState(App.Chat.Snapshot);

        // 上次的窗口大小、输入框高度、快捷栏开合（都在 ui.json 里记着）
        Width = App.Ui.WindowW;
        Height = App.Ui.WindowH;
        TxtInput.Height = App.Ui.InputBoxHeight;
        ApplyQuickCollapsed();
        InitSidebarWidth();
        StartConversationAutoRefresh();
        StartOfflinePullTimer();
        InitTray();
        _ = FirstLoadsAsync();
        _ = ApplySelfAvatarAsync();   // 我的图片头像（设置页底栏、我的资料用）
        // 到点（启动 60 秒后）查一次新版，下好了托盘弹提示
        _ = AutoUpdater.StartAsync(App.Api.BaseUrl, OnUpdateReady);
    }

    /// <summary>第一轮加载：聊天没连着就连上，再拉会话 / 花名册 / 快捷命令 / 门店，顺序同换账号（SwitchToAccountAsync）。</summary>
    private async Task FirstLoadsAsync()
    {
        try
        {
            if (!App.Chat.IsConnected)
            {
                try { await App.Chat.StartAsync(App.Api.BaseUrl, App.Api.Token); }
                catch { ApplyChatState(App.Chat.Snapshot); }
            }
            await LoadConversationsAsync();
            await LoadNameMapAsync();
            await LoadQuickCommandsAsync();
            await LoadStoresAsync();
            // 定时刷新以这一份为准，刚拉下来的列表不算"变了"
            _convSignature = SignatureOf(_allConvs);
            RefreshTrayUnread();
        }
        catch (Exception ex) { LblStatusBar.Text = "加载没成功：" + ex.Message; }
    }

    /// <summary>窗口真关了（退出 / 换登录页）：不再收实时消息，定时器停掉，托盘图标拿掉。</summary>
    protected override void OnClosed(EventArgs e)
    {
        App.Chat.MessageReceived -= OnMessageReceived;
        App.Chat.MessageRecalled -= OnMessageRecalled;
        App.Chat.ReactionChanged -= OnReactionChanged;
        App.Chat.StateChanged -= OnChatStateChanged;
        _convTimer?.Stop();
        _offlinePullTimer?.Stop();
        if (_trayPrefixSaveTimer?.IsEnabled == true)
        {
            _trayPrefixSaveTimer.Stop();
            App.Ui.TrayPrefixes = _trayPrefixes.ToList();
            App.Ui.Save();
        }
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        if (_trayBadgeIcon != IntPtr.Zero)
        {
            DestroyIcon(_trayBadgeIcon);
            _trayBadgeIcon = IntPtr.Zero;
        }
        base.OnClosed(e);
    }

    /// <summary>演示模式自检：整个窗口截成 PNG 放进 shotDir，报告里记一行；截不了也只记一行，不打断后面的步骤。</summary>
    private void SaveDemoShot(string name, string reportPath, string shotDir)
    {
        try
        {
            if (Content is not FrameworkElement root) return;
            var dpi = VisualTreeHelper.GetDpi(root);
            int pw = Math.Max(1, (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX));
            int ph = Math.Max(1, (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY));
            var rtb = new RenderTargetBitmap(pw, ph, 96d * dpi.DpiScaleX, 96d * dpi.DpiScaleY, PixelFormats.Pbgra32);
            rtb.Render(root);
            var file = "窗口-" + name + ".png";
            SavePng(rtb, System.IO.Path.Combine(shotDir, file));
            File.AppendAllText(reportPath, "  [图] " + file + "  " + pw + "x" + ph + Environment.NewLine);
        }
        catch (Exception ex)
        {
            try { File.AppendAllText(reportPath, "  [图] " + name + " 截图 ERR " + ex.Message + Environment.NewLine); } catch { }
        }
    }

    /// <summary>在 root 的可视树里按 x:Name 找元素（列表行模板里的命名元素）；找不到 ⇒ null。</summary>
    private static FrameworkElement? FindTemplateElement(DependencyObject root, string name)
    {
        int n = VisualChildCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = VisualChildAt(root, i);
            if (c == null) continue;
            if (c is FrameworkElement fe && fe.Name == name) return fe;
            var hit = FindTemplateElement(c, name);
            if (hit != null) return hit;
        }
        return null;
    }
}
