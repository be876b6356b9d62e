/*
 * Fills the main window with fixed sample data so that its list, member picker, input box and
 * in-chat search views can be shown without a server, and moves the chat view to a message picked
 * from search results. The preview methods only set control visibility, item lists and the fields
 * that the window's render and search helpers read; they load nothing over the network. A jump
 * starts from a double-click or Enter on a search result and goes through JumpToChatSearchHitAsync
 * to JumpToMessageAsync. That method may replace the cached page for the open conversation, then
 * renders, finds the bubble by its Tag, scrolls to it, flashes it and highlights the search terms.
 * It shares _msgs, _currentConvId, the paging fields and the search-hit fields with the rest of
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only "group" and "contacts" (either case) get their own layouts; any other value, null
    /// included, shows the message list. Any exception is written to standard error as its type
    /// name and message.
    /// </summary>
    internal void PrepareListPreview(string kind)
    {
        try
        {
            var now = DateTime.Now;
            if (string.Equals(kind, "group", StringComparison.OrdinalIgnoreCase))
            {
                // —— 群聊管理：左侧分组列表（管理/邀约/客情/置顶/未分组/＋新建）+ 右栏群聊介绍 ——（接通后用真分组名，这里先用候选名占位）
                PaneMsg.Visibility = Visibility.Collapsed;
                PaneChat.Visibility = Visibility.Collapsed;
                PaneContact.Visibility = Visibility.Collapsed;
                PaneContactDetail.Visibility = Visibility.Collapsed;
                // The group view is the only one that shows both group panes; the message, chat
                // and contact panes are hidden.
                PaneGroup.Visibility = Visibility.Visible;
                PaneGroupDetail.Visibility = Visibility.Visible;
                LstGroups.Items.Clear();
                LstGroups.Items.Add("📁 管理　(0)");
                LstGroups.Items.Add("📁 邀约　(6)");
                LstGroups.Items.Add("📁 客情　(4)");
                LstGroups.Items.Add("📌 置顶　(2)");
                LstGroups.Items.Add("　未分组　(54)");
                LstGroups.Items.Add("＋ 新建分组…");
                // Index 1 is selected, and the detail title and subtitle are set by hand to match
                // that entry rather than read from the selection.
                LstGroups.SelectedIndex = 1;
                ApplyNavSelection("group");
                GroupDetailTitle.Text = "📁 邀约";
                GroupDetailSub.Text = "6 个会话（双击进聊天）";
                return;
            }

            // 点「通讯录」按钮 = 把「联系人」列表摆出来，后面跟一块联系人详情（头像/备注/微信号…）
            if (string.Equals(kind, "contacts", StringComparison.OrdinalIgnoreCase))
            {
                PaneMsg.Visibility = Visibility.Collapsed;
                PaneChat.Visibility = Visibility.Collapsed;
                // The contacts view shows the contact list and its detail pane and hides the other
                // four panes.
                PaneContact.Visibility = Visibility.Visible;
                PaneContactDetail.Visibility = Visibility.Visible;
                PaneGroup.Visibility = Visibility.Collapsed;
                PaneGroupDetail.Visibility = Visibility.Collapsed;
                // The first row has Kind "header" and only header text; each person row carries a
                // title, a subtitle and a one-character avatar taken from the name.
                var contactRows = new List<ContactRow>
                {
                    new() { Kind = "header", HeaderText = "本店同事（16） · 只看得到本店的人" },
                    new() { Title = "阿亮", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "阿" },
                    new() { Title = "阿紫", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "阿" },
                    new() { Title = "冰冰", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "冰" },
                    new() { Title = "乐乐", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "乐" },
                    new() { Title = "利利", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "利" },
                    new() { Title = "玲玲", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "玲" },
                    new() { Title = "钱钱", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "钱" },
                    new() { Title = "茜茜", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "茜" },
                    new() { Title = "许文博", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "许" },
                    new() { Title = "甜甜", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "甜" },
                    new() { Title = "周琳", SubText = "祁阳店-AlvoRio · 同事", AvatarText = "周" },
                };
                // Contacts are bound through ItemsSource, while the group list above is filled
                // through Items directly.
                LstContacts.ItemsSource = contactRows;
                ApplyNavSelection("contact");
                return;
            }

            // The message view is the fallback, and it shows the message list together with the
            // chat pane.
            PaneMsg.Visibility = Visibility.Visible;
            PaneContact.Visibility = Visibility.Collapsed;
            PaneGroup.Visibility = Visibility.Collapsed;
            PaneChat.Visibility = Visibility.Visible;
            PaneContactDetail.Visibility = Visibility.Collapsed;
            PaneGroupDetail.Visibility = Visibility.Collapsed;
            ApplyNavSelection("msg");
            // Each tuple holds a title, the preview text, minutes since the last message, the
            // unread count and the pinned flag.
            var raw = new[]
            {
                ("全员协同-AlvoRio 祁阳店", "祁阳-小忆：③ 引导师（QY26101708）✅ 已录引导师客情", 2, 0, true),
                ("前期-客情记录群 祁阳店", "祁阳-睿睿客情：⚠ 图片我看不了内容，把名字打成文字发我", 18, 5, true),
                ("业绩报彩 祁阳店-AlvoRio", "祁阳-阿發报彩：[卡片] 🔍 引导师业绩汇总（今日 6 单）", 46, 0, true),
                ("摄影部-导片群 祁阳店", "祁阳-莎莎：☑ @欣欣 客户「韩露…」导片完成", 95, 0, true),
                ("选片录音成长 祁阳店", "祁阳-柒柒：请把选片录音（音频/文字）发我，我来归档", 180, 128, true),
                ("上门协调群 祁阳店", "林峰：【接线自测-改前对照】祁阳店上门链路正常", 1500, 0, true),
                ("私域-数据中枢 祁阳店", "祁阳-特朗普：听得到，接线正常 ☑", 1600, 0, true),
                ("设计部后期-协调群 祁阳店", "祁阳-龙葵：【星桥接线自测-祁阳店】已连通", 1700, 0, true),
                ("客服回访-协调群 祁阳店", "祁阳-瑶光：【星桥接线自测-祁阳店】已连通", 2800, 0, true),
                ("群头像九宫格-测试群", "这是一条很长很长的预览，用来验证单行截断和末尾的省略号是否会出现，不该换行", 4200, 2, false),
                ("转发测试群", "周琳：[文件] 样例AI-客情ERP-20261018.zip", 9000, 0, false),
                ("文件传输助手", "晨光小叶：明天九点的单子记得提醒", 200000, 0, false),
            };
            var convs = new List<ConversationDto>();
            // Ids start at 501 and go up by one per row, so the twelve rows get ids 501 to 512.
            var cid = 501;
            foreach (var (title, preview, minutes, unread, pinned) in raw)
            {
                // The last-message time is now minus the row's minutes, so 1500 gives 25 hours ago
                // and 200000 gives about 139 days ago. Every row is a group with a member count of
                // 18.
                convs.Add(new ConversationDto
                {
                    Id = cid++,
                    Kind = ConversationKind.Group,
                    Title = title,
                    MemberCount = 18,
                    UnreadCount = unread,
                    IsPinned = pinned,
                    LastMessageAt = now.AddMinutes(-minutes),
                    LastMessage = new MessageDto { Id = 1, ConversationId = cid, SenderName = "预览", Kind = MessageKind.Text, Content = preview, CreatedAt = now.AddMinutes(-minutes) },
                });
            }
            // 分组预览（已确认的候选名）：推介 2 个 + 客情 1 个，其余未分组
            if (convs.Count > 2) { convs[1].GroupTag = "推介"; convs[2].GroupTag = "推介"; }
            // The count guards keep short lists from throwing; with twelve rows both tags apply,
            // to indexes 1 and 2 and to index 10.
            if (convs.Count > 10) { convs[10].GroupTag = "客情"; }
            // The sample list is kept in _previewConvs, and the two lists are bound to the shared
            // row collections before RenderConvRows is given the samples.
            _previewConvs = convs;
            LstConv.ItemsSource = _rows;
            PinTiles.ItemsSource = _pinTileRows;
            RenderConvRows(convs);
        }
        catch (Exception ex) { Console.Error.WriteLine("list-preview: " + ex.GetType().Name + " " + ex.Message); }
    }

    internal void PrepareSelectMemberPreview()
    {
        try
        {
            PnlChatSearch.Visibility = Visibility.Visible;
            PnlSearchMembers.Visibility = Visibility.Visible;
            // Both stores are cleared first, so calling the method again does not duplicate
            // entries.
            _chatMemberById.Clear();
            CmbChatSearchUser.Items.Clear();
            var members = new[]
            {
                (901, "洋洋", true),
                (902, "周琳", true),
                (903, "利利", false),
            };
            foreach (var (userId, name, hasAvatar) in members)
            {
                var member = new ConversationMemberDto
                {
                    UserId = userId,
                    DisplayName = name,
                    Avatar = hasAvatar ? "/api/files/900" + userId : null,
                };
                _chatMemberById[userId] = member;
                // The item's Tag holds the user id, which is the key into _chatMemberById.
                CmbChatSearchUser.Items.Add(new ComboBoxItem { Content = name, Tag = userId });
            }
            // An empty filter is passed, so the member list starts unfiltered.
            FillSearchMemberList(string.Empty);
        }
        catch { }
    }

    /// <summary>
    /// Only "empty" (either case) leaves the box blank with its hint visible; any other state shows
    /// two lines of typed text.
    /// </summary>
    internal void PrepareInputCardPreview(string state = "typing")
    {
        try
        {
            MsgPanel.Children.Clear();
            var now = DateTime.Now;
            var samples = new[]
            {
                (1, "荣荣", "这批取件通知发了吗？客户问了好几次", 95),
                (2, "小燕", "上午发了 3 家，还差郴州的两家", 93),
                (3, "婷婷", "收到，下午统一回访一遍", 88),
            };
            foreach (var (userId, name, text, minutes) in samples)
            {
                // Bubble ids are 2000 plus the minutes (2095, 2093, 2088), so they do not clash
                // with the 1000-based ids in the search preview.
                MsgPanel.Children.Add(Bubble(new MessageDto
                {
                    Id = 2000 + minutes,
                    ConversationId = 1,
                    SenderUserId = userId,
                    SenderName = name,
                    Kind = MessageKind.Text,
                    Content = text,
                    CreatedAt = now.AddMinutes(-minutes),
                }));
            }
            if (string.Equals(state, "empty", StringComparison.OrdinalIgnoreCase))
            {
                TxtInput.Text = "";
                LblInputHint.Visibility = Visibility.Visible;
            }
            else
            {
                TxtInput.Text = "收到，下午统一回访一遍。\n郴州那两家我今天盯完";
                // The caret is put after the last character, so the box looks as if the user just
                // finished typing.
                TxtInput.CaretIndex = TxtInput.Text.Length;
                LblInputHint.Visibility = Visibility.Collapsed;
            }
        }
        catch { }
    }

    internal void PrepareSearchPreview(string state = "normal")
    {
        try
        {
            PnlChatSearch.Visibility = Visibility.Visible;
            PnlSearchMembers.Visibility = Visibility.Collapsed;
            PnlSearchTime.Visibility = Visibility.Collapsed;
            // Unlike the other previews, this check is case-sensitive. "files", "images" and
            // "links" select their tabs; "normal", "loading", "empty" and any other value select
            // "msg".
            _chatSearchTab = state == "files" ? "file" : state == "images" ? "image" : state == "links" ? "link" : "msg";
            UpdateSearchTabs();
            // Before layout ActualHeight may be 0, so 760 stands in. At 760 the list gets
            // 760*0.7-300 = 232; at 600 the result, 120, is raised to the 160 floor.
            var height = ActualHeight > 200 ? ActualHeight : 760;
            LstChatSearchResults.MaxHeight = Math.Max(160, height * 0.7 - 300);
            LblPillUser.Text = "婷婷";
            LblPillTime.Text = "近 90 天";
            TxtChatSearchKw.Text = "";
            LblChatSearchHint2.Visibility = Visibility.Visible;
            LblChatSearchInfo.Text = "婷婷 · 近 90 天";

            // The three sample bubbles are drawn first, so the loading and empty states still have
            // a chat behind the panel.
            MsgPanel.Children.Clear();
            var now = DateTime.Now;
            var samples = new[]
            {
                (1, "荣荣", "这批取件通知发了吗？客户问了好几次", 95),
                (2, "小燕", "上午发了 3 家，还差郴州的两家", 93),
                (3, "婷婷", "收到，下午统一回访一遍", 88),
            };
            foreach (var (userId, name, text, minutes) in samples)
            {
                MsgPanel.Children.Add(Bubble(new MessageDto
                {
                    Id = 1000 + minutes,
                    ConversationId = 1,
                    SenderUserId = userId,
                    SenderName = name,
                    Kind = MessageKind.Text,
                    Content = text,
                    CreatedAt = now.AddMinutes(-minutes),
                }));
            }

            // The loading and empty states return before any hits are built and clear the info
            // text that was set above.
            if (state == "loading")
            {
                LstChatSearchResults.Items.Clear();
                ShowSearchLoadingState();
                LblChatSearchInfo.Text = "";
                return;
            }
            if (state == "empty")
            {
                LstChatSearchResults.Items.Clear();
                ShowSearchEmptyState();
                LblChatSearchInfo.Text = "";
                return;
            }

            _chatSearchHits.Clear();
            // Resetting the last date key makes sure the first hit always gets a date header.
            _chatSearchLastDateKey = "";
            var today = DateTime.Today;
            // Hits are listed newest first, so each calendar day forms one unbroken run.
            var hits = new (DateTime At, string Text)[]
            {
                (today.AddHours(18).AddMinutes(9), "✅ 收到，客户「赵可馨」按**未填写问卷**处理"),
                (today.AddHours(17).AddMinutes(44), "孙雅琪的引导师：亚亚"),
                (today.AddHours(16).AddMinutes(53), "✅ 收到，客户「烜宝」按**未填写问卷**处理"),
                (today.AddHours(10).AddMinutes(27), "【邀约客情表 - 邀约客服 婷婷】0、订单已核对"),
                (today.AddDays(-1).AddHours(15).AddMinutes(1), "【邀约客情表 - 邀约客服 婷婷】0、明天拍摄 3 组"),
                (today.AddDays(-8).AddHours(11).AddMinutes(6), "拍摄总表发给我 @小忆"),
                (today.AddDays(-8).AddHours(10).AddMinutes(3), "陈思涵 不舒服 取消今天的拍摄"),
                (today.AddDays(-14).AddHours(9).AddMinutes(20), "吴佳怡明天是第一次来拍摄"),
            };
            // Ids count down from 5000, so newer hits get higher ids (5000 down to 4993).
            var id = 5000;
            foreach (var (at, text) in hits)
            {
                // The files and images states give every hit the same JSON file payload, the links
                // state keeps Text kind but swaps in a link sentence, and the other states use the
                // hit text.
                var msg = new MessageDto
                {
                    Id = id--,
                    ConversationId = 1,
                    SenderUserId = 3,
                    SenderName = "婷婷",
                    Kind = state == "files" ? MessageKind.File : state == "images" ? MessageKind.Image : MessageKind.Text,
                    Content = state == "files" ? "{\"fileId\":1,\"name\":\"拍摄总表-10月.xlsx\",\"url\":\"/api/files/1\",\"size\":12345}"
                        : state == "images" ? "{\"fileId\":2,\"name\":\"客情表.png\",\"url\":\"/api/files/2\",\"size\":9999}"
                        : state == "links" ? "参考文档：https://example.com/doc/123"
                        : text,
                    CreatedAt = at,
                };
                // A header is added only when the date changes. The days here are today (4 hits),
                // yesterday (1), eight days ago (2) and fourteen days ago (1), so four headers and
                // eight rows are added.
                var dateKey = msg.CreatedAt.Date.ToString("yyyy-MM-dd");
                if (dateKey != _chatSearchLastDateKey)
                {
                    _chatSearchLastDateKey = dateKey;
                    LstChatSearchResults.Items.Add(BuildSearchDateHeader(msg.CreatedAt.Date));
                }
                LstChatSearchResults.Items.Add(BuildSearchResultRow(msg, ""));
            }
        }
        catch { }
    }

    /// <summary>
    /// This is an async void event handler, so the jump runs after the handler returns control to
    /// the dispatcher.
    /// </summary>
    private async void LstChatSearchResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await JumpToChatSearchHitAsync();
    }

    private async void LstChatSearchResults_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter jumps; marking the key handled keeps the list from acting on it too.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await JumpToChatSearchHitAsync();
    }

    private async Task JumpToChatSearchHitAsync()
    {
        // Nothing happens unless the selected item is a ListBoxItem whose Tag is a MessageDto,
        // which rules out date headers.
        if (LstChatSearchResults.SelectedItem is not ListBoxItem item) return;
        if (item.Tag is not MessageDto msg) return;
        await JumpToMessageAsync(msg);
    }

    private async Task JumpToMessageAsync(MessageDto target)
    {
        // Only messages in the open conversation can be jumped to; other hits are ignored.
        if (target.ConversationId != _currentConvId) return;
        if (!_msgs.TryGetValue(target.ConversationId, out var list))
        {
            list = new List<MessageDto>();
            _msgs[target.ConversationId] = list;
        }

        // 目标不在已加载的消息里：以它为锚点重新拉一页
        if (list.Count == 0 || list.All(x => x.Id != target.Id))
        {
            // If the target is not in the cache, a page of up to 50 messages is requested with
            // target.Id + 1 as its anchor argument.
            var res = await App.Api.GetMessagesAsync(target.ConversationId, target.Id + 1, null, 50);
            // The user may switch conversations while the request runs, so the check is repeated
            // and a stale result is dropped.
            if (target.ConversationId != _currentConvId) return;
            if (!res.Success || res.Data == null || res.Data.Items.Count == 0)
            {
                LblStatusBar.Text = "没拉到那条消息（可能已经被删了）";
                return;
            }
            // The page replaces the cached list. The oldest id drives loading older messages, the
            // cursor restarts at the newest id, and the load-more button follows HasMore.
            _msgs[target.ConversationId] = res.Data.Items;
            _oldestMsgId = res.Data.Items.Min(x => x.Id);
            _incrementCursor.Reset(target.ConversationId, res.Data.Items.Max(x => x.Id));
            _hasMoreHistory = res.Data.HasMore;
            BtnLoadMore.Visibility = _hasMoreHistory ? Visibility.Visible : Visibility.Collapsed;
            // This flag records that the view no longer ends at the latest message.
            _jumpedAwayFromLatest = true;
            RenderAll(target.ConversationId);
        }

        App.NoteAction("跳到某条消息 msg=" + target.Id + " 会话=" + target.ConversationId);
        // Layout is updated before and after EnsureAllMessagesRendered, so the bubbles exist in
        // the panel before FindBubbleElement and BringIntoView run.
        MsgScroll.UpdateLayout();
        EnsureAllMessagesRendered(target.ConversationId);
        MsgScroll.UpdateLayout();
        var bubble = FindBubbleElement(target.Id);
        if (bubble == null)
        {
            LblStatusBar.Text = $"跳到 {target.CreatedAt:MM-dd HH:mm} 那条时没画出来（刷新一下再试）";
            return;
        }
        bubble.BringIntoView();
        FlashBubble(bubble);
        // Terms are highlighted only when this message is the current search hit and there are
        // terms to mark.
        if (_searchHitMsgId == target.Id && _searchHitTerms.Length != 0)
        {
            HighlightBubbleText(bubble, _searchHitTerms);
        }
        // The search panel closes only after a successful jump; each failure path leaves it open
        // and explains why in the status bar.
        PnlChatSearch.Visibility = Visibility.Collapsed;
        LblStatusBar.Text = $"已跳到 {target.CreatedAt:MM-dd HH:mm} {target.SenderName} 那条";
    }

    /// <summary>
    /// Only the direct children of MsgPanel are scanned, and a child matches only when its Tag is a
    /// boxed long equal to the id.
    /// </summary>
    private FrameworkElement? FindBubbleElement(long messageId)
    {
        foreach (var child in MsgPanel.Children)
        {
            if (child is FrameworkElement fe && fe.Tag is long id && id == messageId)
            {
                return fe;
            }
        }
        return null;
    }

    private void FlashBubble(FrameworkElement el)
    {
        // Only Panels are flashed; any other element is left alone.
        if (el is not Panel panel) return;
        var old = panel.Background;
        panel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3C4"));
        // After 1800 ms the timer stops itself on its first tick and puts back the background
        // saved before the highlight.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            panel.Background = old;
        };
        timer.Start();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F 打开会话内搜索；已打开时把焦点放回关键词框
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            if (PnlChatSearch.Visibility == Visibility.Visible)
            {
                TxtChatSearchKw.Focus();
                return;
            }
            OpenChatSearchPanel();
            return;
        }
        // Escape is handled only while the search panel is open; otherwise it passes on to other
        // handlers.
        if (e.Key == Key.Escape && PnlChatSearch.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            PnlChatSearch.Visibility = Visibility.Collapsed;
        }
    }

    private void LstConv_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The row under the pointer is found from the original click source and selected, so the
        // context menu acts on the row that was right-clicked.
        var item = ItemsControl.ContainerFromElement(LstConv, NearestVisual(e.OriginalSource as DependencyObject)) as ListBoxItem;
        if (item != null) item.IsSelected = true;
        try
        {
            var row = item?.DataContext as SidebarItem;
            var isConv = row?.Conv != null;
            // A null fold list counts as empty. The fold item shows for conversations that are not
            // folded and the unfold item for folded ones, and rows without a conversation hide
            // both.
            var isFolded = isConv && (App.Ui.FoldedConvIds ?? new List<long>()).Contains(row!.Conv!.Id);
            MiFoldToBox.Visibility = isConv && !isFolded ? Visibility.Visible : Visibility.Collapsed;
            MiUnfoldFromBox.Visibility = isFolded ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }
}
