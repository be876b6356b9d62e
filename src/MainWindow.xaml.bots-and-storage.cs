/*
 * Shows a modal window where the approver account reviews requests to chat privately with bots.
 * The layout is built in code, and the local Reload function clears the card list and rebuilds it
 * from App.Api.GetBotDmGrantsAsync. Reload runs when the window loads, when Refresh is clicked,
 * and after every decision button finishes. Each card's buttons send DecideBotDmAsync with the
 * bot's user id, the requester's id and an action string. They then show the server's message and
 * reload, so what is displayed always comes from a fresh fetch.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TelveVo.Client.Assets;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
void OpenBotDmRequests()
    {
        // This check runs only on the client: the requests are for the main account, the one that
        // approves bot private chats. A null Me fails the pattern too, so signed-out sessions are
        // turned away here.
        if (App.Api.Me is not { IsBotApprover: true }) { MessageBox.Show("只有管理员能看。", "权限不够"); return; }
        // Setting Owner to this makes CenterOwner center the dialog over the main window. The
        // background brush and icon are taken from the main window's resources.
        var dlg = new Window { Title = "智能体私聊申请", Width = 620, Height = 640, MinWidth = 520, MinHeight = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = (Brush)FindResource("WindowBackgroundBrush"), Icon = Icon, ResizeMode = ResizeMode.CanResize };
        var root = new Grid();
        root.Children.Add(new TextBlock { Text = "有人想私聊智能体 ⇒ 先进这里等你批准", FontSize = 15.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("PrimaryBrush") });
        root.Children.Add(new TextBlock { Text = "批准之后，这个人就能和这个智能体单独说话了；不批准就一直说不上。\n撤销会把那次私聊一起收掉。", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10), Foreground = (Brush)FindResource("MutedBrush") });

        var refreshBtn = new Button { Content = "刷新", Width = 68, Height = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), Style = (Style)FindResource("QuickBtn") };
        root.Children.Add(refreshBtn);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var list = new StackPanel();
        scroll.Content = list;
        root.Children.Add(scroll);

        var closeBtn = new Button { Content = "关闭", Width = 78, Height = 30, FontSize = 12.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Style = (Style)FindResource("QuickBtn") };
        closeBtn.Click += (_, _) => dlg.Close();
        root.Children.Add(closeBtn);
        // Each child gets its own row, in the order it was added. Only the scroll viewer gets a
        // star row, so it takes the leftover height while the headings and buttons size to their
        // content. A child inserted earlier simply moves the later rows down, because row indexes
        // come from the loop.
        for (int i = 0; i < root.Children.Count; i++) { root.RowDefinitions.Add(new RowDefinition { Height = root.Children[i] == scroll ? new GridLength(1, GridUnitType.Star) : GridLength.Auto }); Grid.SetRow(root.Children[i], i); }
        dlg.Content = root;

        async Task Reload()
        {
            // Clearing first means an error or the empty-state text always replaces the previous
            // cards rather than being added below them.
            list.Children.Clear();
            var r = await App.Api.GetBotDmGrantsAsync();
            // A failed call or a null list shows the server's message, or a fallback text, in red
            // and stops. Nothing else is drawn.
            if (!r.Success || r.Data == null) { list.Children.Add(new TextBlock { Text = r.Message ?? "拉名单失败", FontSize = 13, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B4232A")) }); return; }
            if (r.Data.Count == 0) { list.Children.Add(new TextBlock { Text = "现在一条申请都没有。\n有人申请了，这里就会出现，你在这一行点「批准」就行。", FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) }); return; }
            foreach (var g in r.Data)
            {
                var wrap = new Border { BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E1E7EE")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8) };
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = $"{g.UserDisplayName}（{g.Username}） → 「{g.BotName}」", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
                // Optional parts are added only when present. DecidedAt is added only when not
                // null, and the decider and note only when not blank. A pending request with no
                // note yields one line with just status and request time; a decided one with a
                // note gets two more fields plus a second line.
                inner.Children.Add(new TextBlock { Text = $"状态：{g.StatusText}　·　申请时间：{g.RequestedAt:yyyy-MM-dd HH:mm}" + (g.DecidedAt is null ? "" : $"　·　处理时间：{g.DecidedAt:yyyy-MM-dd HH:mm}") + (string.IsNullOrWhiteSpace(g.DecidedByName) ? "" : "　·　处理人：" + g.DecidedByName) + (string.IsNullOrWhiteSpace(g.Note) ? "" : "\n备注：" + g.Note), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7885")) });
                var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                // B makes one action button bound to this card's grant g and to the action string
                // sent to the server.
                Button B(string text, string action, bool primary)
                {
                    var x = new Button { Content = text, Width = 78, Height = 30, FontSize = 12.5, Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource(primary ? "MainBtn" : "QuickBtn") };
                    // The note argument is always null here. The message box is owned by the
                    // dialog so it stays on top of it. The Reload that follows rebuilds every
                    // card, including this button.
                    x.Click += async (_, _) => { var r2 = await App.Api.DecideBotDmAsync(g.BotUserId, g.UserId, action, null); MessageBox.Show(dlg, r2.Message ?? (r2.Success ? "好了" : "没成功"), "未名云·枢"); await Reload(); };
                    return x;
                }
                // Only the exact status "Approved" gets the single revoke button. Any other status
                // value gets approve and reject.
                if (g.Status == "Approved") { btns.Children.Add(B("撤销批准", "revoke", false)); }
                else { btns.Children.Add(B("批准", "approve", true)); btns.Children.Add(B("拒绝", "reject", false)); }
                inner.Children.Add(btns);
                wrap.Child = inner;
                list.Children.Add(wrap);
            }
        }

        refreshBtn.Click += async (_, _) => await Reload();
        // The handlers are attached before ShowDialog because ShowDialog blocks until the window
        // closes. The first fill happens on Loaded.
        dlg.Loaded += async (_, _) => await Reload();
        dlg.ShowDialog();
    }
}
