/*
 * Builds the group member list, @-mention picking and reply strip of the chat window, and loads a
 * conversation's first page of messages. Typing runs TxtInput_TextChanged, which opens the picker;
 * InsertMention rewrites the text and adds a pending chip, and ResolveMentions later turns @names
 * in the text back into user ids. The maps _nameToId, _nameToIds and _idToUsername are filled by
 * LoadNameMapAsync and read by the picker, the resolver and NameHitsMe. The self-test methods run
 * the real helpers on sample data and return one line of PASS or FAIL results.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
    /// <summary>
    /// Checks CanReEdit on four recalled messages as user 48, then searches the recall tombstone's
    /// visual tree for a 重新编辑 button. Drafts are kept for ids 9101 and 9103, so 9104 is the
    /// own-text case with no kept draft. The result ends in PASS only if every case and the button
    /// search succeed.
    /// </summary>
    internal string ReEditSelfTest()
    {
        var ok = true;
        var sb = new System.Text.StringBuilder();
        // Each check folds its outcome into ok with &=, so one failure makes the whole run fail.
        void Check(string label, MessageDto m, bool want)
        {
            var got = CanReEdit(m, 48);
            var pass = got == want;
            ok &= pass;
            sb.Append($"{label}={got}(want {want}) {(pass ? "PASS" : "FAIL")}; ");
        }
        bool found = false;
        // Depth-first walk over all visual descendants; found becomes true on the first matching
        // button and stays true.
        void Walk(DependencyObject n)
        {
            if (n is Button b && b.Content as string == "重新编辑") found = true;
            int cc = VisualChildCount(n);
            for (int i = 0; i < cc; i++) Walk(VisualChildAt(n, i));
        }
        var own = new MessageDto { Id = 9101, SenderUserId = 48, Kind = MessageKind.Text, IsRecalled = true, Content = "" };
        var other = new MessageDto { Id = 9102, SenderUserId = 99, Kind = MessageKind.Text, IsRecalled = true, Content = "" };
        var image = new MessageDto { Id = 9103, SenderUserId = 48, Kind = MessageKind.Image, IsRecalled = true, Content = "" };
        var noKept = new MessageDto { Id = 9104, SenderUserId = 48, Kind = MessageKind.Text, IsRecalled = true, Content = "" };
        _myRecalledDrafts[9101] = "刚才那段话";
        _myRecalledDrafts[9103] = "x"; // 图片有留底也不应出按钮
        Check("自己的文字+有原文", own, true);
        Check("别人撤回的", other, false);
        Check("自己的图片", image, false);
        Check("自己的文字但没原文", noKept, false);
        // The four checks above pass 48 to CanReEdit directly; this value is set before the
        // tombstone is built.
        SelfUserIdForTest = 48;
        var tombstone = RecallTombstone(own);
        found = false;
        Walk(tombstone);
        ok &= found;
        sb.Append($"墓碑上有「重新编辑」={found}");
        // Adding a StringBuilder to a string uses its ToString, so this returns the accumulated
        // log plus the overall verdict.
        return sb + (ok ? " => PASS" : " => FAIL");
    }

    /// <summary>
    /// With an empty roster, user 777 is unknown; the test expects the badge 跨店成员 and IsOutOfStore
    /// to be true for such a user.
    /// </summary>
    internal string StoreBadgeSelfTest()
    {
        var roster = new Dictionary<int, UserDto>();
        var me = new UserDto { Id = 48, DisplayName = "李华", StoreId = 2 };
        var stranger = StoreBadgeOfUserId(777, me, roster);
        var outside = IsOutOfStore(777, me, roster);
        var ok = stranger == "跨店成员" && outside;
        return $"陌生人徽标='{stranger}'(want 跨店成员) 算跨店={outside} {(ok ? "PASS" : "FAIL")} => {(ok ? "PASS" : "FAIL")}";
    }

    /// <summary>
    /// Checks IsVoiceName on five names, including an upper-case .MP3 extension, then builds a File
    /// message whose Content is a serialized FileRefPayload for a .wav and looks for a ▶ button in
    /// its bubble.
    /// </summary>
    internal string VoiceSelfTest()
    {
        var ok = true;
        var sb = new System.Text.StringBuilder();
        void Check(string label, string name, bool want)
        {
            var got = IsVoiceName(name);
            var pass = got == want;
            ok &= pass;
            sb.Append($"{label}={got}(want {want}) {(pass ? "PASS" : "FAIL")}; ");
        }
        bool found = false;
        void Walk(DependencyObject n)
        {
            if (n is Button b && b.Content as string == "▶") found = true;
            int cc = VisualChildCount(n);
            for (int i = 0; i < cc; i++) Walk(VisualChildAt(n, i));
        }
        Check("wav", "语音-1.wav", true);
        Check("MP3大写", "v.MP3", true);
        Check("m4a", "x.m4a", true);
        Check("txt", "记录.txt", false);
        Check("png", "图.png", false);
        var msg = new MessageDto
        {
            Id = 9301,
            ConversationId = 104,
            SenderUserId = 48,
            SenderName = "李华",
            Kind = MessageKind.File,
            Content = System.Text.Json.JsonSerializer.Serialize(new FileRefPayload
            {
                FileId = 9301,
                Name = "语音-1.wav",
                Size = 48000,
                Url = "/api/files/9301"
            }),
            CreatedAt = DateTime.Now
        };
        // The bubble comes from Bubble, the same builder used for other messages in this file, and
        // is walked for the play button.
        var bubble = Bubble(msg);
        found = false;
        Walk(bubble);
        ok &= found;
        sb.Append($"语音气泡有播放键={found}");
        return sb + (ok ? " => PASS" : " => FAIL");
    }

}

public partial class MainWindow
{
    /// <summary>
    /// Saves c as _currentConv, which BtnMembers_Click reads, and shows the members button only for
    /// groups. The count prefers MemberCount and falls back to the number of MemberNames when it is
    /// zero or less; e.g. MemberCount 0 with 5 names shows 5.
    /// </summary>
    private void UpdateMembersEntry(ConversationDto c)
    {
        _currentConv = c;
        BtnMembers.Visibility = c.Kind == ConversationKind.Group ? Visibility.Visible : Visibility.Collapsed;
        if (c.Kind != ConversationKind.Group) return;
        var n = c.MemberCount > 0 ? c.MemberCount : c.MemberNames.Count;
        BtnMembers.Content = $"👥 {n} 人";
        BtnMembers.ToolTip = $"点一下看群里这 {n} 个人";
    }

    /// <summary>
    /// Opens a modal member list for _currentConv. Any exception or unsuccessful response leaves
    /// members null, and the dialog then lists the plain names carried by the conversation instead
    /// of rows with avatars and badges.
    /// </summary>
    private async void BtnMembers_Click(object sender, RoutedEventArgs e)
    {
        var c = _currentConv;
        if (c == null) { LblStatusBar.Text = "先选一个群"; return; }

        // 真实成员清单（后端权威）；拉不到就退回会话侧栏自带的昵称列表
        List<ConversationMemberDto>? members = null;
        try
        {
            // Runs before the member fetch because the badge and out-of-store checks below read
            // _rosterById.
            await EnsureRosterAsync(force: false);
            var r = await App.Api.GetMembersAsync(c.Id);
            if (r.Success && r.Data != null) members = r.Data;
        }
        catch { }

        // The count sets the dialog height: 150 plus 40 per row, capped at 560; e.g. 5 members
        // give 350, and 11 or more reach the cap.
        var count = members?.Count ?? c.MemberNames.Count;
        var win = new Window
        {
            Title = c.Title + " · 群成员",
            Width = 380,
            Height = Math.Min(560, 150 + count * 40),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            ShowInTaskbar = false,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei"),
        };
        var dock = new DockPanel { Margin = new Thickness(16) };
        var title = new TextBlock
        {
            Text = $"群成员（{c.MemberCount} 人）",
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10),
            Foreground = (Brush)FindResource("TextMain")
        };
        DockPanel.SetDock(title, Dock.Top);
        dock.Children.Add(title);

        var lb = new ListBox { BorderThickness = new Thickness(0), FontSize = 13.5 };
        if (members == null)
        {
            foreach (var m in c.MemberNames) lb.Items.Add(m);   // 旧服务端没有清单时退回这个
        }
        else
        {
            foreach (var m in members)
            {
                // Out-of-store members get a red badge and the OutOfStoreTip tooltip; others get a
                // grey badge with no tooltip.
                var oos = IsOutOfStore(m.UserId, App.Api.Me, _rosterById);
                var storeBadge = StoreBadgeOfUserId(m.UserId, App.Api.Me, _rosterById);
                // 一排：头像 | 名字 + 身份标签（跨店红色）
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Bots get a robot prefix on the name as well as in the avatar cell when they have
                // no avatar.
                var av = MemberAvatarCell(m.UserId, m.Avatar, m.DisplayName, m.IsBot);
                Grid.SetColumn(av, 0);
                row.Children.Add(av);
                var textCol = new StackPanel { Margin = new Thickness(0, 1, 0, 1), VerticalAlignment = VerticalAlignment.Center };
                textCol.Children.Add(new TextBlock
                {
                    Text = (m.IsBot ? "🤖 " : "") + m.DisplayName, FontSize = 13.5
                });
                textCol.Children.Add(new TextBlock
                {
                    Text = storeBadge, FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0),
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)ColorConverter.ConvertFromString(oos ? "#B4232A" : "#8B97A5")),
                    ToolTip = oos ? OutOfStoreTip : null
                });
                Grid.SetColumn(textCol, 1);
                row.Children.Add(textCol);
                lb.Items.Add(row);
            }
        }
        dock.Children.Add(lb);
        win.Content = dock;
        // ShowDialog blocks until the dialog closes; Owner and CenterOwner keep it centred over
        // the main window.
        win.ShowDialog();
    }

    // 成员列表里的一格：40px 圆角方块头像；文字头像直接显示，图片头像异步加载，没有头像退回首字（机器人显示 🤖）
    private UIElement MemberAvatarCell(int userId, string? avatar, string name, bool isBot)
    {
        // The fallback text and the image share one grid cell, with the image added last so it
        // draws on top; the image starts collapsed.
        var box = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Background = (Brush)FindResource("SideAvatar"),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var grid = new Grid();
        // 兜底首字（无头像 / 旧包）
        var initial = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(avatar) && isBot ? "🤖" : TitleInitial(name),
            FontSize = 15, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Microsoft YaHei UI"),
            Foreground = (Brush)FindResource("SideFg"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A non-blank avatar that IsImageAvatar rejects is itself shown as text, replacing the
        // initial.
        if (!string.IsNullOrWhiteSpace(avatar) && !IsImageAvatar(avatar)) initial.Text = avatar;
        grid.Children.Add(initial);
        // 头像图
        var img = new Image
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Visibility = Visibility.Collapsed,
            Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 40, 40), 10, 10)
        };
        grid.Children.Add(img);
        box.Child = grid;
        // Only image avatars start a load, keyed by AvatarSignature of the user id and avatar. The
        // call is not awaited, so the cell is returned at once.
        if (IsImageAvatar(avatar)) LoadAvatarAsync(avatar, img, AvatarSignature(userId, avatar));
        return box;
    }

    /// <summary>群公告条——有内容就亮，没内容就藏。</summary>
    private void ShowAnnouncement(string? text)
    {
        // Whitespace-only text counts as no announcement and hides the bar.
        if (string.IsNullOrWhiteSpace(text)) { AnnBar.Visibility = Visibility.Collapsed; return; }
        SetRich(AnnText, text);
        AnnBar.Visibility = Visibility.Visible;
    }

    // 占位提示跟随 Enter 设置
    private void UpdateInputHint()
    {
        // The hint is visible only while the box is empty, and its wording is rebuilt from
        // App.Ui.EnterToSend on every call.
        LblInputHint.Visibility = string.IsNullOrEmpty(TxtInput.Text) ? Visibility.Visible : Visibility.Collapsed;
        // 截图 Ctrl+V 直发的可见提示
        LblInputHint.Text = App.Ui.EnterToSend
            ? "输入消息…（回车发送，Shift+回车换行；截图 Ctrl+V 直接发）"
            : "输入消息…（Ctrl+回车发送；截图 Ctrl+V 直接发）";
    }

    // ---------- @ 选人 ----------
    // 输入框按 TextChanged 走——按键、Backspace 删光都触发这里。
    // 光标前紧贴的 @ 且（行首或前面是空格）才弹选人框。
    private void TxtInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateInputHint();
        var txt = TxtInput.Text ?? "";
        int caret = TxtInput.CaretIndex;
        // Opens the picker only when the character just before the caret is @ and that @ starts
        // the text or follows whitespace; e.g. "hi @" with the caret at 4 opens it, "a@" does not.
        // The caret <= txt.Length test guards the index. Any other change closes an open picker.
        if (caret > 0 && caret <= txt.Length && txt[caret - 1] == '@' &&
            (caret == 1 || char.IsWhiteSpace(txt[caret - 2])))
            ShowMentionPicker();
        else if (MentionPopup.IsOpen) MentionPopup.IsOpen = false;
    }

    /// <summary>筛当前会话成员（排除自己），选一个就插进输入框。</summary>
    private void ShowMentionPicker()
    {
        // 当前会话成员——MemberNames 里是显示名
        var conv = _allConvs.FirstOrDefault(x => x.Id == _currentConvId);
        // With no matching conversation the popup is left as it was.
        if (conv is null) return;
        var me = App.Api.Me;
        MentionList.Items.Clear();
        var rows = new List<MentionRow>();
        // Without a signed-in user, myId is 0 and the display-name comparison below uses null.
        int myId = me?.Id ?? 0;
        foreach (var name in conv.MemberNames)
        {
            // 显示名只对应一个人（或没登记）就直接用显示名
            var ids = _nameToIds.TryGetValue(name, out var l) ? l : new List<int>();
            // A name with zero or one registered id yields one row whose token is the display
            // name. With one id the row is skipped if that id is mine; with none it is skipped if
            // the name equals my display name, and the row's Id is 0.
            if (ids.Count <= 1)
            {
                int id1 = ids.Count == 1 ? ids[0] : 0;
                if (id1 != 0) { if (id1 == myId) continue; }
                else if (name == me?.DisplayName) continue;
                rows.Add(new MentionRow { Label = name, Token = name, Id = id1 });
                continue;
            }
            // 同名的几个人——按用户名区分，没有用户名就用 #id
            foreach (var id in ids)
            {
                if (id == myId) continue;
                // A shared display name yields one row per id other than mine, tokened by username
                // or by #id when none is known; e.g. a user with username lee and another with id
                // 7 and no username give tokens lee and #7.
                var tag = _idToUsername.TryGetValue(id, out var un) && !string.IsNullOrWhiteSpace(un) ? un : $"#{id}";
                rows.Add(new MentionRow { Label = $"{name}（@{tag}）", Token = tag, Id = id });
            }
        }
        // 按 Token + Id 去重
        rows = rows.GroupBy(r => r.Token + "|" + r.Id).Select(g => g.First()).ToList();
        // If every member was filtered out, the popup stays closed or as it was.
        if (rows.Count == 0) return;
        foreach (var r in rows) MentionList.Items.Add(r);
        // The first row is preselected so InsertMention has a selection without a click.
        MentionList.SelectedIndex = 0;
        MentionPopup.IsOpen = true;
    }

    private void MentionList_MouseDoubleClick(object? sender, MouseButtonEventArgs e) => InsertMention();

    private void InsertMention()
    {
        if (MentionList.SelectedItem is not MentionRow row) return;
        // 光标前必须还是那个 @，否则选人框已失效，直接收掉
        var txt = TxtInput.Text ?? "";
        var at = TxtInput.CaretIndex;
        if (at <= 0 || at > txt.Length || txt[at - 1] != '@') { MentionPopup.IsOpen = false; return; }
        // Replaces the @ before the caret with @token and a space, keeping the text after the
        // caret; e.g. "hi @x" with the caret at 4 and token lee becomes "hi @lee x", and the caret
        // moves to 4+3+1=8, just after the space.
        var ins = txt.Substring(0, at - 1) + "@" + row.Token + " " + txt[at..];
        TxtInput.Text = ins;
        TxtInput.CaretIndex = at + row.Token.Length + 1;
        MentionPopup.IsOpen = false;
        // 选中的人登记为待 @ 芯片（按 Id 去重）
        if (row.Id > 0 && _pendingMentions.All(x => x.Item2 != row.Id)) { _pendingMentions.Add((row.Token, row.Id)); RenderMentionChips(); }
        TxtInput.Focus();
    }

    /// <summary>刷「待 @ 的人」芯片条：点芯片把人拿掉，同时删掉输入框里的 @名</summary>
    private void RenderMentionChips()
    {
        MentionChips.Children.Clear();
        if (_pendingMentions.Count == 0) { MentionStrip.Visibility = Visibility.Collapsed; return; }
        foreach (var (label, id) in _pendingMentions.ToList())
        {
            var chip = new Button
            {
                Content = "@" + label + "  ✕",
                FontSize = 11.5,
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#E4F0FB")!,
                BorderBrush = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#B9D6F2")!,
                Foreground = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#1A73E8")!,
                ToolTip = "点一下取消 @ 他"
            };
            chip.Template = MakeChipTemplate();
            // These copies are what each chip's click handler captures.
            var tokenCopy = label; var idCopy = id;
            chip.Click += (_, _) =>
            {
                // Removing a chip drops every pending entry with that id, deletes every "@token "
                // and then every bare "@token" from the input, and redraws the strip.
                _pendingMentions.RemoveAll(x => x.Item2 == idCopy);
                TxtInput.Text = (TxtInput.Text ?? "").Replace("@" + tokenCopy + " ", "").Replace("@" + tokenCopy, "");
                RenderMentionChips();
            };
            MentionChips.Children.Add(chip);
        }
        MentionStrip.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds in code a Button template of one Border with radius 11 whose background, border brush
    /// and padding are template-bound to the button, with its content centred; each chip gets a new
    /// template.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate MakeChipTemplate()
    {
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        var t = new ControlTemplate(typeof(Button));
        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// Text messages get their @ tags normalized and flattened for the preview; other kinds use
    /// PreviewText, and both are cut to 60 by Trunc.
    /// </summary>
    private void SetReplyTo(MessageDto m)
    {
        _replyTo = m;
        ReplyWho.Text = m.SenderName;
        var preview = m.Kind == MessageKind.Text ? Flatten(NormalizeAtTags(m.Content ?? "")) : PreviewText(m);
        ReplyPreview.Text = Trunc(preview, 60);
        ReplyStrip.Visibility = Visibility.Visible;
        TxtInput.Focus();
    }

    /// <summary>
    /// Exposes the search-row text with @ tag normalization switchable; this text also drops every
    /// ** marker.
    /// </summary>
    internal static string SearchRowTextForTest(MessageDto m, bool normalize) =>
        (normalize ? Flatten(NormalizeAtTags(m.Content ?? "")) : Flatten(m.Content)).Replace("**", "");

    /// <summary>
    /// Same switch as above for the reply preview, cut to 60 like SetReplyTo.
    /// </summary>
    internal static string ReplyPreviewTextForTest(MessageDto m, bool normalize) =>
        Trunc(normalize ? Flatten(NormalizeAtTags(m.Content ?? "")) : Flatten(m.Content), 60);

    internal void SetReplyToForTest(MessageDto m) => SetReplyTo(m);
    internal string ReplyPreviewTextActual => ReplyPreview.Text;
    internal bool ReplyStripVisible => ReplyStrip.Visibility == Visibility.Visible;

    /// <summary>自测入口：用同一个构造造出搜索面板的一行，供检查高亮和摘要。</summary>
    internal ListBoxItem BuildSearchResultRowForTest(MessageDto m, string keyword) =>
        BuildSearchResultRow(m, keyword);

    /// <summary>
    /// Only the reply target and strip are cleared; the input text is left as typed.
    /// </summary>
    private void BtnCancelReply_Click(object sender, RoutedEventArgs e)
    {
        _replyTo = null;
        ReplyStrip.Visibility = Visibility.Collapsed;
    }

    // ---------- 整理 @ → 召的 UserId 列表 ----------
    // 兜底：文本里出现 @名 且这个名字是自己人 → 召他。
    private List<int> ResolveMentions(string text)
    {
        // Usernames are matched first, over every user in _idToUsername, not only this
        // conversation's members. Display names from the conversation add an id only when exactly
        // one user has that name; names missing from _nameToIds fall back to _nameToId. Matching
        // uses Contains, and ids keep first-found order without duplicates.
        var conv = _allConvs.FirstOrDefault(x => x.Id == _currentConvId);
        if (conv is null) return new();
        var ids = new List<int>();
        // 用户名（@xiaoliu）
        foreach (var (uid, uname) in _idToUsername) if (text.Contains("@" + uname) && !ids.Contains(uid)) ids.Add(uid);
        // 显示名（@中文名）
        foreach (var member in conv.MemberNames.Distinct())
        {
            if (!text.Contains("@" + member)) continue;
            // 显示名唯一对应一个 id 才召（同名会撞）；没登记的退到旧的 _nameToId
            var hit = _nameToIds.TryGetValue(member, out var l) ? l : new List<int>();
            if (hit.Count == 1 && !ids.Contains(hit[0])) ids.Add(hit[0]);
            else if (hit.Count == 0 && _nameToId.TryGetValue(member, out var uid) && !ids.Contains(uid)) ids.Add(uid);
        }
        return ids;
    }

    /// <summary>
    /// For a name in _nameToIds the answer is whether my id is among its ids, so a shared name
    /// counts as me if any holder is me; otherwise the single-id map decides.
    /// </summary>
    private bool NameHitsMe(string name, int myId)
    {
        // 数据库按用户 id 登记过：同名多组先排除掉「名字相同但不是我」的那批
        if (_nameToIds.TryGetValue(name, out var ids)) return ids.Contains(myId);
        return _nameToId.TryGetValue(name, out var u) && u == myId;
    }

    /// <summary>拉全部用户，建显示名 ↔ UserId、UserId → 用户名的映射，@ 人时用。</summary>
    private async Task LoadNameMapAsync()
    {
        // A failed fetch keeps the old maps; a successful one rebuilds all three. _nameToId keeps
        // the last user listed for a name, _nameToIds every distinct id, and _idToUsername only
        // non-blank usernames.
        var res = await App.Api.GetUsersAsync();
        if (!res.Success || res.Data is null) return;
        _nameToId.Clear(); _nameToIds.Clear(); _idToUsername.Clear();
        foreach (var u in res.Data)
        {
            _nameToId[u.DisplayName] = u.Id;
            if (!_nameToIds.TryGetValue(u.DisplayName, out var l)) _nameToIds[u.DisplayName] = l = new List<int>();
            if (!l.Contains(u.Id)) l.Add(u.Id);
            if (!string.IsNullOrWhiteSpace(u.Username)) _idToUsername[u.Id] = u.Username;
        }
    }

    /// <summary>加载当前会话最近 50 条消息并渲染首屏；还有更早的就亮出「加载更多」。</summary>
    private async Task LoadMessagesAsync(long convId)
    {
        // Clears the panel, multi-select state and reaction hosts before the request, so an old
        // conversation's rows are gone even if the request fails.
        MsgPanel.Children.Clear();
        // 换会话时收起多选条
        _multiSelect = false; _multiSelIds.Clear(); MultiBar.Visibility = Visibility.Collapsed;
        _rxHosts.Clear();   // 消息面板清空了，宿主引用一起清
        if (!_msgs.ContainsKey(convId)) _msgs[convId] = new();
        // The stopwatch is captured before awaiting so all timing logs here refer to the click
        // that started this load.
        var clickSw = _convClickWatch;          // 先抓住引用——等待期间切会话会覆盖 _convClickWatch
        var reqSw = System.Diagnostics.Stopwatch.StartNew();
        ClickConvLog($"  ③开始请求消息 conv={convId} 距点击={clickSw?.ElapsedMilliseconds ?? 0}ms");
        // Asks for the latest 50 messages with both cursor arguments null.
        var res = await App.Api.GetMessagesAsync(convId, null, null, 50);
        reqSw.Stop();
        ClickConvLog($"  ③响应回来 conv={convId} 请求耗时={reqSw.ElapsedMilliseconds}ms 距点击={clickSw?.ElapsedMilliseconds ?? 0}ms success={res.Success} 条数={res.Data?.Items?.Count ?? 0}");
        // If the user switched conversations during the request, the response is dropped so it
        // cannot paint over the newer one.
        if (_currentConvId != convId) return;
        if (!res.Success || res.Data is null)
        {
            // On failure only a note is shown; the cache, cursor and history flags keep their
            // previous values.
            MsgPanel.Children.Add(SysNote(res.Message ?? "拉消息失败"));
            return;
        }
        // The page replaces the cached list for this conversation. E.g. ids 120 to 169 set the
        // increment cursor to 169 and _oldestMsgId to 120; an empty page sets both to 0.
        _msgs[convId] = res.Data.Items;
        RefreshSubmittedCardIds(convId, true);
        // 增量游标落到首屏最大 id 上——后面只拿游标之后的，别用 0 把历史全重拉
        _incrementCursor.Reset(convId, res.Data.Items.Count > 0 ? res.Data.Items.Max(m => m.Id) : 0);
        // 最老一条 id 记下来——加载更多从它之前接着往上拉
        _oldestMsgId = res.Data.Items.Count > 0 ? res.Data.Items.Min(m => m.Id) : 0;
        _hasMoreHistory = res.Data.HasMore;
        BtnLoadMore.Visibility = _hasMoreHistory ? Visibility.Visible : Visibility.Collapsed;
        _jumpedAwayFromLatest = false;
        // 未读分隔线画在当前已读点之后
        _unreadDividerAfterId = _currentConv?.MyLastReadMessageId ?? 0;
        var cardSw = System.Diagnostics.Stopwatch.StartNew();
        RenderAllProgressive(convId);
        cardSw.Stop();
        ClickConvLog($"  ③首屏画完 conv={convId} 渲染耗时={cardSw.ElapsedMilliseconds}ms 距点击={clickSw?.ElapsedMilliseconds ?? 0}ms");
        // The image watcher measures from the click stopwatch, or from a fresh one when none was
        // captured.
        WatchConvImagesAsync(convId, clickSw ?? System.Diagnostics.Stopwatch.StartNew());
    }
}
