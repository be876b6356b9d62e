/*
 * Three handlers on the main window build modal dialogs in code rather than in XAML. Group
 * management reads the user's group names once and shows one row per conversation with an editable
 * combo box. Each changed row is written to the server when it loses focus, and the sidebar and
 * group page reload when the dialog closes. Delete confirms the action, calls the server, resets
 * the chat pane if that conversation was open, and drops its cached messages. Settings builds the
 * avatar, title, announcement and member controls, then hands them to a GroupSettingsScope for
 * saving and member handling.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsClipboard = System.Windows.Clipboard;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
    /// <summary>分组管理——列分组 → 指派会话 → SetPrefs("GroupTag", name) 一次</summary>
    private async void BtnManageGroups_Click(object sender, RoutedEventArgs e)
    {
        // The group list is fetched once, when the dialog opens. A failed call or null data gives
        // an empty list, so the dialog still opens and every combo box offers only the ungrouped
        // entry.
        var env = await App.Api.GetGroupsAsync();
        var groups = env.Success && env.Data != null ? env.Data : [];
        var dlg = new Window { Title = "分组管理", Width = 560, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = Brushes.White, ShowInTaskbar = false, FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei") };
        var sp = new DockPanel { Margin = new Thickness(18) };

        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = "分组是「你自己」的 —— 你怎么分，不影响别人。", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#46525F")) });
        // With groups ["A","B"] this reads "你现在有 2 个分组：A、B". The text is built once, so names
        // typed into rows later are not added here.
        head.Children.Add(new TextBlock { Text = $"你现在有 {groups.Count} 个分组：" + (groups.Count == 0 ? "（还没有）" : string.Join("、", groups)), FontSize = 12.5, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
        DockPanel.SetDock(head, Dock.Top);
        sp.Children.Add(head);

        // 底部按钮：关闭
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var btnClose = new Button { Content = "关闭", Width = 90, Height = 34, Style = (Style)FindResource("QuickBtn") };
        btnClose.Click += (_, _) => dlg.Close();
        btns.Children.Add(btnClose);
        // The button bar is docked before the scroll viewer is added. The scroll viewer is the
        // last child, so the DockPanel lets it fill whatever space is left between the header and
        // the buttons.
        DockPanel.SetDock(btns, Dock.Bottom);
        sp.Children.Add(btns);

        // 分组块 + 会话列表
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel();
        // The rows come from _allConvs as it stands when the dialog opens. The list is not rebuilt
        // while the dialog is open, even after a row is saved.
        foreach (var c in _allConvs)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

            var title = new TextBlock
            {
                Text = (c.IsPinned ? "📌 " : "") + (c.IsMuted ? "🔕 " : "") + c.Title,
                FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22303C"))
            };
            Grid.SetColumn(title, 0); row.Children.Add(title);

            // 分组下拉（可选可新建）
            var cb = new ComboBox
            {
                IsEditable = true, FontSize = 12.5, Height = 30
            };
            // The first item stands for "no group". Because the box is editable, a name typed here
            // that is not in the list is sent as a new group.
            cb.Items.Add("（未分组）");
            foreach (var g in groups) cb.Items.Add(g);
            // A null, empty or whitespace-only GroupTag shows the placeholder, so the placeholder
            // check in the handler below treats that conversation as ungrouped.
            cb.Text = string.IsNullOrWhiteSpace(c.GroupTag) ? "（未分组）" : c.GroupTag;   // 初始值 = 当前分组
            Grid.SetColumn(cb, 1); row.Children.Add(cb);

            var conv = c;
            cb.LostFocus += async (_, _) =>
            {
                // The text is trimmed and the placeholder is mapped to "". The result is then
                // compared with the current tag, with null counted as "". Example: tag null and
                // text "（未分组）" gives "" == "", so nothing is sent. Text " 工作 " becomes "工作" and is
                // sent if it differs from the current tag.
                var name = (cb.Text ?? "").Trim();
                if (name == "（未分组）") name = "";
                if (name == (conv.GroupTag ?? "")) return;   // 没变
                // Only the group-name argument is filled. An empty string means the conversation
                // is taken out of any group.
                var env2 = await App.Api.SetPrefsAsync(conv.Id, null, name, null);
                // The local conversation is updated only after the server accepts the change. An
                // empty name is stored back as null, which the comparison above relies on. On
                // failure nothing changes locally and the typed text stays in the box.
                if (env2.Success) { conv.GroupTag = name.Length == 0 ? null : name; LblStatusBar.Text = $"「{conv.Title}」→ " + (name.Length == 0 ? "未分组" : name); }
            };

            stack.Children.Add(row);
        }
        scroll.Content = stack;
        sp.Children.Add(scroll);

        dlg.Content = sp;
        dlg.Closed += async (_, _) => { await LoadConversationsAsync(); await LoadGroupsPageAsync(); };   // 关掉弹窗 → 侧边栏和分组页的数目立刻反映新分组
        dlg.ShowDialog();
    }

    /// <summary>
    /// Removes the selected conversation from this user's list. The confirmation text explains that
    /// the server deletes the conversation or makes the user leave it, depending on who created it.
    /// </summary>
    private async void ConvDelete_Click(object sender, RoutedEventArgs e)
    {
        // Returns quietly when Sel() gives nothing or its result has no conversation.
        var sel = Sel();
        if (sel?.Conv is null) return;
        var c = sel.Conv.Raw;
        // Only an explicit OK continues. Cancel or closing the message box leaves everything
        // untouched.
        if (System.Windows.MessageBox.Show(
            $"要处理「{c.Title}」吗？\n\n· 你自己建的 → 会话会被删掉（消息还留在库里，以后能恢复）\n· 别人建的   → 你从里面退出，会话对其他人还在",
            "dormero·枢", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        var env = await App.Api.DeleteConversationAsync(c.Id);
        // On failure the server's message, or a fallback, is shown, and no local state is touched.
        if (!env.Success) { System.Windows.MessageBox.Show(env.Message ?? "没成功", "dormero·枢"); return; }
        // The chat pane is reset only when the removed conversation is the one currently open.
        // Setting the id to 0 marks "nothing selected", which ConvSettings_Click checks for.
        if (_currentConvId == c.Id)
        {
            _currentConvId = 0; MsgPanel.Children.Clear(); _rxHosts.Clear();
            SetRich(LblConvTitle, "（请选择左边一个会话）"); LblConvSub.Text = "";
            BtnMembers.Visibility = System.Windows.Visibility.Collapsed;
            ShowAnnouncement(null);
            // 清空大头像显示区
            HeadAvatarImg.Visibility = System.Windows.Visibility.Collapsed;
            HeadAvatarText.Visibility = System.Windows.Visibility.Visible;
            HeadAvatarText.Text = "";
        }
        // Cached messages for this id are dropped whether or not the conversation was open. The
        // list is then reloaded so the removed entry disappears.
        _msgs.Remove(c.Id);
        await LoadConversationsAsync();
        // The status bar prefers the server's message and falls back to a fixed text.
        LblStatusBar.Text = env.Message ?? "已处理";
    }

    /// <summary>设置——会话设置面板（群头像 + MemberList + GroupConfig 合一）</summary>
    private void ConvSettings_Click(object sender, RoutedEventArgs e)
    {
        // An id of 0 means no conversation is open.
        if (_currentConvId == 0) { System.Windows.MessageBox.Show("先选一个会话", "dormero·枢"); return; }
        // If the open id is no longer in _allConvs, the method returns without showing anything.
        var conv = _allConvs.FirstOrDefault(x => x.Id == _currentConvId);
        if (conv is null) return;
        var dlg = new Window { Title = "群设置", Width = 500, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = Brushes.White, ShowInTaskbar = false, FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei") };
        // The dialog's state lives in a GroupSettingsScope, whose handlers
        // (MainWindow.GroupSettingsScopes.cs) save the group, add members and list them with the
        // admin, owner and remove buttons.
        var s = new GroupSettingsScope { window = this, c = conv, dlg = dlg };
        var sp = new DockPanel { Margin = new Thickness(22) };

        // ── 第一块：群头像（上传图片 / 纯色＋首字 两选一）
        var avRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        var avBox = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF2F6")), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "点一下换群头像（传一张图）" };
        var avGrid = new Grid();
        var avText = new TextBlock { FontSize = 30, FontFamily = new FontFamily("Segoe UI Emoji, Microsoft YaHei UI"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var avImg = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
        var avEmoji = new Image { Width = 56, Height = 56, Stretch = System.Windows.Media.Stretch.Uniform, Visibility = System.Windows.Visibility.Collapsed };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(avEmoji, System.Windows.Media.BitmapScalingMode.HighQuality);
        avGrid.Children.Add(avText); avGrid.Children.Add(avImg); avGrid.Children.Add(avEmoji);
        avBox.Child = avGrid;
        avRow.Children.Add(avBox);

        // An emoji-style avatar is not carried into s.uploadedAvatar, which then starts as "". Any
        // other stored value is kept, and null becomes "".
        s.uploadedAvatar = IsEmojiAvatar(conv.Avatar) ? "" : (conv.Avatar ?? "");
        // Redraws the preview from s.uploadedAvatar and the conversation's stored title. It is
        // called again after every avatar change, so edits to the title box do not affect the
        // preview.
        void RefreshAvPreview() { TryFillGroupAvatar(avBox, avImg, avText, s.uploadedAvatar, conv.Title ?? ""); }
        RefreshAvPreview();

        var avCol = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        avCol.Children.Add(new TextBlock { Text = conv.Kind == ConversationKind.Group ? "群名称" : "会话名称", FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
        var tbTitle = new TextBox { Text = conv.Title, FontSize = 15, Width = 330, Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(8, 6, 8, 6) };
        avCol.Children.Add(tbTitle);
        avCol.Children.Add(new TextBlock { Text = "头像：上传一张图；不传就用「群名首字＋自动配色」", FontSize = 11.5, Margin = new Thickness(0, 8, 0, 4), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
        var btnUpload = new Button { Content = "上传图片", FontSize = 12.5, Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Style = (Style)FindResource("QuickBtn"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "选一张图当群头像（点保存后才生效）"};
        System.Windows.Automation.AutomationProperties.SetAutomationId(btnUpload, "BtnGroupAvatarUpload");
        System.Windows.Automation.AutomationProperties.SetName(btnUpload, "上传群头像图片");
        btnUpload.Click += async (_, _) =>
        {
            // The filter offers common image types, but the "全部文件" choice lets any file through to
            // the size check and upload.
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择群头像图片", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.webp|全部文件|*.*" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The read and the upload both sit inside the try, so any exception from either
                // shows the same "读图片失败" message.
                var bytes = System.IO.File.ReadAllBytes(dialog.FileName);
                // The limit is checked on the raw file: 600 * 1024 = 614,400 bytes.
                if (bytes.Length > 600 * 1024) { System.Windows.MessageBox.Show("图片太大啦（超过 600KB），换一张小点的吧", "dormero·枢"); return; }
                // The picture is uploaded now and its file URL becomes the avatar; the avatar
                // itself only goes to the server when Save is clicked.
                var up = await App.Api.UploadAsync(dialog.FileName);
                if (!up.Success || up.Data == null) { System.Windows.MessageBox.Show(up.Message ?? "上传失败", "dormero·枢"); return; }
                // Only a successful upload replaces the pending avatar. After a failure the
                // previous value and its preview stay as they were.
                s.uploadedAvatar = up.Data.Url;
                RefreshAvPreview();
            }
            catch { System.Windows.MessageBox.Show("读图片失败，选别的图试一下", "dormero·枢"); }
        };
        avCol.Children.Add(btnUpload);

        var btnAutoAvatar = new Button { Content = "用纯色＋首字", FontSize = 12.5, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Style = (Style)FindResource("QuickBtn"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "不用图片，按群名自动给一个颜色 + 首字" };
        System.Windows.Automation.AutomationProperties.SetAutomationId(btnAutoAvatar, "BtnGroupAvatarAuto");
        // Opens the colour + text editor (its 「自动判断」 gives back the name-initial style). The
        // editor saves the avatar itself and hands the value back in s.uploadedAvatar.
        btnAutoAvatar.Click += (_, _) => { OpenGroupAvatarEditor(s); RefreshAvPreview(); };
        avCol.Children.Add(btnAutoAvatar);

        avRow.Children.Add(avCol);
        DockPanel.SetDock(avRow, Dock.Top);
        sp.Children.Add(avRow);

        // 头像放大：点击弹大图
        avBox.MouseLeftButtonUp += (_, _) =>
        {
            var full = s.uploadedAvatar;
            // The enlarged view opens only for a non-empty, non-emoji avatar. Clicking an auto or
            // emoji avatar does nothing.
            if (full is { Length: > 0 } && !IsEmojiAvatar(full))
            {
                var viewer = new Window { Title = conv.Title + " — 头像", Width = 420, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = dlg, Background = Brushes.Black, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
                // The viewer reuses the image source already loaded into the preview instead of
                // loading the file again.
                var avImg2 = new Image { Source = avImg.Source, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(10) };
                viewer.Content = avImg2;
                // Clicking the enlarged image closes the viewer.
                avImg2.MouseLeftButtonUp += (_, _) => viewer.Close();
                viewer.ShowDialog();
            }
        };

        // ── 底部按钮 + 保存结果行
        var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        // Cancel just closes the dialog. Title and announcement edits are discarded because
        // nothing is sent until Save is clicked.
        var cancelBtn = new Button { Content = "取消", Width = 84, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
        var save = new Button { Content = "保存", Width = 100, Height = 34, Style = (Style)FindResource("MainBtn") };
        bottom.Children.Add(cancelBtn); bottom.Children.Add(save);
        DockPanel.SetDock(bottom, Dock.Bottom);
        sp.Children.Add(bottom);

        var saveStatus = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0), Visibility = System.Windows.Visibility.Collapsed, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675")) };
        var statusRow = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F7F9FB")), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3E8EE")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 8, 0, 0), Visibility = System.Windows.Visibility.Collapsed, Child = saveStatus };
        // Both the button bar and this row dock to the bottom. The DockPanel places the
        // first-added bottom child lowest, so the status row sits just above the buttons.
        DockPanel.SetDock(statusRow, Dock.Bottom);
        sp.Children.Add(statusRow);

        // ── 中间滚动区：公告 + MemberList
        var midScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var midStack = new StackPanel();

        midStack.Children.Add(new TextBlock { Text = "群公告（显示在聊天区顶上，留空 = 不显示）", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 5), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#46525F")) });
        // A conversation with no announcement starts with an empty box. Leaving it empty means no
        // announcement is shown, as the label says.
        var tbAnn = new TextBox { Text = conv.Announcement ?? "", FontSize = 13, Height = 110, Padding = new Thickness(8, 6, 8, 6), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        midStack.Children.Add(tbAnn);

        // ── 成员列表
        midStack.Children.Add(new TextBlock { Text = $"群成员（{conv.MemberCount} 人）", FontSize = 12.5, Margin = new Thickness(0, 16, 0, 5), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#46525F")) });
        var memberBox = new StackPanel();
        midStack.Children.Add(memberBox);

        var addMemberBtn = new Button { Content = "＋ 加人进群", Style = (Style)FindResource("QuickBtn"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        midStack.Children.Add(addMemberBtn);

        midStack.Children.Add(new TextBlock { Text = "提示：群主能改群资料、指派管理员、移除成员（包括机器人）；管理员能改群资料、移除成员。", FontSize = 11, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });

        midScroll.Content = midStack;
        sp.Children.Add(midScroll);

        // The scope receives its controls before any handler is wired and before the member load
        // starts, because those handlers read these fields.
        s.save = save; s.saveStatus = saveStatus; s.statusRow = statusRow;
        s.tbTitle = tbTitle; s.tbAnn = tbAnn; s.memberBox = memberBox;
        cancelBtn.Click += (_, _) => dlg.Close();
        // 保存 → 走服务端 GroupConfigUpdate（Name / Avatar / Announcement）
        save.Click += s.OnSaveClick;
        addMemberBtn.Click += s.OnAddMembersClick;
        // The member rows fill in once the list arrives; the dialog opens at once.
        _ = s.ReloadMembersAsync();
        dlg.Content = sp;
        // ShowDialog blocks until the dialog closes, while the member list keeps filling in as the
        // load completes.
        dlg.ShowDialog();
    }
}
