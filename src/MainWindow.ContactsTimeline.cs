/*
 * Keeps the avatars shown in the message stream in line with the roster, and filters, collapses
 * and selects rows in the contacts list. It also uploads pictures as avatars and builds the
 * contact detail card on the right, then opens or requests a direct chat from that card. Selecting
 * a person row calls ShowContactCard, which clears and rebuilds the whole card each time; each
 * edit made on the card redraws it by calling ShowContactCard again. The card's message buttons go
 * through Api_OnDmDoraemonContactClickedAsync, which either files a bot chat request or hands off
 * to OpenDirectChatAsync. Every bot avatar picture path runs PickAdjustAndUploadAsync first, then
 * SetAvatarAsync, then copies the server's returned avatar onto the shared UserDto. The
 * window-level state used here is _rosterById, _avatarsByUser, _msgs, _contacts, _allConvs and
 * _rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client
{
    public partial class MainWindow
    {
        #region 头像同步（发消息的头像 = 名单里的头像）

        /// <summary>给消息里的头像框铺上图片头像。</summary>
        private async Task SetMessageAvatarImageAsync(Border box, string url, string signature)
        {
            // A null bitmap leaves the box with whatever background it already had, so a failed
            // load never blanks an avatar.
            var bmp = await LoadAvatarBitmapAsync(url, signature);
            if (bmp == null) return;
            box.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
        }

        /// <summary>
        /// 把消息流里所有人的头像，按花名册里最新的头像重画一遍。
        /// 【设计】谁的头像在消息里显示，永远以名单里那份为准。
        /// </summary>
        private async Task RefreshMessageAvatarsAsync()
        {
            // The boxes are gathered first and redrawn afterwards, so the tree walk ends before
            // the first await and the loop runs over a fixed snapshot.
            var live = new List<Border>();
            Walk(MsgPanel, o =>
            {
                // Only borders whose automation id has the form "msgavatar.<userId>", such as
                // "msgavatar.42", count as message avatars.
                if (o is Border b && AutomationProperties.GetAutomationId(b)?.StartsWith("msgavatar.") == true)
                    live.Add(b);
            });
            foreach (var box in live)
            {
                // The range slice drops the prefix, so "msgavatar.42" gives "42". A null id gives
                // null, which TryParse rejects, so that box is skipped.
                var uidStr = AutomationProperties.GetAutomationId(box)?["msgavatar.".Length..];
                if (!int.TryParse(uidStr, out var uid)) continue;
                // This picks the first message by this sender from any loaded conversation and
                // uses it only for SenderIsBot and SenderName.
                var msg = _msgs.Values.SelectMany(x => x).FirstOrDefault(x => x.SenderUserId == uid)
                          ?? new MessageDto { SenderUserId = uid, SenderName = uid.ToString() };  // 拉到的消息里没这个人 → 兜一份空壳，名字先用 UserId
                // With nobody signed in, Me is null and the check compares against 0.
                bool isMine = uid == (App.Api.Me?.Id ?? 0);

                // A roster entry wins even when its avatar is empty. The avatar from the message
                // is used only for users who are not in the roster.
                string? avatar = _rosterById.TryGetValue(uid, out var roster)
                    ? roster.Avatar
                    : PersonAvatarOf(msg);
                // 还是空的 → 用缓存里这个人的头像
                if (string.IsNullOrWhiteSpace(avatar) && _avatarsByUser.TryGetValue(uid, out var orphan))
                    avatar = orphan;

                // Boxes are redrawn one at a time, each awaited before the next.
                await ApplyMessageAvatarVisualAsync(box, avatar, msg.SenderIsBot, isMine, uid, msg.SenderName);
            }

            // 花名册里我自己的头像 → 也要跟进到 App.Api.Me
            var myId = App.Api.Me?.Id ?? 0;
            // Nulls compare as empty strings here, so a Me avatar of null and a roster avatar of
            // "" count as equal and trigger no update.
            if (myId != 0 && _rosterById.TryGetValue(myId, out var me) && App.Api.Me != null
                && !string.Equals(App.Api.Me.Avatar ?? "", me.Avatar ?? "", StringComparison.Ordinal))
            {
                // Me, the cache and the self avatar view are updated in that order, so
                // ApplySelfAvatarAsync sees the new value.
                App.Api.Me.Avatar = me.Avatar;
                _avatarsByUser[myId] = me.Avatar;
                await ApplySelfAvatarAsync();
            }
        }

        /// <summary>给消息里的头像框补一个读屏能念出来的名字。</summary>
        private static void SetAvatarUiaNameOf(Border box, string senderName, bool isMine, string avatarValue)
        {
            // An image gives 照片, any other non-empty value gives 表情, and an empty string gives
            // 名字第一个字. avatarValue must not be null, because .Length is read on it.
            var kind = IsImageAvatar(avatarValue) ? "照片" : avatarValue.Length > 0 ? "表情" : "名字第一个字";
            // The spoken name is the sender name, then 的头像, then the kind in brackets, with ·我
            // added inside the brackets for the user's own avatar.
            AutomationProperties.SetName(box, $"{senderName}的头像（{kind}{(isMine ? "·我" : "")}）");
        }

        /// <summary>拿"名单里每个人的当前头像"凑一串签名 —— 有人换头像它就变 → 消息头像能自动跟新。</summary>
        private string AvatarSignatureAll()
        {
            var sb = new StringBuilder();
            foreach (var (id, u) in _rosterById.OrderBy(k => k.Key))
                sb.Append(id).Append('=').Append(u.Avatar ?? "").Append('\u0001');
            var me = App.Api.Me;
            return sb.Append("me=").Append(me?.Id ?? 0).Append('=').Append(me?.Avatar ?? "").ToString();
        }
        #endregion

        #region 选择 / 列表点击 / 搜索
        /// <summary>
        /// 头像文字：有 emoji 就显示 emoji；
        /// 人没有 emoji 就显示名字第一个字，机器人没有就显示 🤖。
        /// </summary>
        private static string AvatarTextOf(UserDto u)
        {
            // A value starting with "/api/files/" is an uploaded picture path, not text, so it
            // falls through to the name or robot fallback. ShowContactCard puts the picture over
            // this text later.
            var avatar = (u.Avatar ?? "").Trim();
            if (avatar.Length > 0 && !avatar.StartsWith("/api/files/", StringComparison.OrdinalIgnoreCase))
                return avatar;                       // 用户选的 emoji 表情
            // For a person with no emoji, the first character of the display name is shown.
            if (!u.IsBot) return FirstChar(u.DisplayName);   // 真员工：头像只显示名字第一个字
            return "🤖";                                     // 没配 emoji 的机器人
        }

        private void TxtContactSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The hint checks the raw text, so a box holding only spaces hides the hint while the
            // trimmed filter still lists everyone.
            LblContactHint.Visibility = string.IsNullOrEmpty(TxtContactSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            var kw = (TxtContactSearch.Text ?? "").Trim();
            // An empty keyword puts back the original _contacts collection. Any other keyword
            // builds a new filtered copy that matches Title or PinyinIndex, ignoring case. Header
            // rows always pass, so group titles stay even when none of their members match.
            LstContacts.ItemsSource = kw.Length == 0
                ? _contacts
                : new ObservableCollection<ContactRow>(
                    _contacts.Where(c => c.IsHeader || c.Title.Contains(kw, StringComparison.OrdinalIgnoreCase)
                                      || c.PinyinIndex.Contains(kw, StringComparison.OrdinalIgnoreCase)));
        }

        private void LstContacts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // 点的是分组标题 → 折叠/展开
                var hit = e.OriginalSource as DependencyObject;
                // This climbs from the clicked element to the ListBoxItem that holds it, stopping
                // after 64 parent steps.
                int depth = 0;
                while (hit != null && hit is not ListBoxItem && depth++ < 64) hit = ParentOf(hit);
                // Only header rows go on to toggle. A click on a person returns here without
                // setting Handled, so normal selection happens.
                if (hit is not ListBoxItem item || item.Content is not ContactRow row || !row.IsHeader) return;    // 点的是一个人 → 让它正常选中
                // A header with a blank GroupKey uses its visible text as the key.
                var key = string.IsNullOrWhiteSpace(row.GroupKey) ? row.HeaderText : row.GroupKey;
                // A new list is built and assigned back, then saved, so the collapsed set is
                // stored on disk. A key that is present is removed, and an absent one is added.
                var collapsed = new List<string>(App.Ui.CollapsedContactGroups ?? new List<string>());
                if (collapsed.Contains(key)) collapsed.Remove(key); else collapsed.Add(key);
                App.Ui.CollapsedContactGroups = collapsed;
                App.Ui.Save();
                // Marking the event handled stops the ListBox from selecting the header row.
                e.Handled = true;          // 别让列表"选中"这个标题项
                // The contacts reload is started but not awaited.
                LoadContactsAsync();       // 重新渲染通讯录（成员会减掉/加回来）
            }
            catch
            {
                // 折叠失败 → 什么都不做，别弹窗打断
            }
        }

        private void LstContacts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Header rows, rows with no user, and a cleared selection are all ignored.
            if (LstContacts.SelectedItem is not ContactRow row || row.IsHeader || row.User == null) return;
            ShowContactCard(row.User);
        }
        #endregion

        #region 图片选择 + 上传
        /// <summary>
        /// 把图片文件当头像传上去（选文件 / 粘贴 / 拖进来 三条路都走这儿）。
        /// 流程：能解出来的图就打开"头像调整"窗口（拖一拖、调圆 + 白边），
        ///       确定后只上传裁好的 PNG；点「取消」= 什么都没发生。
        ///       GIF 保持自己那个动态，不裁（调成静帧会把动画弄没）。
        /// </summary>
        private async Task<string?> PickAdjustAndUploadAsync(Window? owner, string title, string? presetFile = null)
        {
            // Returns the uploaded file's URL, or null on any cancel, missing file, size limit or
            // failed upload. A preset file skips the open dialog.
            var picked = presetFile;               // ← 调用方（右键菜单/拖拽）传进来的预选图
            if (picked == null)                    // ← 没有预选图才弹文件夹选窗
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = title,
                    Filter = "图片 (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"
                };
                // Cancelling the dialog returns null without any message.
                if (dlg.ShowDialog() != true) return null;
                picked = dlg.FileName;
            }
            // A path that no longer exists returns null silently.
            if (!File.Exists(picked)) return null;
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes.
            if (new FileInfo(picked).Length > 5 * 1024 * 1024)
            {
                // The size is shown in MB to one decimal place. For example, 6,000,000 bytes /
                // 1,048,576 ≈ 5.72, shown as 5.7.
                var mbTooBig = Math.Round(new FileInfo(picked).Length / 1024.0 / 1024, 1);
                // Without an owner, the window that hosts this control owns the message box. If
                // there is none either, an unowned box is shown.
                var ownerWin = owner ?? Window.GetWindow(this);
                if (ownerWin != null)
                    MessageBox.Show(ownerWin, $"图片 {mbTooBig} MB 太大了，换一张 5 MB 以内的", "未名云·枢");
                else
                    MessageBox.Show($"图片 {mbTooBig} MB 太大了，换一张 5 MB 以内的", "未名云·枢");
                return null;
            }

            var uploadPath = picked;
            // A file that does not decode is uploaded as-is, with no adjustment window.
            var cand = AvatarAdjust.TryDecode(picked);
            if (cand != null)
            {
                // An animated file keeps uploadPath as the original. The window is used only to
                // confirm or cancel.
                if (cand.FrameCount > 1)
                {
                    // 动态 GIF：保持原样上传（调成静帧会把动画弄没）
                    var gifWin = new AvatarAdjustWindow(cand, false, title) { Owner = owner };
                    if (gifWin.ShowDialog() != true) return null;
                }
                else
                {
                    var win = new AvatarAdjustWindow(cand, true, title) { Owner = owner };
                    if (win.ShowDialog() != true) return null;
                    // If the window gives no cropped path, the original file is uploaded instead.
                    uploadPath = win.CroppedPath ?? picked;     // 只传裁好的那张 PNG
                }
            }

            // The status bar is set before the upload. On success this method leaves the text as
            // it is.
            LblStatusBar.Text = "正在上传图片…";
            var up = await App.Api.UploadAsync(uploadPath);
            // On failure the server message, or a fallback, goes to both the status bar and a
            // message box.
            if (!up.Success || up.Data == null)
            {
                LblStatusBar.Text = up.Message ?? "上传失败";
                var win = owner ?? Window.GetWindow(this);
                if (win != null) MessageBox.Show(win, up.Message ?? "上传失败", "未名云·枢");
                else MessageBox.Show(up.Message ?? "上传失败", "未名云·枢");
                return null;
            }
            return up.Data.Url;
        }

        /// <summary>剪贴板里的图片（截图也行）→ 存成临时 PNG 文件，交给同一条上传的路。</summary>
        private static string? ClipboardImageToTempPng()
        {
            // Returns null when the clipboard holds no image.
            var img = Clipboard.GetImage();             // 复制出来的截图 / 复制出来的图，都是这玩意儿
            if (img == null) return null;
            // Files go into a TelveVo folder under the temp path. CreateDirectory does nothing if
            // the folder already exists.
            var dir = Path.Combine(Path.GetTempPath(), "TelveVo");
            Directory.CreateDirectory(dir);
            // The name carries a timestamp down to milliseconds, in the form yyyyMMdd_HHmmss_fff,
            // so repeated pastes get separate files.
            var file = Path.Combine(dir, $"图片_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            var toSave = HealTransparentShot(img);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(toSave));
            // The using block closes the stream before the path is returned, so the file is fully
            // written when the upload reads it.
            using (var fs = File.Create(file)) enc.Save(fs);
            return file;
        }
        #endregion

        #region 联系人卡片（右侧详情）
        private void ShowContactCard(UserDto u)
        {
            // The card is rebuilt from scratch on every call. This is also why the edit handlers
            // below can call ShowContactCard again without piling up old controls or handlers.
            ContactDetailBox.Children.Clear();

            var avBox = new Border
            {
                Width = 72, Height = 72, CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E4EAF2"))
            };
            // The text avatar goes in first. For a picture avatar it is replaced by an Image just
            // below.
            avBox.Child = new TextBlock
            {
                Text = AvatarTextOf(u), FontSize = 30,
                FontFamily = new FontFamily("Segoe UI Emoji, Microsoft YaHei UI"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            ContactDetailBox.Children.Add(avBox);
            if (IsImageAvatar(u.Avatar))
            {
                var img = new Image { Width = 72, Height = 72, Stretch = Stretch.UniformToFill };
                avBox.Child = img;
                // The load is not awaited, so the card shows at once and the picture fills in when
                // it arrives.
                LoadAvatarAsync(u.Avatar!, img, AvatarSignature(u.Id, u.Avatar));
            }

            var nameTitle = new TextBlock
            {
                Text = u.DisplayName, FontSize = 22, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 16, 0, 0), Foreground = (Brush)FindResource("TextMain")
            };
            ContactDetailBox.Children.Add(nameTitle);
            // Bots show 机器人. People show their roles joined with 、, or 同事 when they have none.
            // Roles must not be null.
            ContactDetailBox.Children.Add(new TextBlock
            {
                Text = u.IsBot ? "机器人" : (u.Roles.Count > 0 ? string.Join("、", u.Roles) : "同事"),
                FontSize = 13, Margin = new Thickness(0, 6, 0, 0), Foreground = (Brush)FindResource("TextDim")
            });
            if (!string.IsNullOrWhiteSpace(u.StoreName))
                ContactDetailBox.Children.Add(new TextBlock
                {
                    Text = u.StoreName, FontSize = 13, Margin = new Thickness(0, 4, 0, 0), Foreground = (Brush)FindResource("TextDim")
                });

            var btn = new Button
            {
                Content = "发消息", Width = 120, Height = 36, Margin = new Thickness(0, 22, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Style = (Style)FindResource("MainBtn")
            };
            // The returned task is discarded, so the click returns at once.
            btn.Click += (_, _) => _ = Api_OnDmDoraemonContactClickedAsync(u);
            ContactDetailBox.Children.Add(btn);

            // 【门店管理员才有】给本店的人（不含机器人）重置登录密码 —— 不用知道原密码。
            var me = App.Api.Me;
            // The button appears only when the viewer is a store admin and the card is for another
            // person, not a bot, in the same store as the viewer.
            if (me is { IsStoreAdmin: true } && !u.IsBot && u.Id != me.Id && u.StoreId == me.StoreId)
            {
                var btnPwd = new Button
                {
                    Content = "重置密码…", Width = 120, Height = 32, Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Style = (Style)FindResource("QuickBtn"),
                    ToolTip = "给他设一个新的登录密码（不需要知道他原来的密码）"
                };
                AutomationProperties.SetAutomationId(btnPwd, "BtnResetMemberPwd");
                AutomationProperties.SetName(btnPwd, "重置密码…");
                btnPwd.Click += async (_, _) =>
                {
                    var pwd = UiDialogs.InputText(this, $"给「{u.DisplayName}」重置登录密码",
                        "新密码（至少 4 位）：", isPassword: true, okText: "设置并让他下次用新密码登录");
                    // A null result means the dialog was cancelled.
                    if (pwd == null) return;
                    // Passwords shorter than 4 characters are rejected here, before any request is
                    // sent. For example, "abc" is refused.
                    if (pwd.Length < 4) { UiDialogs.Info(this, "重置失败", "新密码至少 4 位"); return; }
                    var r = await App.Api.ResetMemberPasswordAsync(u.Id, pwd);
                    if (r.Success)
                        UiDialogs.Info(this, "重置好了", $"「{u.DisplayName}」的密码已换成新的，\n请把新密码告诉他 —— 他要重新登录一次才生效。");
                    else
                        UiDialogs.Info(this, "重置失败", r.Message ?? "");
                };
                ContactDetailBox.Children.Add(btnPwd);
                ContactDetailBox.Children.Add(new TextBlock
                {
                    Text = "只有本店的人能重置；重置完他要重新登录。",
                    FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0), Foreground = (Brush)FindResource("TextDim")
                });
            }

            // ── 机器人：有权批准的人能改头像（点/拖/粘贴换图，或打 emoji）和名字（登录名不动）——
            //    两种改法都不影响机器人收发消息 ──
            if (u.IsBot && (App.Api.Me?.IsBotApprover ?? false))
            {
                avBox.Cursor = Cursors.Hand;
                avBox.ToolTip = "点一下选一张图当头像；也可以把图片拖进来、或按 Ctrl+V 粘贴";
                // A click on the avatar runs the same pick, upload and save path as the 📷 button.
                avBox.MouseLeftButtonUp += async (_, _) =>
                {
                    var url = await PickAdjustAndUploadAsync(this, "选图片当机器人头像");
                    if (url == null) return;
                    var r = await App.Api.SetAvatarAsync(u.Id, url);
                    if (!r.Success || r.Data == null) { UiDialogs.Info(this, "保存失败", r.Message ?? ""); return; }
                    // The avatar is taken from the server's reply, not from the uploaded URL, and
                    // the shared UserDto is updated so other views see it.
                    u.Avatar = r.Data.Avatar;
                    LblStatusBar.Text = "头像已换成图片";
                    ShowContactCard(u);   // ← 重画这张卡片
                };
                avBox.AllowDrop = true;
                avBox.DragOver += (_, ev) =>
                {
                    // Only file drops are accepted. Any other data shows the no-drop cursor.
                    ev.Effects = ev.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                    ev.Handled = true;
                };
                avBox.Drop += async (_, ev) =>
                {
                    // When several files are dropped, only the first is used, and it goes to the
                    // upload as the preset file.
                    var file = (ev.Data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault();
                    if (file == null) return;
                    var url = await PickAdjustAndUploadAsync(this, "拖进来的图当机器人头像", file);
                    if (url == null) return;
                    var r = await App.Api.SetAvatarAsync(u.Id, url);
                    if (!r.Success || r.Data == null) { UiDialogs.Info(this, "保存失败", r.Message ?? ""); return; }
                    u.Avatar = r.Data.Avatar;
                    LblStatusBar.Text = "头像已换成图片";
                    ShowContactCard(u);   // ← 重画这张卡片
                };

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
                row.Children.Add(new TextBlock { Text = "头像：", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextDim") });

                // 「传一张图」按钮：选文件 → 打开调整窗口 → 只上传裁好的那张
                var btnPick = new Button
                {
                    Content = "📷 传一张图", Height = 30, Padding = new Thickness(10, 0, 10, 0),
                    Style = (Style)FindResource("MainBtn"), VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetAutomationId(btnPick, "BtnBotAvatarPick");
                AutomationProperties.SetName(btnPick, "给机器人传一张图当头像");
                btnPick.Click += async (_, _) =>
                {
                    var url = await PickAdjustAndUploadAsync(this, "选图片当机器人头像");
                    if (url == null) return;
                    var r = await App.Api.SetAvatarAsync(u.Id, url);
                    if (!r.Success || r.Data == null) { UiDialogs.Info(this, "保存失败", r.Message ?? ""); return; }
                    u.Avatar = r.Data.Avatar; LblStatusBar.Text = "头像已换成图片";
                    ShowContactCard(u);
                };
                row.Children.Add(btnPick);

                var tb = new TextBox
                {
                    Text = IsImageAvatar(u.Avatar) ? "" : (u.Avatar ?? "").Trim(), Width = 96,
                    FontSize = 14, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(8, 0, 0, 0),
                    FontFamily = new FontFamily("Segoe UI Emoji, Microsoft YaHei UI"),
                    ToolTip = "打一个 emoji（例：📊）或一两个字，打完按回车（或点到别处）就存上了。\n要换成图片：点左边的「📷 传一张图」，或者把图拖进来、Ctrl+V 粘贴 ——选完会让你先拖一拖、调一下大小，点「确定」才上传。\n要清掉头像：点右边的「↩ 清掉」。"
                };
                AutomationProperties.SetAutomationId(tb, "TxtBotAvatarText");
                AutomationProperties.SetName(tb, "机器人头像文字（emoji，输入即保存）");
                // This local is shared by the save function below and by the onAvatarSaved
                // callback, and it is what stops repeat saves.
                var savedText = (u.Avatar ?? "").Trim();          // ← 上一次存下来的内容 —— 没变就不重复保存

                async void SaveBotAvatarText()
                {
                    // Leaving the box and pressing Enter both land here. After a save, savedText
                    // matches the text, so the second trigger sends nothing.
                    var text = (tb.Text ?? "").Trim();
                    if (text == savedText) return;
                    // An empty box over a saved picture avatar is not sent, so simply leaving the
                    // box cannot clear the picture.
                    if (text.Length == 0 && IsImageAvatar(savedText)) return;   // 图片头像在框里显示为空 —— 没动它就别清掉
                    // Any other non-empty or empty text is sent as the avatar value.
                    var r = await App.Api.SetAvatarAsync(u.Id, text);
                    if (!r.Success || r.Data == null) { UiDialogs.Info(this, "保存失败", r.Message ?? ""); return; }
                    savedText = text;
                    u.Avatar = r.Data.Avatar; LblStatusBar.Text = "头像已保存";
                }

                tb.LostFocus += (_, _) => SaveBotAvatarText();    // ← 失去焦点 = 保存（不用找保存按钮）
                tb.PreviewKeyDown += (_, e) => { if (e.Key == Key.Return) SaveBotAvatarText(); }; // ← 回车也存
                // This second handler marks Enter as handled after the save handler has run, so
                // the key goes no further.
                tb.PreviewKeyDown += (_, e) => { if (e.Key == Key.Return) e.Handled = true; };
                row.Children.Add(tb);

                var btnClear = new Button
                {
                    Content = "↩ 清掉", Width = 74, Height = 30, Margin = new Thickness(8, 0, 0, 0),
                    Style = (Style)FindResource("QuickBtn")
                };
                AutomationProperties.SetAutomationId(btnClear, "BtnBotAvatarClear");
                AutomationProperties.SetName(btnClear, "清掉机器人头像");
                btnClear.Click += async (_, _) =>
                {
                    // Called with a null value, this clears the avatar, and the card then falls back
                    // to 🤖. A failed clear is silent and leaves the card as it is.
                    var r = await App.Api.SetAvatarAsync(u.Id, null);
                    if (!r.Success || r.Data == null) return;
                    u.Avatar = r.Data.Avatar; LblStatusBar.Text = "头像已重置";
                    ShowContactCard(u);
                };
                row.Children.Add(btnClear);
                ContactDetailBox.Children.Add(row);

                ContactDetailBox.Children.Add(new TextBlock
                {
                    Text = "换图片：点上面那个头像、或点「📷 传一张图」，也能把图拖进来、或按 Ctrl+V 粘贴 —— 选完图会让你先拖一拖、调一下大小，点「确定」才生效（点「取消」就什么都没发生）。想用 emoji：在中间那个框里打一个（例：📊），打完按回车（或点到别处）就存。想恢复默认的 🤖：点「↩ 清掉」。改它不影响机器人收发消息。",
                    FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
                    Foreground = (Brush)FindResource("TextDim")
                });

                // 【机器人名字】改界面上显示的名字
                var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                nameRow.Children.Add(new TextBlock { Text = "名字：", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextDim") });
                var tbName = new TextBox
                {
                    Text = (u.DisplayName ?? "").Trim(), Width = 120,
                    FontSize = 14, Padding = new Thickness(6, 4, 6, 4),
                    ToolTip = "这是界面上给人看的名字（改它不影响机器人收消息）。\n登录名不动 —— 机器人还是靠登录名认身份。\n同门店不能重名；人不能占用机器人的名字。"
                };
                AutomationProperties.SetAutomationId(tbName, "TxtBotDisplayName");
                AutomationProperties.SetName(tbName, "机器人名字输入框");
                nameRow.Children.Add(tbName);
                // Ctrl+V with a picture on the clipboard, in the avatar box: AvatarNameEditor adjusts,
                // uploads and saves it (ProfileEditState.SaveAvatarAsync), then empties the box.
                // savedText follows the new picture first, so leaving the emptied box does not
                // clear it, and the card is redrawn as after the other picture paths.
                var profile = new ProfileEditState { owner = this, u = u, nameTitle = nameTitle, onAvatarSaved = () => { savedText = (u.Avatar ?? "").Trim(); ShowContactCard(u); return Task.CompletedTask; } };
                // This handler is attached after the two Enter handlers. It gets the value
                // savedText holds at this moment; later updates to the local go through
                // onAvatarSaved.
                tb.PreviewKeyDown += new AvatarNameEditor { tb = tb, savedText = savedText, tbName = tbName, Profile = profile }.OnAvatarPreviewKeyDown;
                var btnName = new Button
                {
                    Content = "保存", Width = 64, Height = 30, Margin = new Thickness(8, 0, 0, 0),
                    Style = (Style)FindResource("QuickBtn")
                };
                AutomationProperties.SetAutomationId(btnName, "BtnSaveBotDisplayName");
                AutomationProperties.SetName(btnName, "保存机器人名字");
                btnName.Click += async (_, _) =>
                {
                    var name = (tbName.Text ?? "").Trim();
                    // An unchanged name sends nothing. A blank name is refused here, and the text
                    // is selected so it can be retyped.
                    if (name == (u.DisplayName ?? "").Trim()) return;
                    if (name.Length == 0) { UiDialogs.Info(this, "保存失败", "名字不能是空的"); tbName.SelectAll(); return; }

                    // Only the display name is sent. The login name is not part of this call.
                    var r = await App.Api.SetDisplayNameAsync(u.Id, name);
                    if (!r.Success || r.Data == null) { UiDialogs.Info(this, "改不了名字", r.Message ?? ""); return; }
                    u.DisplayName = r.Data.DisplayName;                       // ← same 引用：列表里的名字、头部、消息里的名字都跟着换
                    // If the edited user is the signed-in account, Me takes the new name too.
                    if (App.Api.Me != null && App.Api.Me.Id == u.Id) App.Api.Me.DisplayName = r.Data.DisplayName;
                    // A cached entry is reset to the roster avatar, with null becoming "". If the
                    // user is not in the roster, the cached value is kept.
                    if (_avatarsByUser.ContainsKey(u.Id)) _avatarsByUser[u.Id] = _rosterById.TryGetValue(u.Id, out var w) ? (w.Avatar ?? "") : _avatarsByUser[u.Id];
                    LblStatusBar.Text = "机器人名字已改";
                    ShowContactCard(u);     // ← 重画这张卡片
                };
                nameRow.Children.Add(btnName);
                ContactDetailBox.Children.Add(nameRow);
                ContactDetailBox.Children.Add(new TextBlock
                {
                    Text = "改的是界面上显示的名字；机器人的登录名一个字不动，照常收发消息。",
                    FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
                    Foreground = (Brush)FindResource("TextDim")
                });
            }

            // Every bot card starts with the generic approval line. RefreshBotDmTipAsync replaces
            // it once the status comes back.
            if (u.IsBot)
            {
                var tip = new TextBlock
                {
                    Text = "机器人私聊需要主账号批准。", FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 14, 0, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B4690E"))
                };
                var ask = new Button
                {
                    Content = "申请跟它说话", Width = 140, Height = 32, Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Style = (Style)FindResource("QuickBtn")
                };
                ask.Click += async (_, _) => await Api_OnDmDoraemonContactClickedAsync(u);
                ContactDetailBox.Children.Add(tip);
                ContactDetailBox.Children.Add(ask);

                // The status call is not awaited, so the card shows before the tip is updated.
                _ = RefreshBotDmTipAsync(u, tip, ask);   // 拉一次状态
            }
        }

        /// <summary>
        /// 卡片上的「发消息」/「申请跟它说话」：机器人还没批准（我也不是批准人）→ 提交私聊申请；
        /// 否则打开（没有就新建）和他的私聊。
        /// </summary>
        private async Task Api_OnDmDoraemonContactClickedAsync(UserDto u)
        {
            if (u.IsBot)
            {
                // The chat request is filed only when the status call succeeds and shows the user
                // can neither command the bot nor approve it. A failed status call falls through
                // to opening the chat.
                var st = await App.Api.GetBotDmStatusAsync(u.Id);
                if (st.Success && st.Data is { CanCommand: false, IsApprover: false })
                {
                    // The request is sent with a null second argument.
                    var r = await App.Api.RequestBotDmAsync(u.Id, null);
                    // The server message is shown if there is one. Otherwise the text depends on
                    // whether the request succeeded.
                    MessageBox.Show(this, r.Message ?? (r.Success ? "申请已提交" : "没提交成"), "未名云·枢");
                    // Redrawing the card fetches the status again, so the tip and button show the
                    // new request.
                    ShowContactCard(u);   // ← 重画卡片：状态行跟着变
                    return;
                }
            }
            await OpenDirectChatAsync(u);
        }

        /// <summary>和某人的私聊：列表里已有就选中它，没有就新建一个，然后切到消息页。</summary>
        private async Task OpenDirectChatAsync(UserDto u)
        {
            // Direct conversations carry the display names of both people in MemberNames.
            var conv = _allConvs.FirstOrDefault(c => c.Kind == ConversationKind.Direct && c.MemberNames.Contains(u.DisplayName));
            if (conv == null)
            {
                LblStatusBar.Text = $"正在打开和「{u.DisplayName}」的私聊…";
                // A new direct chat takes the display name as its title and the username as its
                // only listed member.
                var r = await App.Api.CreateConversationAsync(u.DisplayName, new List<string> { u.Username }, ConversationKind.Direct);
                if (!r.Success || r.Data == null) { MessageBox.Show(this, r.Message ?? "没打开私聊", "未名云·枢"); return; }
                conv = r.Data;
                // Conversations are reloaded so that _rows contains a row for the new chat before
                // the lookup below.
                await LoadConversationsAsync();
            }
            // The view switches to the message page before the matching row is looked up.
            Nav_Click(NavMsg, new RoutedEventArgs());
            var row = _rows.FirstOrDefault(x => x.Conv?.Id == conv.Id);
            // If no row matches the chat id, the page still switches but nothing is selected.
            if (row != null)
            {
                LstConv.SelectedItem = row;
                LstConv.ScrollIntoView(row);
            }
        }

        /// <summary>把 root 下面整棵逻辑树走一遍（含 root），每个节点交给 visit。</summary>
        private static void Walk(object? root, Action<object> visit)
        {
            // The walk is depth-first and visits a node before its children. Children that are not
            // DependencyObjects, such as plain strings, are visited but not walked into.
            if (root == null) return;
            visit(root);
            if (root is DependencyObject d)
                foreach (var child in LogicalTreeHelper.GetChildren(d)) Walk(child, visit);
        }

        private async Task RefreshBotDmTipAsync(UserDto u, TextBlock tip, Button ask)
        {
            try
            {
                var resp = await App.Api.GetBotDmStatusAsync(u.Id);
                if (!resp.Success || resp.Data == null) return;
                var s = resp.Data;
                // CanCommand is checked first, then IsApprover. Otherwise the server's StatusText
                // is shown with a ⛔ mark.
                tip.Text = s.CanCommand
                    ? "✅ 主账号已批准 —— 可以跟它说话"
                    : (s.IsApprover ? "你是主账号：可以直接跟它说话（别人要你批）。"
                       : "⛔ " + s.StatusText + "（在没批准之前，给它发消息会发不出去）");
                // The request button is hidden for anyone who can already talk to the bot or can
                // approve it.
                ask.Visibility = (s.CanCommand || s.IsApprover) ? Visibility.Collapsed : Visibility.Visible;
                // A request with status "Pending", compared exactly, relabels the button so a
                // second click re-sends the request.
                if (!s.CanCommand && !s.IsApprover && s.Status == "Pending")
                    ask.Content = "重新提交申请";
            }
            catch
            {
                // 状态接口不通 → 联系人卡片保持现状
            }
        }
        #endregion
    }
}
