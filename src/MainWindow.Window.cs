/*
 * Connects the main window's XAML handlers for resizing, the account overlay, settings and
 * attaching files to MainWindow methods, and builds the emoji picker's list from EmojiTable.Map.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TelveVo.Client.Assets;

namespace TelveVo.Client;

/// <summary>主窗口 XAML 上几个入口的处理：窗口宽度、账号弹层、设置、发文件；表情面板的候选表情。</summary>
public partial class MainWindow
{
    // 表情面板的候选：EmojiPainter 认得的那些表情（EmojiTable 的键）。
    private static readonly string[] EmojiPicks = EmojiTable.Map.Keys.ToArray();

    // 窗口变窄到一定程度自动收起会话列表、藏掉搜索按钮；变宽再放回来。
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyWindowWidth(e.NewSize.Width);

    // 导航条底部的账号按钮：打开账号弹层（切换 / 添加 / 修改密码 / 设置 / 退出登录）。
    private void BtnAccount_Click(object sender, RoutedEventArgs e) => SwitchAccount();

    // 导航条底部的齿轮：打开设置。
    private void BtnSettings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    // 点弹层外的空白处收起；点在卡片里不算。
    private void AccountOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the overlay background itself closes it; clicks inside the card have a
        // different OriginalSource.
        if (!ReferenceEquals(e.OriginalSource, AccountOverlay)) return;
        e.Handled = true;
        CloseAccountOverlay();
    }

    // 「📎 发文件」：选一个或几个文件，逐个上传后发到当前会话。
    private async void BtnAttach_Click(object sender, RoutedEventArgs e)
    {
        // 0 means no conversation is open, so there is nowhere to send.
        if (_currentConvId == 0) { LblStatusBar.Text = "先选一个会话再发文件"; return; }
        var dlg = new OpenFileDialog { Title = "选要发的文件", Multiselect = true };
        // ShowDialog returns bool?, so both cancel and null stop here.
        if (dlg.ShowDialog(this) != true) return;
        await SendFilesAsync(dlg.FileNames);
    }
}
