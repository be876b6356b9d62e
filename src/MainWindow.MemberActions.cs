/*
 * Handles avatar and member actions for the open conversation: painting a message avatar, saving a
 * conversation avatar, toggling admins, transferring ownership, removing or adding members, plus
 * small helpers for fill-slot cards. Each server call passes _currentConvId, so it acts on
 * whatever conversation is current at call time. Most actions then close their dialogs and call
 * LoadConversationsAsync to refresh the list. Unsuccessful API results are shown in message boxes
 * owned by the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Client.Assets;
using TelveVo.Shared;

namespace TelveVo.Client
{
    public partial class MainWindow : Window
    {
        // 消息头像：emoji / 图片 / 名字首字，三种情况各自铺进头像框
        private async Task ApplyMessageAvatarAsync(Border box, string avatarValue, bool isBot, bool isMine, string senderName, int userId)
        {
            // Null becomes empty and whitespace is trimmed, so a blank value skips both avatar
            // branches and ends up with the initial at the bottom.
            string av = (avatarValue ?? "").Trim();
            // Non-empty text that is not an image avatar is treated as an emoji, e.g. "😀" takes
            // this branch.
            if (av.Length > 0 && !IsImageAvatar(av))
            {
                BitmapSource img = EmojiPainter.Image(av);
                // Background tint: bots get the green tone, the user's own messages the blue one,
                // everyone else grey; the initial branch below repeats the same choice.
                box.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isBot ? "#D9F0E5" : isMine ? "#D6E4F7" : "#D6DCE4"));
                FrameworkElement child;
                // When EmojiPainter gives no bitmap, the raw text is drawn with an emoji-capable
                // font instead.
                if (img == null)
                    child = new TextBlock { Text = av, FontSize = 15, FontFamily = new FontFamily("Segoe UI Emoji, Microsoft YaHei UI"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                else
                    child = new Image { Source = img, Width = 23, Height = 23, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                box.Child = child;
                SetAvatarUiaNameOf(box, senderName, isMine, av);
                return;
            }
            if (IsImageAvatar(av))
            {
                // The accessible name is set before the await, so it is already there while the
                // image loads.
                SetAvatarUiaNameOf(box, senderName, isMine, av);
                await SetMessageAvatarImageAsync(box, av, AvatarSignature(userId, av));
                return;
            }
            // Bots always show the robot emoji; otherwise the roster's display name is used when
            // the user id is found there, falling back to the name carried with the message.
            string initial = isBot ? "🤖" : AvatarInitialOf(_rosterById.TryGetValue(userId, out UserDto u) ? u.DisplayName : senderName);
            box.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isBot ? "#D9F0E5" : isMine ? "#D6E4F7" : "#D6DCE4"));
            box.Child = new TextBlock { Text = initial, FontSize = 15, FontFamily = new FontFamily("Segoe UI Emoji, Microsoft YaHei UI"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            SetAvatarUiaNameOf(box, senderName, isMine, av);
        }

        // 会话头像保存：先生成头像，再提交；成功后刷新会话列表（保留搜索过滤）
        private async Task SaveConvAvatarAsync(Window dlg, Button ok, ConversationDto conv, bool autoMode, Color chosenColor, string line1, string line2, Action<string> onAvatarBuilt)
        {
            // In auto mode an empty avatar value is uploaded; otherwise a colour-and-text avatar
            // is built from the picked colour and both lines.
            string uploadedAvatar = autoMode ? "" : BuildColorTextAvatar(AvatarHex(chosenColor), line1, line2);
            // The callback runs before the upload, so the caller receives the built value even if
            // saving fails.
            onAvatarBuilt?.Invoke(uploadedAvatar);
            ok.IsEnabled = false;
            // The old button content is kept so both failure paths can restore it and re-enable
            // the button.
            object oldContent = ok.Content;
            ok.Content = "保存中…";
            try
            {
                var r = await App.Api.UpdateConversationAsync(_currentConvId, null, uploadedAvatar, null);
                if (!r.Success)
                {
                    MessageBox.Show(dlg, ConvSaveFailText(r.Message), "没保存上", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ok.IsEnabled = true;
                    ok.Content = oldContent;
                    return;
                }
                MessageBox.Show(dlg, "✓ 已保存", "未名云·枢", MessageBoxButton.OK, MessageBoxImage.Information);
                // The dialog closes before the local refresh, and the inner catch swallows refresh
                // errors so a save that succeeded is never reported as a failure by the outer
                // handler.
                dlg.Close();
                try
                {
                    conv.Avatar = uploadedAvatar;
                    SetHeadAvatar(conv);
                    await LoadConversationsAsync();
                    IEnumerable<ConversationDto> rows;
                    // The search filter is reapplied, trimmed and case-insensitive, so the
                    // refreshed list keeps what the user was viewing.
                    if (TxtSearch != null && !string.IsNullOrWhiteSpace(TxtSearch.Text))
                        rows = _allConvs.Where(x => x.Title.Contains(TxtSearch.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                    else
                        rows = _allConvs;
                    RenderConvRows(rows);
                    _convSignature = SignatureOf(_allConvs);
                    LblStatusBar.Text = "头像已保存（全群都会看到）";
                }
                catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(dlg, "没保存上：\n\n" + ex.Message, "没保存上", MessageBoxButton.OK, MessageBoxImage.Warning);
                ok.IsEnabled = true;
                ok.Content = oldContent;
            }
        }

        // 设 / 撤管理员
        private async Task ToggleAdminAsync(Window dlg, ConversationMemberDto mu, Func<Task> reloadMembers)
        {
            var mr = await App.Api.GetMembersAsync(_currentConvId);
            if (!mr.Success || mr.Data == null)
            {
                MessageBox.Show(dlg, mr.Message ?? "没成功");
                return;
            }
            var members = mr.Data;
            // The full admin list is rebuilt from a fresh member fetch and only mu is toggled:
            // admins [3, 7] with mu 7 as admin sends [3]; mu 9 as a non-admin sends [3, 7, 9].
            List<int> admins = members.Where(x => x.Role == "admin").Select(x => x.UserId).ToList();
            if (mu.Role == "admin") admins.Remove(mu.UserId);
            else admins.Add(mu.UserId);
            var r = await App.Api.SetAdminsAsync(_currentConvId, admins);
            if (!r.Success) MessageBox.Show(dlg, r.Message ?? "没成功");
            // Members are reloaded even when setting admins failed, so the dialog reflects the
            // server's state.
            await reloadMembers();
        }

        // 转让群主
        private async Task TransferOwnerFromDialogAsync(Window dlg, ConversationMemberDto mu)
        {
            if (MessageBox.Show(dlg, "把群主转给 " + mu.DisplayName + "？转完你就只是普通成员了。", "未名云·枢", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var r = await App.Api.TransferOwnerAsync(_currentConvId, mu.UserId);
            if (!r.Success) MessageBox.Show(dlg, r.Message ?? "没成功");
            // The dialog closes and the list reloads whether or not the transfer succeeded.
            dlg.Close();
            await LoadConversationsAsync();
            LblStatusBar.Text = r.Message ?? "已处理";
        }

        // 移出成员 / 自己退出
        private async Task RemoveMemberFromDialogAsync(Window dlg, ConversationMemberDto mu)
        {
            // If the member is the current user, the prompt reads as leaving; when Me is null the
            // comparison is false and removal wording is used.
            string what = mu.UserId == App.Api.Me?.Id ? "退出这个会话" : "把 " + mu.DisplayName + " 移出会话";
            if (MessageBox.Show(dlg, "确定要" + what + "吗？", "未名云·枢", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var r = await App.Api.RemoveMemberAsync(_currentConvId, mu.UserId);
            MessageBox.Show(dlg, r.Message ?? (r.Success ? "好了" : "没成功"), "未名云·枢");
            // Unlike the transfer, a failed removal leaves the dialog open.
            if (!r.Success) return;
            dlg.Close();
            await LoadConversationsAsync();
            LblStatusBar.Text = r.Message ?? "已处理";
        }

        // 拉人进会话：从勾选框里取用户名
        private async Task AddCheckedMembersAsync(Window pick, Window dlg, List<CheckBox> boxes)
        {
            // Each box's Tag must hold a UserDto; usernames, not ids, are sent.
            List<string> names = boxes.Where(x => x.IsChecked.GetValueOrDefault()).Select(x => ((UserDto)x.Tag).Username).ToList();
            if (names.Count == 0)
            {
                MessageBox.Show(pick, "一个都没选");
                return;
            }
            var r = await App.Api.AddMembersAsync(_currentConvId, names);
            MessageBox.Show(pick, r.Message ?? (r.Success ? "好了" : "没成功"), "未名云·枢");
            // Both windows close after the result is shown, whether or not the add succeeded.
            pick.Close();
            dlg.Close();
            await LoadConversationsAsync();
        }

        private static bool IsRowOfConv(SidebarItem r, long id)
        {
            ConvRow conv = r.Conv;
            // Sidebar items without a conversation never match.
            if (conv == null) return false;
            return conv.Id == id;
        }

        // 填空位第一次被动过：去掉“自动”标记，文字改回正常颜色
        private static void MarkSlotTouched(FillSlot slot)
        {
            // Only the first touch does any work; later calls return at once.
            if (slot.Touched) return;
            slot.Touched = true;
            if (slot.AutoMark != null) slot.AutoMark.Visibility = Visibility.Collapsed;
            if (slot.Ctrl is TextBox tb) tb.Foreground = new SolidColorBrush(CardText);
        }

        // 多选上限：选满后未勾的框置灰
        private static void EnforceMaxSelected(FillSlot slot, List<CheckBox> checks)
        {
            // A limit of zero or less means no limit.
            if (slot.MaxSelected <= 0) return;
            int n = 0;
            foreach (CheckBox c in checks) if (c.IsChecked.GetValueOrDefault()) n++;
            bool full = n >= slot.MaxSelected;
            // Checked boxes stay enabled so they can be unchecked: with a limit of 2 and two
            // checked, the rest are disabled until one is cleared.
            foreach (CheckBox c in checks) c.IsEnabled = c.IsChecked.GetValueOrDefault() || !full;
        }

        // 各分项数值求和
        private static void UpdateSlotTotal(List<FillSlot> parts, TextBlock total)
        {
            double sum = 0;
            foreach (FillSlot p in parts) sum += CardSlotNumber(p);
            // "0.##" shows at most two decimals: 3.5 + 1.25 gives "4.75", and 2 + 3 gives "5".
            total.Text = sum.ToString("0.##");
        }
    }
}
