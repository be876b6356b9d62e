/*
 * Handles switching conversations from the sidebar, the chat header avatar, composed group
 * avatars, cached avatar bitmaps, the emoji picker and two self-test routines. A selection change
 * does one of three things: it toggles the folded entry, it jumps to a search hit, or it switches
 * conversation. A switch saves the old draft, resets per-conversation panes, rebuilds the header,
 * loads messages, may jump to the first unread mention, then joins and marks read. All avatar
 * loads go through LoadAvatarBitmapAsync, which shares one running task per key and uses a disk
 * cache before downloading. Group-avatar log lines are de-duplicated per conversation through a
 * static memo dictionary.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Client.Assets;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

/// <summary>聊天界面逻辑（UI 纯 WPF）。</summary>
public partial class MainWindow : Window
{
    // ───────── 会话列表 ─────────

    private async void LstConv_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The folded entry is not a conversation. Clicking it flips the expansion flag and
        // re-renders the rows from _allConvs. Clearing the selection raises this handler again,
        // and that nested call exits at the conversation pattern check because nothing is
        // selected.
        if (LstConv.SelectedItem is SidebarItem foldEntry && foldEntry.IsFoldedEntry)
        {
            _foldedExpanded = !_foldedExpanded;
            LstConv.SelectedItem = null;
            RenderConvRows(_allConvs);
            return;
        }
        // 搜索命中行 = 跳转到消息，不是选会话（WeChat 对齐）
        if (LstConv.SelectedItem is SidebarItem hitItem && hitItem.IsSearchHit)
        {
            LstConv.SelectedItem = null;
            // The jump is not awaited, so this handler returns at once with the selection already
            // cleared.
            JumpToSearchHitAsync(hitItem);
            return;
        }
        // Only rows carrying a non-null Conv get past here. A null selection, such as the one set
        // a few lines above, stops here.
        if (LstConv.SelectedItem is not SidebarItem { Conv: { } row }) return;
        // Reselecting the conversation already open does nothing beyond logging, so messages are
        // not reloaded.
        if (row.Id == _currentConvId)
        {
            ClickConvLog($"点击同一会话（不重载）conv={row.Id} \"{row.Title}\"");
            return;
        }
        var clickWatch = System.Diagnostics.Stopwatch.StartNew();
        _convClickWatch = clickWatch;
        App.NoteAction($"切会话 conv={row.Id} \"{row.Title}\"");
        App.LastConversationId = row.Id; // 直接存，不等关应用时再取
        // The switching flag stays set until the join and mark-read at the end of this method have
        // finished.
        _convSwitching = true;
        _convSwitchStarted = DateTime.Now;
        // This is checked before the id is added to the set, so it is true only on the first open
        // in this window. It is used only in the log line.
        var firstOpen = !_openedConvIds.Contains(row.Id);
        _openedConvIds.Add(row.Id);
        ClickConvLog($"①点击 conv={row.Id} \"{row.Title}\" 首次打开={firstOpen} 未读={(string.IsNullOrEmpty(row.UnreadText) ? "0" : row.UnreadText)} 内存里已有消息={(_msgs.TryGetValue(row.Id, out var mm) ? mm.Count : 0)}");
        ClearPendingShot(true);
        // The draft must be stored under the outgoing id before _currentConvId is overwritten.
        // When nothing was open (id 0), no draft is saved.
        if (_currentConvId != 0) _drafts[_currentConvId] = TxtInput.Text ?? "";
        _currentConvId = row.Id;
        App.Chat.SetCurrentConversation(row.Id);
        // Chat search results belong to the previous conversation, so the panel, its hits and its
        // info text are all reset.
        PnlChatSearch.Visibility = Visibility.Collapsed; _chatSearchConvId = 0;
        LstChatSearchResults.Items.Clear(); _chatSearchHits.Clear(); LblChatSearchInfo.Text = "";
        SyncPinTileActive(_currentConvId);

        var c = row.Raw;
        SetRich(LblConvTitle, c.Title);
        // The subtitle checks cases in order: bot direct chat not approved, bot direct chat
        // approved, group with role "owner" or "admin", plain group, and otherwise direct chat.
        if (c.IsBotDirect && !c.BotDirectApproved)
            LblConvSub.Text = "私聊 · ⛔ 机器人私聊要主账号批准，没批准前消息发不出去";
        else if (c.IsBotDirect)
            LblConvSub.Text = "私聊 · ✅ 主账号已批准";
        else
            LblConvSub.Text = c.Kind == ConversationKind.Group
                ? (c.MyRole == "owner" ? "群聊 · 我是群主" : c.MyRole == "admin" ? "群聊 · 我是管理员" : "群聊")
                : "私聊";
        UpdateMembersEntry(c);
        ApplyConvKindUi(c);
        SetHeadAvatar(c);
        ShowAnnouncement(c.Announcement);
        RefreshPinBar(c);
        // A conversation with no saved draft gets an empty input box.
        TxtInput.Text = _drafts.TryGetValue(_currentConvId, out var d) ? d : ""; // 恢复这个会话没发的草稿
        _pendingMentions.Clear(); RenderMentionChips();
        // Calls the cancel-reply handler directly so no reply target carries over from the
        // previous conversation.
        BtnCancelReply_Click(this, new RoutedEventArgs());
        UpdateInputHint();
        ClickConvLog($"  ②准备界面完成（同步界面工作）距点击={clickWatch.ElapsedMilliseconds}ms");
        // Messages must be loaded first, because the mention lookup below reads them from _msgs.
        await LoadMessagesAsync(_currentConvId);
        // 会话里有 @我 的新消息：自动滚到第一条
        try
        {
            // Picks the lowest-id message that is newer than the last read id, was not sent by me,
            // and lists my id in Mentions. Example: last read is 100, 101 is mine, and 102 and 105
            // both mention me, so 102 is chosen.
            if (c.UnreadCount > 0)
            {
                // With no signed-in user the id is 0, so only messages whose Mentions contain 0
                // would match.
                var myId = App.Api.Me?.Id ?? 0;
                var atMe = (_msgs.TryGetValue(_currentConvId, out var lst) ? lst : new List<MessageDto>())
                    .Where(m => m.Id > c.MyLastReadMessageId && m.SenderUserId != myId && m.Mentions.Contains(myId))
                    .OrderBy(m => m.Id).FirstOrDefault();
                if (atMe != null)
                {
                    WritePinClickLog($"mentions-jump conv={_currentConvId} msg={atMe.Id}");
                    await JumpToMessageAsync(atMe);
                }
            }
        }
        catch { }
        // The join and mark-read come after the messages are shown, and the timing log below
        // measures up to this point.
        await App.Chat.JoinAsync(_currentConvId);
        await App.Api.MarkReadAsync(_currentConvId);
        ClickConvLog($"  ⑤收尾完成 距点击={clickWatch.ElapsedMilliseconds}ms（Join+标记已读之后）");
        _convSwitching = false;
    }

    /// <summary>
    /// Checks avatar sources in order: a color-plus-text avatar, then an image URL, then a painted
    /// emoji bitmap, then text, which is the emoji string or the title initial.
    /// </summary>
    private void SetHeadAvatar(ConversationDto c)
    {
        // Uses the title initial when AvatarDisplayText yields nothing. The font size is fitted to
        // the header avatar column, starting from 16.
        void SetHeadText(string t)
        {
            var shown = AvatarDisplayText(t);
            var text = !string.IsNullOrEmpty(shown) ? shown : TitleInitial(c.Title);
            HeadAvatarText.Text = text;
            HeadAvatarText.FontSize = AvatarFontSizeFor(text, MsgAvatarCol, 16);
        }
        // 私聊：头像显示对方自己的（列表里也是这规则）
        var src = c.Kind == ConversationKind.Direct ? PickDirectPeerAvatar(c) : c.Avatar;
        // Once IsEmojiAvatar is true, src is null, so the later branches see no avatar value.
        if (IsEmojiAvatar(src)) src = null; // emoji 不当成图片地址读
        var swatch = ParseColorTextAvatar(src);
        // Item1 is the background color and Item2 is the text drawn in white on it.
        if (swatch is { } sw)
        {
            HeadAvatarText.Visibility = Visibility.Visible;
            HeadAvatarImg.Visibility = Visibility.Collapsed;
            SetHeadText(sw.Item2);
            HeadAvatarText.Foreground = Brushes.White;
            HeadAvatarBox.Background = new SolidColorBrush(sw.Item1);
            return;
        }
        // Restores the theme brushes, because a previous conversation may have left a color swatch
        // behind. A missing resource is ignored.
        try { HeadAvatarBox.Background = (Brush)FindResource("SideAvatar"); HeadAvatarText.Foreground = (Brush)FindResource("SideFg"); } catch { }
        if (IsImageAvatar(src))
        {
            HeadAvatarText.Visibility = Visibility.Collapsed;
            HeadAvatarImg.Visibility = Visibility.Visible;
            // Runs fire-and-forget. The signature mixes in the conversation id, so header loads
            // share cache entries per conversation and URL.
            _ = LoadAvatarAsync(src!, HeadAvatarImg, AvatarSignature(c.Id, src));
            return;
        }
        var toolbarEmoji = string.IsNullOrWhiteSpace(src) ? "" : src;
        // A painted bitmap is used only when EmojiPainter reports it has that string.
        var toolbarBmp = toolbarEmoji.Length > 0 && EmojiPainter.Has(toolbarEmoji) ? EmojiPainter.Image(toolbarEmoji) : null;
        if (toolbarBmp != null)
        {
            HeadAvatarText.Visibility = Visibility.Collapsed;
            HeadAvatarImg.Visibility = Visibility.Visible;
            HeadAvatarImg.Source = toolbarBmp;
            return;
        }
        // Last resort is text: the emoji string itself, or the title initial when src is blank.
        HeadAvatarImg.Visibility = Visibility.Collapsed;
        HeadAvatarText.Visibility = Visibility.Visible;
        SetHeadText(toolbarEmoji.Length == 0 ? TitleInitial(c.Title) : toolbarEmoji);
    }

    /// <summary>群头像：逐个拉取成员头像（最多 9 个），拼成九宫格后挂到行上。</summary>
    private async Task LoadGroupAvatarAsync(ConvRow row)
    {
        // Members are loaded one after another, up to 9. A failed member adds null and is dropped
        // before composing.
        try
        {
            var bmps = new List<BitmapSource?>();
            for (var i = 0; i < row.MemberAvatars.Count && i < 9; i++)
            {
                try
                {
                    var url = row.MemberAvatars[i];
                    // Each slot gets its own signature from row.Id * 100 + i. For example,
                    // conversation 7, member 2 gives 702, so slots never share a cache key.
                    bmps.Add(await LoadAvatarBitmapAsync(url, AvatarSignature(row.Id * 100 + i, url)));
                }
                catch { bmps.Add(null); }
            }
            // The layout follows the usable count, not the member count. Five members with one
            // failure compose as the 2×2 layout.
            var usable = bmps.Where(b => b != null).Cast<BitmapSource>().ToList();
            if (usable.Count == 0)
            {
                WriteGroupAvatarLog($"conv={row.Id} title={row.Title} members={row.MemberAvatars.Count} usable=0 composed=skip(no-usable) has=false");
                return;
            }
            var composed = ComposeGroupAvatar(usable);
            WriteGroupAvatarLog($"conv={row.Id} title={row.Title} members={row.MemberAvatars.Count} usable={usable.Count} composed={(composed == null ? "null" : "ok")}");
            if (composed == null) return;
            // The assignment goes through the Dispatcher so the row's property change happens on
            // the UI thread.
            await Dispatcher.InvokeAsync(() => { row.GroupAvatar = composed; WriteGroupAvatarLog($"conv={row.Id} hasGroupAvatar={row.HasGroupAvatar} (applied)"); });
        }
        catch (Exception ex)
        {
            WriteGroupAvatarLog($"conv={row.Id} EX {ex.GetType().Name} {ex.Message}");
        }
    }

    internal static void GroupAvatarLogForTest(string line, string fileName) => WriteGroupAvatarLog(line, fileName);

    /// <summary>
    /// Clears the duplicate memo so a test sees every line written.
    /// </summary>
    internal static void ResetGroupAvatarLogMemoForTest() => _groupAvatarLastLine.Clear();

    /// <summary>群头像日志：同一会话同一行不重复写。</summary>
    private static void WriteGroupAvatarLog(string line, string fileName = "group-avatar.log")
    {
        try
        {
            // Lines without "conv=" keep convId 0, so they all share one memo slot.
            long convId = 0;
            var match = Regex.Match(line, @"conv=(\d+)");
            if (match.Success) long.TryParse(match.Groups[1].Value, out convId);
            // The kind is prefixed to the memo, and only the last line per conversation is
            // remembered. Repeating the same line for conversation 5 is skipped, but alternating
            // between two different lines writes both every time.
            var kind = line.Contains("(applied)") ? "applied" : line.Contains("EX ") ? "ex" : line.Contains("FAIL") ? "fail" : "state";
            var memo = kind + "|" + line;
            if (_groupAvatarLastLine.TryGetValue(convId, out var last) && last == memo) return;
            _groupAvatarLastLine[convId] = memo;
            // Passes a cap of 1_000_000 to LogFiles.AppendCapped. Any exception from logging is
            // swallowed.
            LogFiles.AppendCapped(fileName, line, 1_000_000);
        }
        catch { }
    }

    /// <summary>九宫格组合头像：60×60 方槽、8px 圆角裁切。
    /// 1=满格 2=左右两格 3=上1下2 4=二乘二 5=上2下3 6=两排三 7=三+三+底1 8=三+三+底2 9=三乘三；格间留 1px。</summary>
    internal static ImageSource? ComposeGroupAvatar(IReadOnlyList<BitmapSource> imgs)
    {
        // Anything beyond 9 images is ignored, and an empty list gives null.
        var n = Math.Min(imgs.Count, 9);
        if (n <= 0) return null;
        const double full = 60, gap = 1;
        var rects = new List<Rect>();
        // Splits the given width into equal cells starting at leftInUnits, and trims each cell by
        // the gap on its right and bottom, to a minimum of 1.
        void AddRow(double y, double h, int count, double leftInUnits, double width)
        {
            if (count <= 0) return;
            var w = width / count;
            for (var c = 0; c < count; c++)
                rects.Add(new Rect(leftInUnits + c * w, y, Math.Max(1, w - gap), Math.Max(1, h - gap)));
        }
        switch (n)
        {
            case 1: rects.Add(new Rect(0, 0, full, full)); break;
            case 2: AddRow(0, full, 2, 0, full); break;
            // For 3 images the top cell is centered: AddRow(0,30,1,15,30) gives Rect(15,0,29,29).
            // The bottom row gives (0,30,29,29) and (30,30,29,29).
            case 3: AddRow(0, 30, 1, 15, 30); AddRow(30, 30, 2, 0, full); break;
            case 4: AddRow(0, 30, 2, 0, full); AddRow(30, 30, 2, 0, full); break;
            case 5: AddRow(0, 30, 2, 10, 40); AddRow(30, 30, 3, 0, full); break;
            case 6: AddRow(0, 30, 3, 0, full); AddRow(30, 30, 3, 0, full); break;
            // For 7 images the single bottom cell is AddRow(40,20,1,20,20), which gives
            // Rect(20,40,19,19), centered under the 3×3 grid.
            case 7: AddRow(0, 20, 3, 0, full); AddRow(20, 20, 3, 0, full); AddRow(40, 20, 1, 20, 20); break;
            case 8: AddRow(0, 20, 3, 0, full); AddRow(20, 20, 3, 0, full); AddRow(40, 20, 2, 10, 40); break;
            default: AddRow(0, 20, 3, 0, full); AddRow(20, 20, 3, 0, full); AddRow(40, 20, 3, 0, full); break;
        }
        var dv = new DrawingVisual();
        using (var cx = dv.RenderOpen())
        {
            // A single rounded clip with radius 8 covers the whole 60×60 square, so only the outer
            // corners are rounded.
            cx.PushClip(new RectangleGeometry(new Rect(0, 0, full, full), 8, 8));
            // Images are paired with cells in list order, the first image going to the top-left
            // cell.
            for (var i = 0; i < rects.Count && i < imgs.Count; i++)
                cx.DrawImage(imgs[i], rects[i]);
            cx.Pop();
        }
        // Renders at 60×60 pixels and 96 dpi, then freezes the result so it can be used from other
        // threads.
        var rtb = new RenderTargetBitmap((int)full, (int)full, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    private async Task LoadAvatarAsync(string url, System.Windows.Controls.Image img,
        string? signature = null)
    {
        var bmp = await LoadAvatarBitmapAsync(url, signature);
        if (bmp == null) return;
        // When the load fails the control is left untouched, so whatever it showed stays.
        img.Source = null; img.Source = bmp; img.Visibility = Visibility.Visible; // 真图出来才显示
    }

    /// <summary>同一头像并发加载时合到同一条下载链上。</summary>
    private Task<BitmapSource?> LoadAvatarBitmapAsync(string url, string? signature)
    {
        // Requests with the same signature share a key. Without a signature, the key is the URL
        // prefixed with "avatar|".
        var key = string.IsNullOrWhiteSpace(signature) ? "avatar|" + url : signature;
        lock (_avatarLoads)
        {
            // A load already running for this key is returned as is, so concurrent callers await
            // the same task.
            if (_avatarLoads.TryGetValue(key, out var running)) return running;
            var task = LoadAvatarBitmapCoreAsync(url, signature);
            _avatarLoads[key] = task;
            // The entry is removed once the task ends, whether it succeeded or failed. A later
            // request starts a new load, which can be served from the disk file.
            _ = task.ContinueWith(_ => { lock (_avatarLoads) _avatarLoads.Remove(key); }, TaskScheduler.Default);
            return task;
        }
    }

    private async Task<BitmapSource?> LoadAvatarBitmapCoreAsync(string url, string? signature)
    {
        try
        {
            // When the preview stub file exists, every avatar request returns that file's image
            // and nothing is downloaded.
            if (!string.IsNullOrWhiteSpace(PreviewAvatarStubFile) && File.Exists(PreviewAvatarStubFile))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(PreviewAvatarStubFile);
                bmp.EndInit(); bmp.Freeze();
                return bmp;
            }
            // The last URL segment becomes the file id. For example, "/api/files/515" gives 515,
            // and a non-numeric segment gives 0.
            var urlBase = url.Split('/')[^1];
            var avFileId = long.TryParse(urlBase, out var avIdTmp) ? avIdTmp : 0;
            var avRef = new FileRefPayload
            {
                FileId = avFileId,
                Name = string.IsNullOrWhiteSpace(signature) ? "avatar" : $"avatar-{signature}",
                Size = 0,
                Url = url,
            };
            // The cache file is named "{FileId}_{Name}", for example "515_avatar-702" for a signed
            // request. An existing file is reused without downloading.
            var local = Path.Combine(InternalCacheDir(new[] { "头像" }), $"{avRef.FileId}_{avRef.Name}");
            if (!File.Exists(local))
            {
                // A non-null return from DownloadAsync is treated as failure, and no image is
                // returned.
                if (await App.Api.DownloadAsync(url, local) != null) return null;
            }
            // OnLoad reads the file fully during EndInit, and Freeze lets the bitmap be shared
            // across threads. Any exception in this method yields null.
            var loaded = new BitmapImage();
            loaded.BeginInit();
            loaded.CacheOption = BitmapCacheOption.OnLoad;
            loaded.UriSource = new Uri(local);
            loaded.EndInit(); loaded.Freeze();
            return loaded;
        }
        catch { }
        return null;
    }

    /// <summary>会话行头像加载，带兜底：URL 加载失败回落文字头像。</summary>
    private async Task LoadRowAvatarAsync(ConvRow row, string url, string? signature)
    {
        var bmp = await LoadAvatarBitmapAsync(url, signature);
        // When the image cannot be loaded, the row shows its initial-letter fallback and the
        // failure is logged as a FAIL line for that conversation.
        if (bmp == null) { WriteGroupAvatarLog($"row-avatar FAIL conv={row.Id} url={url} -> fallback '{row.InitialFallback}'"); row.AvatarText = row.InitialFallback; return; }
        row.AvatarSource = bmp;
    }

    private async Task LoadContactRowAvatarAsync(ContactRow row, string url, string? signature)
    {
        // Contact rows have no fallback, so a failed load leaves the row unchanged.
        var bmp = await LoadAvatarBitmapAsync(url, signature);
        if (bmp == null) return;
        row.AvatarSource = bmp;
    }

    // ───────── 表情面板 ─────────

    private void BtnEmoji_Click(object sender, RoutedEventArgs e)
    {
        // Buttons are built on first use only. Later clicks just toggle visibility.
        if (!_emojiPanelReady) BuildEmojiPanel();
        EmojiPanel.Visibility = EmojiPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (EmojiPanel.Visibility == Visibility.Visible) TxtInput.Focus();
    }

    private void BtnEmojiClose_Click(object sender, RoutedEventArgs e) => EmojiPanel.Visibility = Visibility.Collapsed;

    /// <summary>首次打开才建按钮，之后复用。</summary>
    private void BuildEmojiPanel()
    {
        EmojiGrid.Children.Clear();
        foreach (var em in EmojiPicks)
        {
            var bmp = EmojiPainter.Image(em);
            // Uses the painted bitmap when one exists, otherwise the raw emoji as text in the
            // Segoe UI Emoji font.
            FrameworkElement visual = bmp != null
                ? new System.Windows.Controls.Image { Source = bmp, Width = 24, Height = 24, Stretch = Stretch.Uniform }
                : new TextBlock { Text = em, FontSize = 18, FontFamily = new FontFamily("Segoe UI Emoji"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var btn = new Button
            {
                Width = MsgAvatarCol,
                Height = MsgAvatarCol,
                Margin = new Thickness(0, 0, 3, 3),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                Style = (Style)FindResource("QuickBtn"),
                ToolTip = em,
                Content = visual,
            };
            var emLocal = em;
            btn.Click += (_, _) => InsertEmoji(emLocal);
            EmojiGrid.Children.Add(btn);
        }
        _emojiPanelReady = true;
        // The hint shows how many emoji the panel holds.
        LblEmojiHint.Text = $"点一下就插到光标处（共 {EmojiPicks.Length} 个；聊天框里直接打 emoji 也行）";
    }

    private void InsertEmoji(string em)
    {
        var t = TxtInput.Text ?? "";
        // The caret is clamped into the text range before inserting.
        var i = Math.Clamp(TxtInput.CaretIndex, 0, t.Length);
        TxtInput.Text = t.Insert(i, em);
        // Moves the caret past the inserted string in UTF-16 units, so an emoji made of a
        // surrogate pair advances it by 2.
        TxtInput.CaretIndex = i + em.Length;
        TxtInput.Focus();
        UpdateInputHint();
    }

    /// <summary>私聊对方的头像：成员头像里第一张不是我自己的。</summary>
    internal static string? PickDirectPeerAvatar(ConversationDto c)
    {
        var mine = App.Api.Me?.Avatar;
        foreach (var avatar in c.MemberAvatars ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(avatar)) continue;
            if (string.IsNullOrWhiteSpace(mine) || !string.Equals(avatar, mine, StringComparison.OrdinalIgnoreCase))
                return avatar;
        }
        // Returns null when the only non-blank avatars are mine, or the list is empty or null.
        return null;
    }

    /// <summary>按会话类型切换头部按钮：群聊显示群设置/成员，私聊隐藏。</summary>
    private void ApplyConvKindUi(ConversationDto c)
    {
        var isGroup = c.Kind == ConversationKind.Group;
        // Failures while updating the buttons are swallowed.
        try
        {
            BtnChatSearch.Content = isGroup ? "🔍 搜本群" : "🔍 搜聊天记录";
            BtnChatSearch.ToolTip = isGroup ? "在当前这个群里搜消息（Ctrl+F）" : "在这次聊天里搜消息（Ctrl+F）";
            BtnConvSettings.Visibility = isGroup ? Visibility.Visible : Visibility.Collapsed;
            BtnMembers.Visibility = isGroup ? Visibility.Visible : Visibility.Collapsed;
            MiConvSettings.Visibility = isGroup ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// Runs checks against the real header controls and returns one log line ending in "=&gt; PASS"
    /// or "=&gt; FAIL". The window's buttons are left in the group layout afterwards.
    /// </summary>
    internal string DirectUiSelfTest()
    {
        var ok = true;
        var sb = new System.Text.StringBuilder();
        // With no last message, a direct preview must read "私聊" and a group of 2 must read "2 人".
        var directPreview = string.Concat(BuildPreviewSegs(null, 2, ConversationKind.Direct).Select(s => s.Text));
        var groupPreview = string.Concat(BuildPreviewSegs(null, 2, ConversationKind.Group).Select(s => s.Text));
        var previewOk = directPreview == "私聊" && groupPreview == "2 人";
        ok &= previewOk;
        sb.Append($"preview直接='{directPreview}' 群='{groupPreview}' {(previewOk ? "PASS" : "FAIL")}; ");

        var myAvatar = App.Api.Me?.Avatar;
        var withPeer = new ConversationDto { Kind = ConversationKind.Direct, Title = "测试甲" };
        withPeer.MemberAvatars = !string.IsNullOrWhiteSpace(myAvatar)
            ? new List<string> { myAvatar!, "/api/files/515" }
            : new List<string> { "/api/files/515" };
        var peer = PickDirectPeerAvatar(withPeer);
        var onlyMe = new ConversationDto { Kind = ConversationKind.Direct, Title = "测试甲" };
        onlyMe.MemberAvatars = !string.IsNullOrWhiteSpace(myAvatar)
            ? new List<string> { myAvatar! }
            : new List<string>();
        var onlyMePeer = PickDirectPeerAvatar(onlyMe);
        var avatarOk = peer == "/api/files/515" && onlyMePeer == null;
        ok &= avatarOk;
        sb.Append($"私聊头像='{peer}' 只剩我='{onlyMePeer ?? "null"}' {(avatarOk ? "PASS" : "FAIL")}; ");

        ApplyConvKindUi(new ConversationDto { Kind = ConversationKind.Direct, Title = "测试甲" });
        var directUiOk = (BtnChatSearch.Content as string ?? "").Contains("搜聊天记录")
            && BtnConvSettings.Visibility == Visibility.Collapsed
            && BtnMembers.Visibility == Visibility.Collapsed
            && MiConvSettings.Visibility == Visibility.Collapsed;
        ok &= directUiOk;
        sb.Append($"私聊按钮'{BtnChatSearch.Content as string}' 群设置={BtnConvSettings.Visibility} {(directUiOk ? "PASS" : "FAIL")}; ");

        ApplyConvKindUi(new ConversationDto { Kind = ConversationKind.Group, Title = "群" });
        var groupUiOk = (BtnChatSearch.Content as string ?? "").Contains("搜本群")
            && BtnConvSettings.Visibility == Visibility.Visible
            && MiConvSettings.Visibility == Visibility.Visible;
        ok &= groupUiOk;
        sb.Append($"群聊按钮'{BtnChatSearch.Content as string}' 群设置={BtnConvSettings.Visibility} {(groupUiOk ? "PASS" : "FAIL")}");
        return sb.ToString() + (ok ? " => PASS" : " => FAIL");
    }

    /// <summary>
    /// Checks three things: the recalled-message preview text, the change notification for
    /// PreviewSegs, and that SignatureOf changes when a last message is recalled.
    /// </summary>
    internal string RecallPreviewSelfTest()
    {
        var ok = true;
        var sb = new System.Text.StringBuilder();
        var recalled = new MessageDto
        {
            Id = 9001,
            ConversationId = 104,
            SenderUserId = 48,
            SenderName = "测试乙",
            Kind = MessageKind.Text,
            Content = "",
            IsRecalled = true,
            CreatedAt = DateTime.Now,
        };
        // A recalled message with empty content must preview as "已撤回".
        var preview = string.Concat(BuildPreviewSegs(recalled, 2, ConversationKind.Direct).Select(s => s.Text));
        var previewOk = preview == "已撤回";
        ok &= previewOk;
        sb.Append($"撤回预览='{preview}' {(previewOk ? "PASS" : "FAIL")}; ");

        var row = new ConvRow { Id = 104, Title = "测试甲" };
        var fired = false;
        row.PropertyChanged += (_, e) => { if (e.PropertyName == "PreviewSegs") fired = true; };
        row.PreviewSegs = new List<PreviewSeg> { new PreviewSeg { Text = "已撤回" } };
        var notifyOk = fired;
        ok &= notifyOk;
        sb.Append($"预览变更通知={fired} {(notifyOk ? "PASS" : "FAIL")}; ");

        var conv = new ConversationDto { Id = 104, Title = "测试甲", MemberCount = 2 };
        conv.LastMessage = new MessageDto { Id = 6576, Content = "测试", CreatedAt = DateTime.Now, IsRecalled = false };
        // Only IsRecalled changes between the two signatures, so they differing shows a recall is
        // detected.
        var before = SignatureOf(new[] { conv });
        conv.LastMessage.IsRecalled = true;
        var after = SignatureOf(new[] { conv });
        var signatureOk = before != after;
        ok &= signatureOk;
        sb.Append($"指纹察觉撤回={signatureOk}");
        return sb.ToString() + (ok ? " => PASS" : " => FAIL");
    }
}
