using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using TelveVo.Client.Assets;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    private void RefreshSubmittedCardIds(long convId, bool resetManualExpand = false)
    {
        _submittedCardIds.Clear();
        _submitMsgToCardIds.Clear();
        if (resetManualExpand)
            _submittedManualExpanded.Clear();
        if (!_msgs.TryGetValue(convId, out var list))
            return;
        foreach (var m in list)
        {
            // Recalled submits are skipped, so a recalled submission no longer counts its card as
            // submitted.
            if (m.Kind != MessageKind.CardSubmit || m.IsRecalled)
                continue;
            var s = ParseSubmit(m.Content);
            if (s is not null && s.CardMessageId > 0)
            {
                _submittedCardIds.Add(s.CardMessageId);
                _submitMsgToCardIds[m.Id] = s.CardMessageId;
            }
        }
        try
        {
            // Once a card has been submitted, any stored fold override for it is dropped. The file
            // is saved only if something was actually removed.
            if (_submittedCardIds.Count > 0 &&
                App.Ui.CardFoldOverrides.TryGetValue(convId.ToString(), out var over) && over.Count > 0)
            {
                bool dirty = false;
                foreach (var cid in _submittedCardIds)
                    if (over.Remove(cid))
                        dirty = true;
                if (dirty)
                    App.Ui.Save();
            }
        }
        catch
        {
        }
    }

    private void RepaintCardIfRendered(long cardId)
    {
        // Only cards in the open conversation are repainted. Zero ids mean nothing is open or
        // there is no card.
        if (cardId <= 0 || _currentConvId == 0)
            return;
        if (!_msgs.TryGetValue(_currentConvId, out var list))
            return;
        var card = list.FirstOrDefault(x => x.Id == cardId);
        if (card is null)
            return;
        // An unsubmitted card with a stored fold override is left untouched, keeping the user's
        // manual fold state.
        if (!_submittedCardIds.Contains(cardId))
        {
            try
            {
                if (App.Ui.CardFoldOverrides.TryGetValue(_currentConvId.ToString(), out var over)
                    && over.ContainsKey(cardId))
                    return;
            }
            catch
            {
            }
        }
        ReplaceBubbleInPlace(card);
    }

    private void ClearCardFoldOverride(MessageDto m)
    {
        try
        {
            var key = m.ConversationId.ToString();
            if (App.Ui.CardFoldOverrides.TryGetValue(key, out var over) && over.Remove(m.Id))
                App.Ui.Save();
        }
        catch
        {
        }
    }

    private void RenderAll(long convId)
    {
        _renderGeneration++;
        _restRendering = false;
        _rxHosts.Clear();
        MsgPanel.Children.Clear();
        DateTime? lastDay = null;
        var dividerInserted = _unreadDividerAfterId <= 0; // 没有未读起点就不插红线
        foreach (var m in _msgs[convId])
        {
            // 个人化：未读起点那条之前，先插一条「以下是新消息」红线（只插一次）
            if (!dividerInserted && m.Id > _unreadDividerAfterId)
            {
                MsgPanel.Children.Add(UnreadDivider());
                dividerInserted = true;
            }
            // QQ 风格：跨天时段头（今天 / 昨天 / 某年某月某日）
            if (lastDay is null || lastDay.Value.Date != m.CreatedAt.Date)
            {
                MsgPanel.Children.Add(DaySeparator(m.CreatedAt));
                lastDay = m.CreatedAt.Date;
            }
            MsgPanel.Children.Add(Bubble(m));
        }
    }

    // 分两阶段渲染
    // 第一阶段：先画最后12条消息
    // 第二阶段：后台继续渲染老消息
    private void RenderAllProgressive(long convId)
    {
        if (LegacyRichTextCards)
        {
            RenderAll(convId);
            ScrollToEnd();
            return;
        }
        // Lists of up to 12 messages are drawn in one go, with no background stage.
        if (!_msgs.TryGetValue(convId, out var all) || all.Count <= FirstScreenMessages)
        {
            RenderAll(convId);
            ScrollToEnd();
            return;
        }

        _renderGeneration++;
        var gen = _renderGeneration;
        _restRendering = false;
        _restConvId = convId;
        _rxHosts.Clear();
        MsgPanel.Children.Clear();

        // Markers are worked out over the whole list before any drawing. A day header on the first
        // of the 12 newest messages then depends on the real previous message, and older batches
        // reuse the same flags.
        var needDay = new bool[all.Count];
        var needUnread = new bool[all.Count];
        var dividerInserted = _unreadDividerAfterId <= 0;
        for (var j = 0; j < all.Count; j++)
        {
            // The list is assumed ordered by Id. The divider goes before the first message whose
            // Id exceeds the unread point, and only once.
            if (!dividerInserted && all[j].Id > _unreadDividerAfterId)
            {
                needUnread[j] = true;
                dividerInserted = true;
            }
            // A header goes before index j only when its date differs from j-1. For example, 09:00
            // and 18:00 on one day share a single header.
            needDay[j] = j == 0 || all[j - 1].CreatedAt.Date != all[j].CreatedAt.Date;
        }

        var start = all.Count - FirstScreenMessages;
        for (var i = start; i < all.Count; i++)
        {
            if (needUnread[i])
                MsgPanel.Children.Add(UnreadDivider());
            if (needDay[i])
                MsgPanel.Children.Add(DaySeparator(all[i].CreatedAt));
            MsgPanel.Children.Add(Bubble(all[i]));
        }
        ScrollToEnd();

        if (start <= 0)
            return;

        ScheduleOlderMessages(convId, start, needDay, needUnread, gen);
    }

    private void ScheduleOlderMessages(long convId, int start, bool[] needDay, bool[] needUnread, int gen)
    {
        _restRendering = true;
        var next = start;
        // Each pass runs at Background priority, so input and layout get through between batches.
        // The chain re-queues itself until index 0 is reached.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A newer render or a conversation switch bumps _renderGeneration or changes
            // _currentConvId, which makes every queued pass of the old chain return here.
            if (gen != _renderGeneration || _currentConvId != convId)
                return;
            if (!_msgs.TryGetValue(convId, out var cur) || cur.Count <= next)
            {
                _restRendering = false;
                return;
            }
            const int batch = OlderChunkMessages;
            // Clamped at 0 so the last batch may be shorter than OlderChunkMessages.
            var end = Math.Max(0, next - batch);
            // Inserting at 0, 1, 2 … puts the batch, with its markers, above what is already shown
            // and in chronological order. For next = 28 and a batch of 10, messages 18..27 land at
            // the top.
            var insert = 0;
            for (var k = end; k < next; k++)
            {
                if (needUnread[k])
                {
                    MsgPanel.Children.Insert(insert++, UnreadDivider());
                }
                if (needDay[k])
                {
                    MsgPanel.Children.Insert(insert++, DaySeparator(cur[k].CreatedAt));
                }
                MsgPanel.Children.Insert(insert++, Bubble(cur[k]));
            }
            next = end;
            if (next <= 0)
            {
                _restRendering = false;
                return;
            }
            ScheduleOlderMessages(convId, next, needDay, needUnread, gen);
        }), DispatcherPriority.Background);
    }

    private void EnsureAllMessagesRendered(long convId)
    {
        if (!_restRendering || _restConvId != convId)
            return;
        // Bumping the generation cancels the pending batches before the synchronous full render,
        // so nothing is inserted twice.
        _renderGeneration++;
        _restRendering = false;
        if (_msgs.ContainsKey(convId))
            RenderAll(convId);
    }

    private static UIElement DaySeparator(DateTime t)
    {
        // "Today" and "yesterday" are judged against the local DateTime.Today.
        string label = t.Date == DateTime.Today ? "今天"
            : t.Date == DateTime.Today.AddDays(-1) ? "昨天"
            : t.ToString("yyyy年M月d日");
        return new TextBlock
        {
            Text = label,
            FontSize = 11.5,
            Margin = new Thickness(0, 10, 0, 10),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#9AA5B1")!
        };
    }

    // 个人化：进会话时未读起点上方显示一条红线「以下是新消息」
    private static UIElement UnreadDivider()
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 10),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        var red = (Brush)new BrushConverter().ConvertFromString("#E06C6C")!;
        panel.Children.Add(new Border
            { Width = 60, Height = 1, Background = red, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(new TextBlock { Text = "以下是新消息", FontSize = 10.5, Foreground = red });
        panel.Children.Add(new Border
            { Width = 60, Height = 1, Background = red, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        return panel;
    }

    private void EnterMultiSelect(MessageDto? from)
    {
        if (_currentConvId == 0)
            return;
        _multiSelect = true;
        _multiSelIds.Clear();
        if (from is not null)
            _multiSelIds.Add(from.Id);
        MultiBar.Visibility = Visibility.Visible;
        // A full re-render after the flag changes rebuilds every bubble under the new mode.
        RenderAll(_currentConvId);
        UpdateMultiCount();
    }

    private void UpdateMultiCount()
    {
        if (LblMultiCount is null)
            return;
        LblMultiCount.Text = "已选 " + _multiSelIds.Count + " 条";
    }

    private void ExitMultiSelect()
    {
        _multiSelect = false;
        _multiSelIds.Clear();
        MultiBar.Visibility = Visibility.Collapsed;
        if (_currentConvId != 0)
            RenderAll(_currentConvId);
    }

    private void BtnMultiCancel_Click(object sender, RoutedEventArgs e)
    {
        ExitMultiSelect();
    }

    private void BtnMultiCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_currentConvId == 0 || !_msgs.TryGetValue(_currentConvId, out var all))
            return;
        // Sorting by Id puts the copied text in chronological order, whatever order the messages
        // were ticked in.
        var picked = all.Where(x => _multiSelIds.Contains(x.Id)).OrderBy(x => x.Id).ToList();
        if (picked.Count == 0)
        {
            LblStatusBar.Text = "先勾选几条消息";
            return;
        }
        var sb = new System.Text.StringBuilder();
        foreach (var m in picked)
        {
            sb.AppendLine($"[{m.CreatedAt:MM-dd HH:mm}] {m.SenderName}：" +
                          (m.Kind == MessageKind.Text ? m.Content : PreviewText(m)));
        }
        if (TelveVo.Client.Services.ClipboardFast.TrySetText(sb.ToString().TrimEnd(), out var error))
        {
            LblStatusBar.Text = $"已复制 {picked.Count} 条（纯文字）";
            return;
        }
        LblStatusBar.Text = "复制失败：" + error;
    }

    private async void BtnMultiForward_Click(object sender, RoutedEventArgs e)
    {
        if (_currentConvId == 0 || !_msgs.TryGetValue(_currentConvId, out var all))
            return;
        var picked = all.Where(x => _multiSelIds.Contains(x.Id)).OrderBy(x => x.Id).ToList();
        if (picked.Count == 0)
        {
            LblStatusBar.Text = "先勾选几条消息";
            return;
        }
        var target = PickForwardTarget();
        if (target is null)
            return;
        int ok = 0, fail = 0;
        // Messages are sent one at a time, so they arrive in order. A failure is counted and the
        // loop continues.
        foreach (var m in picked)
        {
            // Non-text messages are sent as their preview text behind a forward tag.
            var body = m.Kind == MessageKind.Text ? m.Content : "[转发] " + PreviewText(m);
            // Every forwarded message gets its own fresh client key.
            var r = await App.Api.SendAsync(target.Id, body, "fwd-" + Guid.NewGuid().ToString("N"));
            if (r.Success) ok++; else fail++;
        }
        LblStatusBar.Text = $"已转发 {ok} 条到「{target.Title}」" + (fail > 0 ? $"，{fail} 条没转成" : "");
        ExitMultiSelect();
    }

    private ConversationDto? PickForwardTarget()
    {
        var dlg = new Window
        {
            Title = "转发到…",
            Width = 380,
            Height = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = Brushes.White,
            ShowInTaskbar = false,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        var sp = new DockPanel { Margin = new Thickness(14) };
        var lb = new ListBox { FontSize = 13, BorderThickness = new Thickness(0) };
        // Conversations with no last message time sort last.
        foreach (var c in _allConvs.OrderByDescending(x => x.LastMessageAt ?? DateTime.MinValue))
            lb.Items.Add(new ListBoxItem
                { Content = (c.Kind == ConversationKind.Group ? "群 · " : "私聊 · ") + c.Title, Tag = c,
                  Padding = new Thickness(6, 5, 6, 5) });
        var btns = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var ok = new Button { Content = "转发到选中的会话", Padding = new Thickness(12, 5, 12, 5) };
        var cancel = new Button { Content = "取消", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        btns.Children.Add(ok);
        btns.Children.Add(cancel);
        // The buttons are docked and added before the list, so the list as the last child fills
        // the remaining space.
        DockPanel.SetDock(btns, Dock.Bottom);
        sp.Children.Add(btns);
        sp.Children.Add(lb);
        dlg.Content = sp;
        ConversationDto? picked = null;
        cancel.Click += (_, _) => dlg.Close();
        ok.Click += (_, _) =>
        {
            // OK without a selection keeps the dialog open. Cancel or closing the window returns
            // null.
            if (lb.SelectedItem is ListBoxItem li && li.Tag is ConversationDto c2)
            {
                picked = c2;
                dlg.Close();
            }
        };
        dlg.ShowDialog();
        return picked;
    }

    private async void BtnLoadMore_Click(object sender, RoutedEventArgs e)
    {
        // _loadingHistory blocks a second click while a page is in flight. The finally block
        // always clears it.
        if (_loadingHistory || _currentConvId == 0 || _oldestMsgId == 0)
            return;
        _loadingHistory = true;
        BtnLoadMore.Content = "正在加载…";
        try
        {
            // The conversation is captured before the await; a page that returns after a switch
            // to another conversation is dropped.
            var convId = _currentConvId;
            var r = await App.Api.GetMessagesAsync(convId, beforeId: _oldestMsgId, limit: 50);
            if (_currentConvId != convId) return;
            // A failed call is treated the same as an empty page, as the end of history, and hides
            // the button.
            if (!r.Success || r.Data is null || r.Data.Items.Count == 0)
            {
                _hasMoreHistory = false;
                BtnLoadMore.Visibility = Visibility.Collapsed;
                LblStatusBar.Text = "已经到最早了";
                return;
            }
            // 记下当前滚动位置，插入老消息后跳回原处（否则视口会跳走）
            var oldOffset = MsgScroll.VerticalOffset;
            var oldExtent = MsgScroll.ExtentHeight;
            _msgs[convId].InsertRange(0, r.Data.Items);
            RefreshSubmittedCardIds(convId);
            _oldestMsgId = _msgs[convId].Min(m => m.Id);
            _hasMoreHistory = r.Data.HasMore;
            BtnLoadMore.Visibility = _hasMoreHistory ? Visibility.Visible : Visibility.Collapsed;
            RenderAll(convId);
            // ExtentHeight only reflects the new children after a layout pass.
            MsgScroll.UpdateLayout();
            // The viewport shifts by the height the older messages added. With offset 0 and an
            // extent going from 2000 to 3500, the new offset is 1500 and the same message stays at
            // the top.
            MsgScroll.ScrollToVerticalOffset(oldOffset + (MsgScroll.ExtentHeight - oldExtent));
        }
        finally
        {
            _loadingHistory = false;
            BtnLoadMore.Content = "↑ 往上翻看更早的消息";
        }
    }

    private async Task PullIncrementAsync(long convId)
    {
        long after = _incrementCursor.Get(convId);
        // Without a remembered cursor there is no point to resume from, so nothing is pulled.
        if (after <= 0)
            return;
        int pulled = 0;
        // At most 50 pages of 200 are pulled, so up to 10,000 messages in one call.
        for (int page = 1; page <= Services.IncrementCursor.MaxPages; page++)
        {
            var r = await App.Api.GetMessagesAsync(convId, afterId: after, limit: Services.IncrementCursor.PageSize);
            if (!r.Success || r.Data is null || r.Data.Items.Count == 0)
                break;
            foreach (var m in r.Data.Items)
                AppendMessage(m);
            pulled += r.Data.Items.Count;
            // The cursor moves after every page, so a break or failure later resumes from the last
            // page received.
            after = r.Data.Items.Max(m => m.Id);
            _incrementCursor.Remember(convId, after);
            if (!Services.IncrementCursor.ShouldContinuePulling(r.Data.HasMore, page))
                break;
        }
        // Read is marked only when something actually arrived.
        if (pulled > 0)
            await App.Api.MarkReadAsync(convId);
    }

    private void AppendMessage(MessageDto m)
    {
        if (!_msgs.TryGetValue(m.ConversationId, out var list))
        {
            list = new List<MessageDto>();
            _msgs[m.ConversationId] = list;
        }
        // A message with the same Id is ignored, so a receipt and a broadcast of one message add
        // it once.
        if (list.Any(x => x.Id == m.Id))
            return; // 去重（发送回执/广播可能到 则）
        list.Add(m);
        _incrementCursor.Remember(m.ConversationId, m.Id);
        if (m.Kind == MessageKind.CardSubmit && !m.IsRecalled)
        {
            var s = ParseSubmit(m.Content);
            if (s is not null && s.CardMessageId > 0)
            {
                _submittedCardIds.Add(s.CardMessageId);
                _submittedManualExpanded.Remove(s.CardMessageId);
                _submitMsgToCardIds[m.Id] = s.CardMessageId;
                if (m.ConversationId == _currentConvId)
                    RepaintCardIfRendered(s.CardMessageId);
            }
        }
        if (m.ConversationId == _currentConvId)
        {
            // The new message is compared with the one before it. The first message in a list gets
            // no day header here, and no unread divider is ever added on append.
            bool needDay = list.Count >= 2 && list[^2].CreatedAt.Date != m.CreatedAt.Date;
            if (needDay)
                MsgPanel.Children.Add(DaySeparator(m.CreatedAt));
            MsgPanel.Children.Add(Bubble(m));
            // The view follows only when already within 80 px of the bottom. Otherwise the
            // count for the jump-to-latest control grows.
            if (IsNearBottom())
                ScrollToEnd();
            else
            {
                _newSinceScroll++;
                UpdateJumpLatest();
            }
        }
    }

    private bool IsNearBottom()
        => MsgScroll.ScrollableHeight - MsgScroll.VerticalOffset < 80;

    private bool RxMine(MessageReactionDto r)
    {
        int me = App.Api.Me?.Id ?? 0;
        // The server's Mine flag is used only when the user id is unknown or no UserIds are
        // listed.
        if (me > 0 && r.UserIds is { Count: > 0 })
            return r.UserIds.Contains(me);
        return r.Mine;
    }

    private void FillReactionStrip(WrapPanel panel, MessageDto m, List<MessageReactionDto> list)
    {
        panel.Children.Clear();
        panel.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var r in list)
            panel.Children.Add(ReactionChip(r, m));
    }
    private UIElement ReactionChip(MessageReactionDto r, MessageDto m)
    {
        bool mine = RxMine(r),
            ink = App.Ui.Theme == "ink";
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var rxImg = EmojiPainter.Image(r.Emoji);
        if (rxImg is not null)
            content.Children.Add(new System.Windows.Controls.Image
                { Source = rxImg, Width = 16, Height = 16, Stretch = Stretch.Uniform, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        else
            content.Children.Add(new TextBlock
            {
                Text = r.Emoji, FontSize = 13,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Microsoft YaHei UI"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
        content.Children.Add(new TextBlock
        {
            Text = r.Count.ToString(), FontSize = 11.5, Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                mine ? "#1A6B47" : ink ? "#C7D2DE" : "#46525F"))
        });
        var who = r.Names.Count > 0 ? string.Join("、", r.Names) : "有人";
        var tip = who + " 贴了「" + ObderelEmoji.NameOf(r.Emoji) + "」" + (r.ByBot ? "（机器人贴的）" : "")
                  + (mine ? "　·　点一下取消我贴的" : "　·　点一下我也贴一个");
        var chip = new UiaBorder
        {
            Margin = new Thickness(0, 0, 5, 4), Padding = new Thickness(6, 2, 8, 2),
            CornerRadius = new CornerRadius(11),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip,
            Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                mine ? (ink ? "#2F4A3D" : "#D7F2E4") : (ink ? "#2A333F" : "#EEF1F5"))),
            BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                mine ? "#4FC08D" : (ink ? "#3A4551" : "#D5DCE4"))),
            BorderThickness = new Thickness(1),
            Child = content
        };
        System.Windows.Automation.AutomationProperties.SetName(chip, $"{r.Emoji} {ObderelEmoji.NameOf(r.Emoji)}（{who}，{r.Count} 个）");
        System.Windows.Automation.AutomationProperties.SetHelpText(chip, tip);
        // The id combines message and emoji, so it is unique per chip.
        System.Windows.Automation.AutomationProperties.SetAutomationId(chip, $"react.{m.Id}.{r.Emoji}");
        // Copies captured by the click handler. A click adds when the reaction is not mine and
        // removes when it is.
        var emoji = r.Emoji;
        var mine2 = mine;
        chip.MouseLeftButtonUp += async (_, _) => await ToggleReactionAsync(m.Id, emoji, !mine2);
        return chip;
    }
    private async Task ToggleReactionAsync(long messageId, string emoji, bool add)
    {
        var r = await App.Api.ReactAsync(messageId, emoji, add); // mine 由服务端按调用人判
        // The server's message wins. The local text is only the fallback.
        LblStatusBar.Text = r.Message ?? (r.Success ? "好了" : "没贴成");
        if (r.Success) ApplyReactions(messageId, r.Data);
    }
    private void ApplyReactions(long messageId, List<MessageReactionDto>? list)
    {
        // A null list means no reactions remain.
        var rx = list ?? new List<MessageReactionDto>();
        MessageDto? m = null;
        // The list is stored on the first message found with this Id, whichever conversation holds
        // it.
        foreach (var kv in _msgs)
        {
            m = kv.Value.FirstOrDefault(x => x.Id == messageId);
            if (m is not null) { m.Reactions = rx; break; }
        }
        if (m is not null && _rxHosts.TryGetValue(messageId, out var wp)) { FillReactionStrip(wp, m, rx); return; }
        if (_rxHosts.TryGetValue(messageId, out var strip)) strip.Visibility = rx.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    private void OnReactionChanged(ReactionChangedDto d)
        => Dispatcher.Invoke(() => ApplyReactions(d.MessageId, d.Reactions));
}
