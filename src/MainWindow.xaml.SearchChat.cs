/*
 * Runs the in-conversation message search panel of the main window. It opens and closes the panel,
 * switches between the message, file, image and link tabs, and applies person and time filters. It
 * queries App.Api.SearchMessagesAsync 50 messages at a time and shows the hits in date-grouped
 * rows. The fields _chatSearchConvId, _chatSearchTab, _chatSearchHits, _chatSearchOldestId,
 * _chatSearchHasMore, _chatSearchLoading and _chatSearchLastDateKey are shared by opening, the
 * first-page search and scroll paging. The visible member list writes its choice into the hidden
 * CmbChatSearchUser, which ReadChatSearchFilters reads for the user id. Panel sizing and deferred
 * bubble relayout on resize live here too.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
    // ================================================================
    //  群内搜索：独立面板——顶部搜索框 + 页签 + 人/时间筛选 + 按日期分组的结果。
    // ================================================================

    // ---------- 打开/关闭 ----------

    private void BtnChatSearch_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the panel: a visible panel collapses, otherwise it opens through
        // OpenChatSearchPanel.
        if (PnlChatSearch.Visibility == Visibility.Visible)
        {
            PnlChatSearch.Visibility = Visibility.Collapsed;
            return;
        }
        OpenChatSearchPanel();
    }

    private void BtnChatSearchClose_Click(object sender, RoutedEventArgs e)
    {
        PnlChatSearch.Visibility = Visibility.Collapsed;
    }

    private async void OpenChatSearchPanel()
    {
        // Zero means no conversation is selected, so the panel is not opened and only the status
        // bar explains why.
        if (_currentConvId == 0)
        {
            LblStatusBar.Text = "先选一个群，再在群里搜消息";
            return;
        }
        // Results belong to one conversation. Switching conversations drops the old hits, paging
        // cursor and info text, while reopening the same conversation keeps the previous results.
        if (_chatSearchConvId != _currentConvId)
        {
            LstChatSearchResults.Items.Clear();
            _chatSearchHits.Clear();
            LblChatSearchInfo.Text = "";
            _chatSearchOldestId = 0;
            _chatSearchHasMore = false;
            _chatSearchConvId = _currentConvId;
        }

        PnlChatSearch.Visibility = Visibility.Visible;
        // Sized here as well because ChatAreaGrid_SizeChanged only resizes the panel while it is
        // visible.
        ApplyChatSearchPanelSize(ChatAreaGrid.ActualWidth, ChatAreaGrid.ActualHeight);
        UpdateSearchTabs();
        // The member dropdown is rebuilt before focus moves to the keyword box.
        await FillChatSearchMembersAsync(_chatSearchConvId);
        TxtChatSearchKw.Focus();
    }

    // ================================================================
    //  搜索面板：四个标签切换搜索维度：消息/文件/图片/链接。
    // ================================================================

    /// <summary>取主题里的 Accent 画刷当主色；没有就用 #4FC08D。</summary>
    private Brush AccentBrushOfTheme()
    {
        // Falls back to a fixed green when the theme has no Accent resource or it is not a
        // SolidColorBrush.
        return TryFindResource("Accent") as SolidColorBrush
            ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4FC08D")!);
    }

    /// <summary>主题色叠一层半透明底色，给标签页用。</summary>
    private Brush AccentTint(double alpha)
    {
        Color a = (AccentBrushOfTheme() as SolidColorBrush)?.Color ?? Color.FromRgb(0x4F, 0xC0, 0x8D);
        // Alpha is scaled to a byte and truncated, so 0.10 gives 255 × 0.10 = 25.5, which becomes
        // 25.
        return new SolidColorBrush(Color.FromArgb((byte)(255 * alpha), a.R, a.G, a.B));
    }

    /// <summary>按当前标签刷新四个页签的颜色和指示线。</summary>
    private void UpdateSearchTabs()
    {
        if (TabMsg == null) return;   // XAML 还没生成时 UpdateSearchTabs 被调用会产生空引用
        var tabs = new[]
        {
            (Tag: "msg" , Bg: TabMsgBg   , Txt: TabMsgText   , Line: TabMsgLine   ),
            (Tag: "file", Bg: TabFilesBg , Txt: TabFilesText , Line: TabFilesLine ),
            (Tag: "image",Bg: TabImagesBg, Txt: TabImagesText, Line: TabImagesLine),
            (Tag: "link", Bg: TabLinksBg , Txt: TabLinksText , Line: TabLinksLine ),
        };
        var accent = AccentBrushOfTheme();
        var dim = (TryFindResource("TextDim") as Brush) ?? Brushes.Gray;
        foreach (var t in tabs)
        {
            // Each tuple's Tag must equal the Tag strings set on the clickable tab elements,
            // because _chatSearchTab is compared against them.
            bool on = t.Tag == _chatSearchTab;
            t.Txt.Foreground = on ? accent : dim;
            t.Txt.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            t.Bg.Background = on ? AccentTint(0.10) : Brushes.Transparent;
            t.Line.Background = on ? accent : Brushes.Transparent;
        }
    }

    /// <summary>点页签：切换标签并重新搜索。</summary>
    private void SearchTab_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // The clicked element's Tag names the tab. An empty tag or the already active tab does
        // nothing, so re-clicking a tab does not search again.
        string tab = fe.Tag?.ToString() ?? "";
        if (tab.Length == 0 || tab == _chatSearchTab) return;
        _chatSearchTab = tab;
        UpdateSearchTabs();
        // The returned Task is not awaited; the search finishes after this handler returns.
        RunChatSearchAsync();
    }

    /// <summary>点搜索框 = 边框变主题色。</summary>
    private void TxtChatSearchKw_GotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        SearchBoxBorder.BorderBrush = AccentBrushOfTheme();
    }

    private void TxtChatSearchKw_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        SearchBoxBorder.BorderBrush = Brushes.Transparent;
    }

    /// <summary>标签映射到后台 Kind（-1 = 全部）。</summary>
    private int? SearchKindForTab()
    {
        // "msg" and "link" both ask the server for every kind (-1). Links are picked out on the
        // client by MatchesSearchTab.
        return _chatSearchTab switch { "file" => 1, "image" => 3, _ => -1 };
    }

    // ================================================================
    //  搜索按标签选策略：
    //  1) "消息"标签——全空不查。
    //  2) "文件/图片/链接"没有关键词就得把范围兜到"全部"，否则底下是空白。
    // ================================================================
    internal static bool TabNeedsDefaultRange(string tab) => tab == "file" || tab == "image" || tab == "link";

    /// <summary>空态文案——按标签给，不然“文件/图片/链接”三个页面都只显示“没结果”。</summary>
    internal static string ChatSearchEmptyText(string tab) => tab switch
    {
        "file" => "本群还没有文件（图片/视频不算文件，卡片里的附件也不算）",
        "image" => "本群还没有图片/视频",
        "link" => "本群还没有链接（正文里没有 http 开头的地址）",
        _ => "没有找到匹配的消息",
    };

    private bool MatchesSearchTab(MessageDto m)
    {
        // Only the link tab filters, keeping messages whose content contains "http" anywhere,
        // ignoring case. Null content counts as empty, so it is dropped on that tab.
        return _chatSearchTab != "link" || (m.Content ?? "").IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // ================================================================
    //  搜索面板宽度随窗口收窄/变宽
    // ================================================================

    private void ApplyChatSearchPanelSize(double areaWidth, double areaHeight, double windowWidth = 0)
    {
        if (PnlChatSearch == null) return;
        // Width comes from an explicit windowWidth, else the window's width when above 200, else
        // 1200. The panel takes 32% of it, clamped to 360–480: 1200 → 384, 900 → 288 → 360, 1800 →
        // 576 → 480.
        double w = windowWidth > 0 ? windowWidth : (ActualWidth > 200 ? ActualWidth : 1200);
        double panelW = w * 0.32;
        if (panelW < 360) panelW = 360;
        if (panelW > 480) panelW = 480;
        PnlChatSearch.Width = panelW;

        // Height comes from the area, else window height minus 160, else 600. The list gets h −
        // 300 but at least 120, so an area of 700 gives 400.
        double h = areaHeight > 0 ? areaHeight : (ActualHeight > 300 ? ActualHeight - 160 : 600);
        // 结果列表限高，超出部分在列表内滚动。
        LstChatSearchResults.MaxHeight = Math.Max(120, h - 300);
    }

    private void ChatAreaGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 窗口一缩小，聊天区跟着收窄 → 消息重新排版（延后执行）。
        ScheduleMsgRelayout();
        // Relayout is scheduled on every resize, whether or not the search panel is open; only the
        // panel sizing depends on it being visible.
        if (PnlChatSearch == null || PnlChatSearch.Visibility != Visibility.Visible) return;
        ApplyChatSearchPanelSize(e.NewSize.Width, e.NewSize.Height);
    }

    /// <summary>消息区宽度变了：几次变化并成一次，等这一轮布局忙完再就地重排已建的气泡（不重建）。</summary>
    private void ScheduleMsgRelayout()
    {
        // Coalesces resizes: while a pass is pending, further changes add nothing. The latency
        // watch starts at the first change and measures the wait until the Background-priority
        // callback runs.
        if (_reflowPending) return;
        _reflowPending = true;
        _reflowLatencyWatch = System.Diagnostics.Stopwatch.StartNew();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // Cleared first so that a resize arriving during the reflow can schedule another pass.
            _reflowPending = false;
            // Nothing is redone while the content width stays the same.
            var width = MsgContentWidth;
            if (Math.Abs(width - _lastRelayoutWidth) < 1) return;
            // The remembered width changes only when a reflow actually runs, so a difference under
            // 1 pixel from the last reflowed width never triggers one.
            _lastRelayoutWidth = width;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ReflowBubblesInPlace(MsgPanel);
            _lastReflowMs = sw.Elapsed.TotalMilliseconds;
            // Both timings are kept in fields. The latency falls back to -1 when no latency watch
            // exists.
            _lastReflowLatencyMs = _reflowLatencyWatch?.Elapsed.TotalMilliseconds ?? -1;
        }));
    }

    /// <summary>
    /// 供预览使用：套用群内搜索面板的尺寸计算。
    /// windowWidth 可指定窗口宽度，不传则用主窗口实际宽度。
    /// </summary>
    internal void ApplySearchPanelSizingForPreview(double windowWidth = 0)
    {
        // Uses the same computation as live resizing; a positive windowWidth overrides the
        // window's actual width.
        ApplyChatSearchPanelSize(ChatAreaGrid.ActualWidth, ChatAreaGrid.ActualHeight, windowWidth);
    }

    // ================================================================
    //  人/时间/类型的数据源
    // ================================================================

    /// <summary>
    /// 发起人下拉：“所有人” + 本群成员（按名字排序），成员列表按会话缓存。
    /// </summary>
    private async Task FillChatSearchMembersAsync(long convId)
    {
        CmbChatSearchUser.Items.Clear();
        // The first entry, Tag 0, stands for everyone and means no user filter in
        // ReadChatSearchFilters.
        CmbChatSearchUser.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "所有人", Tag = 0 });

        List<ConversationMemberDto>? members;
        // Members are cached per conversation id. A failed or unsuccessful fetch is not cached, so
        // the next open tries again, and meanwhile the dropdown holds only the everyone entry.
        if (!_chatMembersCache.TryGetValue(convId, out members))
        {
            try
            {
                var resp = await App.Api.GetMembersAsync(convId);
                if (resp.Success && resp.Data != null) members = resp.Data;
            }
            catch { members = null; }
            if (members != null) _chatMembersCache[convId] = members;
        }
        _chatMemberById.Clear();
        // Sorted by display name with ordinal comparison, which compares character codes rather
        // than culture rules.
        var list = members?.OrderBy(m => m.DisplayName, StringComparer.Ordinal).ToList();
        if (list != null)
        {
            foreach (var m in list)
            {
                // FillSearchMemberList looks up avatars in this map, so it is refilled before that
                // call.
                _chatMemberById[m.UserId] = m;
                CmbChatSearchUser.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = m.DisplayName + (m.IsBot ? "（机器人）" : ""),
                    Tag = m.UserId,
                });
            }
        }
        // Each fill resets the user choice to everyone; the date pickers and pill labels are left
        // as they were.
        CmbChatSearchUser.SelectedIndex = 0;            // 所有人
        FillSearchMemberList(string.Empty);
    }

    /// <summary>搜索面板里的成员选择器（头像+名字，带筛选）。</summary>
    private void FillSearchMemberList(string filter)
    {
        if (LstChatSearchMemberList == null) return;
        LstChatSearchMemberList.Items.Clear();
        string f = (filter ?? "").Trim();
        var textMain = TryFindResource("TextMain") as Brush ?? Brushes.Black;

        // Rows are built from the combo items, not the member list. This way the everyone entry
        // appears and each row's Tag matches a combo item.
        foreach (var ci in CmbChatSearchUser.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            // The bot suffix is stripped, so the filter match, the initial, the colour and the
            // shown name all use the plain name.
            string name = (ci.Content?.ToString() ?? "").Replace("（机器人）", "");
            // Case-insensitive substring match; an empty or blank filter keeps every entry.
            if (f.Length > 0 && name.IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0) continue;

            // A Tag that is not an int becomes 0 and gets the everyone tile ("全").
            int id = ci.Tag is int i ? i : 0;
            var row = new Grid { Margin = new Thickness(2, 4, 2, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 头像：字母底色块；有图片头像就叠一层图片上去。
            var av = new Grid { Width = 30, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
            // The letter tile is always present: "全" for everyone, else the name's first
            // character, or "?" for an empty name, on a colour from NameColor.
            av.Children.Add(new System.Windows.Controls.Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(NameColor(name))!),
                Child = new TextBlock
                {
                    Text = id == 0 ? "全" : (name.Length > 0 ? name.Substring(0, 1) : "?"),
                    FontSize = 13,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            // For members with an image avatar, an image is layered over the tile and handed to
            // LoadAvatarAsync, which is keyed by user id and avatar. It starts collapsed, so the
            // tile shows until the image is made visible.
            if (id > 0 && _chatMemberById.TryGetValue(id, out var mem) && IsImageAvatar(mem.Avatar))
            {
                var img = new Image { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
                // The clip matches the tile's corner radius of 8.
                img.Clip = new RectangleGeometry(new Rect(0, 0, 30, 30), 8, 8);
                av.Children.Add(img);
                LoadAvatarAsync(mem.Avatar, img, AvatarSignature(mem.UserId, mem.Avatar));
            }
            row.Children.Add(av);

            var nameBlock = new TextBlock
            {
                Text = name,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = textMain,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(nameBlock, 1);
            row.Children.Add(nameBlock);

            // The combo item's Tag is copied so the selection handler can find the matching combo
            // entry.
            LstChatSearchMemberList.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = row,
                Tag = ci.Tag,
                Padding = new Thickness(4, 2, 4, 2),
                Background = Brushes.Transparent,
            });
        }
    }

    private void TxtChatSearchMemberFind_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        FillSearchMemberList(TxtChatSearchMemberFind.Text ?? "");
    }

    private void LstChatSearchMemberList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns when the selection is not a ListBoxItem, for example when nothing is selected.
        if (LstChatSearchMemberList.SelectedItem is not System.Windows.Controls.ListBoxItem item) return;
        // 把选中状态同步到真正用来做查询的那个隐藏下拉框（它本来就存着 user id）。
        for (int i = 0; i < CmbChatSearchUser.Items.Count; i++)
        {
            // Equals compares the boxed tags by value, so two separately boxed ids still match.
            if (CmbChatSearchUser.Items[i] is System.Windows.Controls.ComboBoxItem ci && Equals(ci.Tag, item.Tag))
            {
                CmbChatSearchUser.SelectedIndex = i;
                break;
            }
        }
        // 左边那枚药丸显示选中的名字。放在行上的是个 Grid（头像+名字），名字是第二列那个 TextBlock。
        string name = "";
        // Relies on the row layout built in FillSearchMemberList: child 0 is the avatar grid and
        // child 1 is the name TextBlock.
        if (item.Content is Grid row && row.Children.Count > 1
            && row.Children[1] is TextBlock nameBlock) name = nameBlock.Text;
        bool allUsers = item.Tag is int ui && ui == 0;
        // Everyone, or a blank name, puts the generic label back on the pill.
        LblPillUser.Text = allUsers || string.IsNullOrWhiteSpace(name) ? "来自用户" : name;
        PnlSearchMembers.Visibility = Visibility.Collapsed;
        // 选了人且还没选时间时，默认限定近 90 天。
        if (!allUsers && DpChatSearchFrom.SelectedDate == null && DpChatSearchTo.SelectedDate == null)
        {
            // Only the start date is set; the end stays open, the same as the "90d" time option.
            DpChatSearchFrom.SelectedDate = DateTime.Today.AddDays(-90);
            LblPillTime.Text = "近 90 天";
        }
        RunChatSearchAsync();
    }

    // 人和时间是同一行药丸条下两个独立下拉面板——开哪个会顶掉另一个，不然弹菜单会叠一起。
    private void PillUser_Click(object sender, MouseButtonEventArgs e)
    {
        bool open = PnlSearchMembers.Visibility != Visibility.Visible;
        PnlSearchMembers.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open)
        {
            // 人和时间是两个独立下拉，打开一个别再顶着另一个。
            PnlSearchTime.Visibility = Visibility.Collapsed;
            // Focus moves to the member filter box so typing narrows the list at once.
            TxtChatSearchMemberFind.Focus();
        }
    }

    private void PillTime_Click(object sender, MouseButtonEventArgs e)
    {
        bool open = PnlSearchTime.Visibility != Visibility.Visible;
        PnlSearchTime.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Opening the time panel closes the member panel, as PillUser_Click does the other way
        // round.
        if (open) PnlSearchMembers.Visibility = Visibility.Collapsed;
    }

    private void SearchTimeOption_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag picks the range from today, d. "today" sets [d, d+1], "yesterday" [d−1,
        // d], "7d" [d−7, d+1], "30d" [d−30, d+1], and "90d" sets only d−90.
        if (sender is not Button b) return;
        string tag = b.Tag?.ToString() ?? "";
        var now = DateTime.Today;
        switch (tag)
        {
            case "today":     DpChatSearchFrom.SelectedDate = now;                DpChatSearchTo.SelectedDate = now.AddDays(1);  LblPillTime.Text = "今天"; break;
            case "yesterday": DpChatSearchFrom.SelectedDate = now.AddDays(-1);   DpChatSearchTo.SelectedDate = now;           LblPillTime.Text = "昨天"; break;
            case "7d":        DpChatSearchFrom.SelectedDate = now.AddDays(-7);    DpChatSearchTo.SelectedDate = now.AddDays(1);  LblPillTime.Text = "近 7 天"; break;
            case "30d":       DpChatSearchFrom.SelectedDate = now.AddDays(-30);   DpChatSearchTo.SelectedDate = now.AddDays(1);  LblPillTime.Text = "近 30 天"; break;
            case "90d":       DpChatSearchFrom.SelectedDate = now.AddDays(-90);   DpChatSearchTo.SelectedDate = null; LblPillTime.Text = "近 90 天"; break;
            case "any":       DpChatSearchFrom.SelectedDate = null; DpChatSearchTo.SelectedDate = null; LblPillTime.Text = "时间"; break;
            // "custom" only reveals the custom date pickers and closes the menu without searching;
            // unknown tags are ignored.
            case "custom":    PnlSearchCustomDates.Visibility = Visibility.Visible; LblPillTime.Text = "自定义"; PnlSearchTime.Visibility = Visibility.Collapsed; return;
            default: return;
        }
        // Every preset closes the time menu and searches immediately.
        PnlSearchTime.Visibility = Visibility.Collapsed;
        RunChatSearchAsync();
    }

    private void TxtChatSearchKw_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (LblChatSearchHint2 == null) return;
        // The hint shows only while the keyword box is empty; the guard covers calls made before
        // the named elements exist.
        LblChatSearchHint2.Visibility = string.IsNullOrEmpty(TxtChatSearchKw.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>按名字稳定分一个色，同一个人每次都对。</summary>
    private static string NameColor(string name)
    {
        // The colour index is the sum of character codes modulo 8, so a name always gets the same
        // colour: "AB" gives 65 + 66 = 131, 131 % 8 = 3, which is "#E8684A".
        string[] palette = { "#5B8FF9", "#5AD8A6", "#F6BD16", "#E8684A", "#6DC8EC", "#945FB9", "#FF9845", "#1E9493" };
        if (string.IsNullOrEmpty(name)) return palette[0];
        int h = 0;
        foreach (char c in name) h += c;
        return palette[h % palette.Length];
    }

    private void TxtChatSearchKw_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking Enter handled stops it from being processed further once the search starts.
        e.Handled = true;
        RunChatSearchAsync();
    }

    private void BtnChatSearchGo_Click(object sender, RoutedEventArgs e)
    {
        RunChatSearchAsync();
    }

    private (string kw, int? userId, DateTime? from, DateTime? to) ReadChatSearchFilters()
    {
        // The keyword is trimmed. A user id is set only when the selected combo item has a
        // positive int Tag, and the dates pass through unchanged.
        string kw = (TxtChatSearchKw.Text ?? "").Trim();
        int? userId = null;
        if (CmbChatSearchUser.SelectedItem is System.Windows.Controls.ComboBoxItem ci
            && ci.Tag is int uid && uid > 0) userId = uid;
        return (kw, userId, DpChatSearchFrom.SelectedDate, DpChatSearchTo.SelectedDate);
    }

    /// <summary>
    /// 页签级兜底：选了"文件/图片/链接"但没填关键词、人和时间 ⇒ 时间自动兜成全部（2000-01-01 到明天），
    /// 否则结果是一片空白，最容易被用户误以为坏了。
    /// </summary>
    private (string kw, int? userId, DateTime? from, DateTime? to) EffectiveChatSearchFilters()
    {
        var r = ReadChatSearchFilters();
        string kw = r.Item1; int? userId = r.Item2; DateTime? from = r.Item3; DateTime? to = r.Item4;
        // The fallback range is used only when all four filters are empty on the file, image or
        // link tab; the message tab is left empty.
        if (TabNeedsDefaultRange(_chatSearchTab) && kw.Length == 0 && userId == null && from == null && to == null)
        {
            from = new DateTime(2000, 1, 1);
            to = DateTime.Today.AddDays(1);
        }
        return (kw, userId, from, to);
    }

    private async Task RunChatSearchAsync()
    {
        // Without a conversation bound by OpenChatSearchPanel there is nothing to search.
        if (_chatSearchConvId == 0) return;
        var (kw, userId, from, to) = EffectiveChatSearchFilters();

        // Only calendar dates are compared, so equal start and end dates are allowed.
        if (from != null && to != null && from.Value.Date > to.Value.Date)
        {
            LblChatSearchInfo.Text = "开始日期不能晚于结束日期";
            return;
        }
        // Completely empty filters send no request; the info line asks for a person or a time
        // range and the empty state is shown.
        if (kw.Length == 0 && userId == null && from == null && to == null)
        {
            LblChatSearchInfo.Text = TabNeedsDefaultRange(_chatSearchTab)
                ? "正在翻本群的文件…"
                : "选一个人，或选一个时间段（关键词也可以不填）";
            ShowSearchEmptyState();
            return;
        }

        // The keyword is kept for building rows on later pages as well.
        _chatSearchKeyword = kw;
        // The loading flag blocks scroll paging while the first page is in flight.
        _chatSearchLoading = true;
        LblChatSearchInfo.Text = "";
        ShowSearchLoadingState();
        try
        {
            // A null cursor requests the first page of 50; the kind comes from the active tab.
            var resp = await App.Api.SearchMessagesAsync(kw, 50, userId, from, to, _chatSearchConvId, null, SearchKindForTab());
            // Old rows, hits and the date key are cleared only after the response arrives, so the
            // first new row always gets a date header.
            LstChatSearchResults.Items.Clear();
            _chatSearchHits.Clear();
            _chatSearchLastDateKey = "";
            if (!resp.Success || resp.Data == null) { ShowSearchFailedState(resp.Message ?? "网络/服务端没回话"); return; }
            AppendSearchRows(resp.Data);
            // The cursor is the smallest id in the raw response, before link filtering, so
            // filtering out rows never stalls paging.
            _chatSearchOldestId = resp.Data.Count > 0 ? resp.Data.Min(x => x.Id) : 0;
            // A full page of 50 is taken to mean more exists. Exactly 50 total messages cost one
            // extra request, which returns none and shows "已经到最早了".
            _chatSearchHasMore = resp.Data.Count >= 50;
            // The empty state appears only when nothing matched and no more pages exist. A full
            // link-tab page without links reports 0 found and leaves the rest to scrolling.
            if (_chatSearchHits.Count == 0 && !_chatSearchHasMore) { ShowSearchEmptyState(); return; }
            LblChatSearchInfo.Text = $"找到 {_chatSearchHits.Count} 条" + (_chatSearchHasMore ? "（继续往下滑看更早的）" : "");
        }
        finally { _chatSearchLoading = false; }
    }

    /// <summary>内部滚动条滚到底（和 MsgList 下拉加载一样：接近底部就追加下一页）。</summary>
    private async void LstChatSearchResults_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // No paging when there are no more pages, a request is in flight, or there is no cursor
        // yet.
        if (!_chatSearchHasMore || _chatSearchLoading || _chatSearchOldestId <= 0) return;
        // The next page loads once the bottom is within 80 pixels.
        if (e.ExtentHeight - (e.VerticalOffset + e.ViewportHeight) > 80) return;
        _chatSearchLoading = true;
        // A footer row shows while the page loads and is removed in finally, even after a failure.
        var footer = BuildSearchPagingFooter();
        LstChatSearchResults.Items.Add(footer);
        try
        {
            var (kw, userId, from, to) = EffectiveChatSearchFilters();
            // Filters are read from the controls again at scroll time, and the oldest loaded id is
            // passed as the cursor for older messages.
            var resp = await App.Api.SearchMessagesAsync(kw, 50, userId, from, to, _chatSearchConvId, _chatSearchOldestId, SearchKindForTab());
            // A failed page quietly stops further paging.
            if (!resp.Success || resp.Data == null) { _chatSearchHasMore = false; return; }
            if (resp.Data.Count == 0) { _chatSearchHasMore = false; LblChatSearchInfo.Text = "已经到最早了"; return; }
            AppendSearchRows(resp.Data);
            _chatSearchOldestId = resp.Data.Min(x => x.Id);
            _chatSearchHasMore = resp.Data.Count >= 50;
            LblChatSearchInfo.Text = $"已加载 {_chatSearchHits.Count} 条" + (_chatSearchHasMore ? "（继续往下滑看更早的）" : "（到底了）");
        }
        finally
        {
            LstChatSearchResults.Items.Remove(footer);
            _chatSearchLoading = false;
        }
    }

    private void AppendSearchRows(IEnumerable<MessageDto> items)
    {
        foreach (var m in items)
        {
            // Messages dropped by the tab filter get neither a row nor a hit, so the counts show
            // only what is displayed.
            if (!MatchesSearchTab(m)) continue;
            // A date header is added whenever the day differs from the previous row's. The key
            // carries across pages, so a page that continues the same day adds no second header.
            var key = m.CreatedAt.Date.ToString("yyyy-MM-dd");
            if (key != _chatSearchLastDateKey) { _chatSearchLastDateKey = key; LstChatSearchResults.Items.Add(BuildSearchDateHeader(m.CreatedAt.Date)); }
            _chatSearchHits.Add(m);
            LstChatSearchResults.Items.Add(BuildSearchResultRow(m, _chatSearchKeyword));
        }
    }
}
