/*
 * Builds the account panel of the main window and handles the account-level actions it offers:
 * switching between accounts kept on this machine, removing one, adding another, logging out, and
 * changing or resetting passwords. BuildAccountOverlay first records the signed-in user in
 * AccountStore.Shared if no entry has the same MeKey. It then rebuilds AccountPanel from scratch
 * using AccountRow and AccountAvatarBox. A row click either switches accounts inside this window
 * through SwitchToAccountAsync, or closes this window and opens a LoginWindow. The password flows
 * share the modal AskPasswords dialog, which checks that the last two fields match before any
 * server call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // ── 账号弹层 ─────────────────────────────────────
    private void BuildAccountOverlay()
    {
        // Everything is rebuilt on each call (RemoveAccount calls this again), so old rows must go
        // first or they would be duplicated.
        AccountPanel.Children.Clear();
        var me = App.Api.Me;
        var store = AccountStore.Shared;

        // 把当前账号登记/刷新进本机账号列表（之后才能"切换账号"回进来）
        if (me != null && !store.Accounts.Any(a => a.Key == MeKey(App.Api.BaseUrl, me.Username)))
        {
            // Runs only when someone is signed in and no entry has this server+user key. An entry
            // that already exists is not refreshed here. A null token is stored as "".
            store.Remember(new AccountEntry
            {
                Server = App.Api.BaseUrl, Username = me.Username,
                DisplayName = me.DisplayName, UserId = me.Id,
                StoreId = me.StoreId, StoreName = me.StoreName, Avatar = me.Avatar,
                Token = App.Api.Token ?? "",
            });
        }

        // 当前账号一行（大头像）
        var cur = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(15, 15, 15, 12)
        };
        // Large 46px avatar with a 21pt glyph. When nobody is signed in, the name falls back to
        // "?", so the glyph is "?".
        cur.Children.Add(AccountAvatarBox(me?.Avatar, me?.DisplayName ?? "?", 46, 21));
        var curInfo = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // 名字下加门店名、再下面加"谁/店长/员工"身份提示
        curInfo.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(me?.DisplayName) ? "（没登录）" : me!.DisplayName,
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(AccTextMain), FontFamily = MsgFont
        });
        // Second line under the name is the login username; it is empty when nobody is signed in.
        curInfo.Children.Add(new TextBlock
        {
            Text = me?.Username ?? "", FontSize = 12, Margin = new Thickness(0, 3, 0, 0),
            Foreground = new SolidColorBrush(AccTextDim), FontFamily = MsgFont
        });
        // Computed once and used both in the store line and in the visibility hint below.
        var curStoreName = ViewStoreName();
        curInfo.Children.Add(new TextBlock
        {
            Text = $"门店：{curStoreName}", FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(AccTextDim), FontFamily = MsgFont
        });
        // 身份：主账号（门店负责人）/ 店长 / 员工 —— 主账号才能改提示词和 CRM，一眼分清
        var roleText = (me?.IsBotApprover ?? false) ? "主账号（门店负责人）"
            : (me is { Roles.Count: > 0 } ? string.Join("、", me.Roles) : "普通员工");
        // The role text is chosen in order: bot approver first, then the user's roles joined with
        // "、", then "普通员工". For example, Roles ["店长"] without approver gives "身份：店长".
        curInfo.Children.Add(new TextBlock
        {
            Text = $"身份：{roleText}", FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(AccTextDim), FontFamily = MsgFont
        });
        // A StoreId of 0 or less, or no user, gets the hint that the store can be changed at the
        // top. A positive StoreId gets the "only this store" text.
        curInfo.Children.Add(new TextBlock
        {
            Text = (me?.StoreId ?? 0) <= 0
                ? $"你现在看的是「{curStoreName}」的人　·　点顶上的门店可以换"
                : $"你只看得到「{curStoreName}」的人",
            FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(AccGreen), FontFamily = MsgFont
        });
        cur.Children.Add(curInfo);
        AccountPanel.Children.Add(cur);
        AccountPanel.Children.Add(AccLine());

        // 已登录账号列表（点击切换；右边的"移除"=把这个账号从本机拿掉）
        var curKey = MeKey(App.Api.BaseUrl, me?.Username ?? "");
        foreach (var acc in store.Accounts)
        {
            // In C#, each foreach iteration has its own acc, so every row's lambdas capture their
            // own entry and isCur flag.
            var isCur = acc.Key == curKey;
            // Clicking the current account's row does nothing. AccountRow hides "移除" for it, so
            // the active account cannot be removed from here.
            AccountPanel.Children.Add(AccountRow(
                AccountAvatarBox(acc.Avatar, string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Username : acc.DisplayName, 30, 14),
                string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Username : acc.DisplayName,
                isCur ? "当前账号" : acc.Username,
                current: isCur,
                onClick: () => { if (!isCur) _ = SwitchToAccountAsync(acc); },
                onRemove: () => RemoveAccount(acc)));
        }

        // 添加账号
        AccountPanel.Children.Add(AccountRow(
            new TextBlock { Text = "＋", FontSize = 17, Foreground = new SolidColorBrush(AccGreen), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontFamily = MsgFont },
            "添加账号…", "用账号密码登另一个", current: false, onClick: () => AddAnotherAccount()));
        // Separator between the account list and the password, settings and logout actions.
        AccountPanel.Children.Add(AccLine());

        // 修改密码 + 设置 + 退出登录
        AccountPanel.Children.Add(AccountRow(
            new TextBlock { Text = "🔑", FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Microsoft YaHei UI"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            "修改密码…", "改我自己的密码（要验旧密码）", current: false,
            onClick: () => { CloseAccountOverlay(); OpenChangePasswordDialog(); }));
        // The overlay is closed before settings open, so the panel does not stay on top of them.
        AccountPanel.Children.Add(AccountRow(
            new TextBlock { Text = "⚙", FontSize = 14, Foreground = new SolidColorBrush(AccTextDim), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            "设置", "关窗口行为 / 回车发送 / 提醒", current: false, onClick: () =>
            {
                CloseAccountOverlay();
                OpenSettings();
            }));
        // The logout task is discarded. LogoutAsync asks for confirmation itself and catches its
        // own server and chat failures.
        AccountPanel.Children.Add(AccountRow(
            new TextBlock { Text = "🚪", FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Microsoft YaHei UI"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            "退出登录", "回到登录页（消息不会丢）", current: false, onClick: () => _ = LogoutAsync()));
    }

    private static string MeKey(string server, string user) =>
        (server ?? "").Trim().TrimEnd('/').ToLowerInvariant() + "|" + (user ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// One-pixel hairline that separates groups in the overlay.
    /// </summary>
    private static Border AccLine() => new()
    {
        Height = 1,
        Background = new SolidColorBrush(AccHairLine),
        Margin = new Thickness(12, 5, 12, 5)
    };

    /// <summary>头像小方块：图片头像画图，否则画文字/首字。30/46px，圆角为边长的 1/4（弹层用）。</summary>
    private Border AccountAvatarBox(string? avatar, string name, double size, double fontSize)
    {
        // The avatar string either names an image (checked by IsImageAvatar) or is literal text
        // such as an emoji.
        var raw = (avatar ?? "").Trim();
        var isImage = IsImageAvatar(raw);
        var glyph = "?";
        // A non-image avatar of at most 4 UTF-16 chars is shown as-is. Otherwise the first char of
        // the trimmed name is used. "?" remains when both are blank. For example, avatar "" with
        // name " Li" gives "L".
        if (raw.Length > 0 && !isImage && raw.Length <= 4) glyph = raw;
        else if (!string.IsNullOrWhiteSpace(name)) glyph = name.Trim()[..1];

        var host = new Grid();
        var txt = new TextBlock
        {
            Text = glyph, FontSize = fontSize,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Microsoft YaHei UI"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        host.Children.Add(txt);
        // The image sits above the text glyph in the same Grid and starts collapsed. The clip
        // radius matches the border's: size/4, so 11.5 for 46px and 7.5 for 30px.
        var img = new System.Windows.Controls.Image
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Visibility = Visibility.Collapsed,
            Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, size, size), size / 4, size / 4)
        };
        host.Children.Add(img);

        var box = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 4),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0xD6, 0xE4, 0xF7)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0xC9, 0xD8, 0xEE)), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = host
        };
        // Loading is started without waiting, so the box returns at once with the text glyph.
        // Masking with 0x7FFFFFFF clears the sign bit, so the hash passed to AvatarSignature is
        // never negative.
        if (isImage)
            LoadAvatarAsync(raw, img, AvatarSignature(raw.GetHashCode() & 0x7FFFFFFF, raw));
        return box;
    }

    /// <summary>账号弹层的一行：左头像 · 文字 · 右打钩/移除。onRemove 为"点
    /// 移除"触发的回调（不是必填）。</summary>
    private UIElement AccountRow(UIElement icon, string title, string sub, bool current, Action onClick,
        Action? onRemove = null)
    {
        // Four columns: icon (auto), title and subtitle (star, takes the rest), check badge
        // (auto), optional remove link (auto).
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(icon, 0);
        panel.Children.Add(icon);

        var text = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Title and subtitle are both capped at 150px with ellipsis, so long names cannot push the
        // badge or remove link out of the 42px-high row.
        text.Children.Add(new TextBlock
        {
            Text = title, FontSize = 13.5, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(AccTextMain), FontFamily = MsgFont,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150
        });
        text.Children.Add(new TextBlock
        {
            Text = sub, FontSize = 11, Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(AccTextDim), FontFamily = MsgFont,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150
        });
        Grid.SetColumn(text, 1);
        panel.Children.Add(text);

        // The badge is added even for non-current rows, with empty text, so the columns stay the
        // same in every row.
        var badge = new TextBlock
        {
            Text = current ? "✓" : "", FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(AccGreen),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0)
        };
        Grid.SetColumn(badge, 2);
        panel.Children.Add(badge);

        // "移除这个账号" —— 只在有 onRemove 且不是当前账号时出现
        if (onRemove != null && !current)
        {
            var rm = new TextBlock
            {
                Text = "移除", FontSize = 11, Foreground = new SolidColorBrush(AccTextDim),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 2, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "把这个账号从这台电脑上移除（令牌一起删掉）"
            };
            // Uses the tunneling Preview event, so this handler sees the press before the
            // enclosing Button does.
            rm.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;   // 按下时就接住：外层 Button 抓不到鼠标，不会触发切换
                onRemove();
            };
            Grid.SetColumn(rm, 3);
            panel.Children.Add(rm);
        }

        // 行用 AccountRowTpl 模板（悬停高亮）
        var item = new System.Windows.Controls.Button
        {
            Content = panel,
            Cursor = System.Windows.Input.Cursors.Hand,
            Height = 42,
            Margin = new Thickness(6, 1, 6, 1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 0, 8, 0),
            Template = (System.Windows.Controls.ControlTemplate)FindResource("AccountRowTpl")
        };
        // Accessible name is the visible title, which lets UI automation find rows by account
        // name.
        System.Windows.Automation.AutomationProperties.SetName(item, title);
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>从本机账号列表移除一个账号（没有这条路，试用/过期账号永远卡在清单里）。</summary>
    private void RemoveAccount(AccountEntry acc)
    {
        var who = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Username : acc.DisplayName;
        // Anything but OK leaves the store and the overlay untouched.
        if (System.Windows.MessageBox.Show($"把「{who}」从这台电脑上移除？\n\n（本机存的这个账号的令牌会一起删掉，下次要用得重新输密码）",
                "未名云·枢", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // Removal is by the entry's key, so the entry goes together with its stored token.
        AccountStore.Shared.Remove(acc.Key);
        LblStatusBar.Text = "已移除一个账号";
        BuildAccountOverlay();   // 重建弹层，立刻看到它没了
    }

    /// <summary>"添加账号"：以添加账号模式打开登录页，登进来的新账号记进列表里和已有账号并列。</summary>
    private void AddAnotherAccount()
    {
        CloseAccountOverlay();
        _reallyExit = true;          // 换登录页不关服务 / 不问"最小化还是退出"
        // Blocks the UI thread for at most 1.5 seconds while chat stops. Any failure, including a
        // timeout-free exception from the task, is ignored so the window switch still happens.
        try { App.Chat.StopAsync().Wait(1500); } catch { }
        var login = new LoginWindow(true);
        // The login window becomes the application's main window before this one closes, so the
        // application keeps running on the login page.
        System.Windows.Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>退出登录：通知服务器、断开聊天，清掉本机存的这个账号的令牌，回到登录页。</summary>
    private async Task LogoutAsync()
    {
        CloseAccountOverlay();
        // The overlay is already closed even if the user cancels here.
        if (System.Windows.MessageBox.Show("退出登录？（消息不会丢，下次登进来还在）", "未名云·枢",
            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        var key = MeKey(App.Api.BaseUrl, App.Api.Me?.Username ?? "");   // Api.LogoutAsync sets Me to null
        try { await App.Api.LogoutAsync(); } catch { /* best-effort */ }
        try { await App.Chat.StopAsync(); } catch { }
        // The entry stays in the list with its token cleared. Switching to it later hits the
        // empty-token branch in SwitchToAccountAsync and goes back to login.
        var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Key == key);
        if (account != null)
        {
            account.Token = "";
            // The expiry is reset to its default value together with the token, and both are
            // persisted by Save.
            account.TokenExpiresAt = default;
            AccountStore.Shared.Save();
        }
        _reallyExit = true;          // 换登录页不关服务
        var login = new LoginWindow();
        System.Windows.Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>
    /// Shows a modal dialog with one PasswordBox per label. It returns true only when "确定" passes
    /// the match check. Callers read values only on true; after a cancel, slots that were never
    /// filled stay null.
    /// </summary>
    private bool AskPasswords(string title, string hint, string[] labels, out string[] values)
    {
        var vals = new string[labels.Length];
        values = new string[labels.Length];
        var dlg = new Window
        {
            Title = title, Width = 430, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            ResizeMode = ResizeMode.NoResize, Background = System.Windows.Media.Brushes.White,
            ShowInTaskbar = false,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = (System.Windows.Media.Brush)FindResource("TextMain") });
        if (!string.IsNullOrWhiteSpace(hint))
            panel.Children.Add(new TextBlock { Text = hint, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = (System.Windows.Media.Brush)FindResource("TextDim") });
        var boxes = new List<System.Windows.Controls.PasswordBox>();
        for (int i = 0; i < labels.Length; i++)
        {
            panel.Children.Add(new TextBlock { Text = labels[i], FontSize = 12.5, Margin = new Thickness(0, 14, 0, 4), Foreground = (System.Windows.Media.Brush)FindResource("TextMain") });
            var pb = new System.Windows.Controls.PasswordBox { Height = 30, FontSize = 14, Padding = new Thickness(6, 3, 6, 3) };
            System.Windows.Automation.AutomationProperties.SetAutomationId(pb, $"PbPwd{i}");
            System.Windows.Automation.AutomationProperties.SetName(pb, labels[i]);
            boxes.Add(pb);
            panel.Children.Add(pb);
        }
        // Error line starts empty and is filled only by a failed match check, so the dialog keeps
        // its height until then.
        var err = new TextBlock { Text = "", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x39, 0x2B)) };
        panel.Children.Add(err);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new System.Windows.Controls.Button { Content = "取消", Width = 84, Height = 32, Style = (Style)FindResource("QuickBtn") };
        System.Windows.Automation.AutomationProperties.SetAutomationId(cancel, "BtnPwdCancel");
        var save = new System.Windows.Controls.Button { Content = "确定", Width = 100, Height = 32, Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("MainBtn") };
        System.Windows.Automation.AutomationProperties.SetAutomationId(save, "BtnPwdOk");
        cancel.Click += (_, _) => dlg.DialogResult = false;
        save.Click += (_, _) =>
        {
            // Every box is read on each click. The match rule compares the last two boxes only
            // when the second-to-last is non-empty. With three labels it compares vals[1] and
            // vals[2]; with two it compares vals[0] and vals[1]. An empty new password passes
            // here, and the callers' length checks reject it.
            for (int i = 0; i < boxes.Count; i++) vals[i] = boxes[i].Password;
            // 最后两个框（新密码 / 再输一次）必须一致
            if (labels.Length >= 2 && vals[^2].Length > 0 && vals[^2] != vals[^1])
            { err.Text = "两次输入的新密码不一样，请重新输入。"; return; }
            // Setting DialogResult closes the modal window and makes ShowDialog return this value.
            dlg.DialogResult = true;
        };
        buttons.Children.Add(cancel); buttons.Children.Add(save);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        // Focuses the first box once the window is shown. The try also absorbs the index error
        // that an empty label array would raise.
        dlg.Loaded += (_, _) => { try { boxes[0].Focus(); } catch { } };
        var confirmed = dlg.ShowDialog() == true;
        values = vals;
        return confirmed;
    }

    /// <summary>顶栏"修改密码"：改我自己的。要验旧密码。</summary>
    private void OpenChangePasswordDialog()
    {
        // Without a signed-in user there is nobody whose password could be changed.
        if (App.Api.Me == null) { System.Windows.MessageBox.Show("还没登录。", "未名云·枢"); return; }
        var hint = "改的是【你自己】的登录密码，要填旧的才让改。\n改完：你正在用的这台【不用】重新登录；别的设备上登着的会被作废（要重新登一次）。";
        if (!AskPasswords("修改密码", hint,
                new[] { "旧密码", "新密码（至少 8 位）", "再输一次新密码" }, out var v))
            return;
        // v[0] is the old password, v[1] the new one, and v[2] the confirmation, which the dialog
        // already matched when v[1] is non-empty. An empty v[1] is rejected here by the
        // 8-character minimum.
        if (v[1].Length < 8) { System.Windows.MessageBox.Show("新密码至少 8 位。", "未名云·枢"); return; }
        // Same old and new password is refused locally, before any server call.
        if (v[1] == v[0]) { System.Windows.MessageBox.Show("新密码跟旧密码一样，那改了等于没改。", "未名云·枢"); return; }
        // Fire-and-forget; progress and result are reported through the status bar and a message
        // box.
        _ = DoChangeMyPasswordAsync(v[0], v[1]);
    }

    private async Task DoChangeMyPasswordAsync(string oldPwd, string newPwd)
    {
        LblStatusBar.Text = "正在改密码…";
        // The server's message is preferred. The fixed fallback text is chosen by Success.
        var r = await App.Api.ChangeMyPasswordAsync(oldPwd, newPwd);
        LblStatusBar.Text = r.Message ?? (r.Success ? "密码已改" : "没改成");
        System.Windows.MessageBox.Show(r.Message ?? (r.Success ? "密码已改" : "没改成"), "未名云·枢",
            MessageBoxButton.OK, r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>花名册里给成员/店长"重置密码"——不知道他原来密码也能设。</summary>
    private async Task ResetMemberPasswordAsync(UserDto u)
        => await ResetMemberPasswordAsync(u.Id, string.IsNullOrWhiteSpace(u.DisplayName) ? u.Username : u.DisplayName);

    /// <summary>同上，只要 id + 名字（公司管理 Tab 用）。</summary>
    private async Task ResetMemberPasswordAsync(int userId, string displayName)
    {
        // Without a display name the dialog uses "用户 " plus the id, for example "用户 42".
        var name = string.IsNullOrWhiteSpace(displayName) ? "用户 " + userId : displayName;
        var hint = $"给「{name}」设一个新的登录密码。\n设完告诉他本人：他所有登着的设备都会掉线，要用新密码重新登。\n（你不需要知道他原来的密码。）";
        if (!AskPasswords("重置密码", hint, new[] { $"给「{name}」设新密码（至少 8 位）", "再输一次" }, out var v))
            return;
        // Two labels, so v[0] is the new password, and the dialog has already required v[0] to
        // equal v[1] when non-empty.
        if (v[0].Length < 8) { System.Windows.MessageBox.Show("密码至少 8 位。", "未名云·枢"); return; }
        LblStatusBar.Text = "正在重置密码…";
        var r = await App.Api.ResetMemberPasswordAsync(userId, v[0]);
        LblStatusBar.Text = r.Message ?? (r.Success ? "密码已重置" : "没重置成");
        System.Windows.MessageBox.Show(r.Message ?? (r.Success ? "密码已重置" : "没重置成"), "未名云·枢",
            MessageBoxButton.OK, r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>切账号（账号弹层里点另一个账号）：用那个账号的令牌重新拉一遍数据。
    /// 步骤：① 停掉旧连接 ② 换成那个账号的令牌 ③ GetMeAsync 验令牌 ④ 更新列表 ⑤ 重新连聊天
    /// ⑥ 重新拉会话 / 花名册 / 模板 / 门店。
    /// 这是"同一个窗口"换号（偏快，没有黑屏）。</summary>
    private async Task SwitchToAccountAsync(AccountEntry acc)
    {
        CloseAccountOverlay();
        var who = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Username : acc.DisplayName;
        LblStatusBar.Text = $"正在切换到「{who}」…";
        try
        {
            // ① 停掉旧账号的连接 / ② 把会话换成要切的账号
            try { await App.Chat.StopAsync(); } catch { }
            // The stored server and token are adopted with no profile first, so GetMeAsync runs
            // against this account. An entry without a token goes straight to the login page with
            // the reason.
            App.Api.AdoptSession(acc.Server, acc.Token, null);
            if (string.IsNullOrWhiteSpace(acc.Token))
            {
                BackToLoginBecauseExpired(who, "这台电脑上没有存它的令牌");
                return;
            }

            // ③ 验证令牌还能用 —— 不能用就回登录页
            var me = await App.Api.GetMeAsync();
            // A failed call or a missing profile both count as an unusable token. The server's
            // message is passed on when there is one.
            if (!me.Success || me.Data == null)
            {
                BackToLoginBecauseExpired(who, me.Message ?? "令牌已经不能用了");
                return;
            }
            // Adopted a second time, now with the verified profile, so App.Api.Me reflects the new
            // account before anything else reads it.
            App.Api.AdoptSession(acc.Server, acc.Token, me.Data);

            // ④ 列表里的登记刷新一次（名字 / 门店 / 头像可能变了）
            acc.DisplayName = me.Data.DisplayName;
            // The stored entry is refreshed from the server profile; Username and Server stay as
            // stored, so the key does not change.
            acc.StoreName = me.Data.StoreName;
            acc.Avatar = me.Data.Avatar;
            acc.UserId = me.Data.Id;
            acc.StoreId = me.Data.StoreId;
            // CurrentKey is set and saved so the store records which entry is active.
            AccountStore.Shared.CurrentKey = acc.Key;
            AccountStore.Shared.Save();

            // 把上一个账号的数据清干净再装新账号
            ResetForNewAccount(me.Data);

            // ⑤ 重新连聊天
            try { await App.Chat.StartAsync(App.Api.BaseUrl, App.Api.Token); }
            catch { ApplyChatState(App.Chat.Snapshot); }

            // ⑥ 重新拉数据
            await LoadConversationsAsync();
            // The loads run one after another, each awaited, so later ones start only after the
            // conversation list is in place.
            await LoadNameMapAsync();
            await LoadQuickCommandsAsync();
            await LoadStoresAsync();
            // The signature is taken after all loads, so it describes the new account's
            // conversation list rather than the previous one.
            _convSignature = SignatureOf(_allConvs);
            LblStatusBar.Text = $"已切换到「{me.Data.DisplayName}」（{me.Data.Username}）　·　已连接 {App.Api.BaseUrl}";
        }
        catch (Exception ex) { LblStatusBar.Text = "切换账号没成功：" + ex.Message; }
    }
}
