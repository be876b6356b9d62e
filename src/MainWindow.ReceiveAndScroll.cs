/*
 * Handles incoming chat events on the main window: received and recalled messages, connection
 * state changes, an offline polling timer, and the message area's scrolling with its "jump to
 * latest" button. Hub callbacks move onto the UI thread through Dispatcher.Invoke. They then
 * update the per-conversation cache _msgs, the conversation objects in _allConvs, the left-column
 * rows and the pinned tiles, and they touch on-screen bubbles only when the message belongs to
 * _currentConvId. Wheel input builds up in _wheelResidue and is applied as a clamped vertical
 * offset, while scroll changes drive the jump button together with _newSinceScroll. The
 * tree-walking helpers increment WheelTraversalHits while _inWheelHandler is set, so the test
 * probes can count traversals.
 */
using TelveVo.Client.Services;
using TelveVo.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;   // HashSet/List/Dictionary 必须
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelveVo.Client
{
    public partial class MainWindow : Window
    {
        private void OnMessageRecalled(MessageDto m)
        {
            // The whole recall runs on the UI thread. The recalled message carries the original
            // Id, so it overwrites the original in the cache, on screen, in card state and in the
            // previews, in that order.
            Dispatcher.Invoke(() =>
            {
                // 1) 不管是不是当前会话，先把缓存里的那条替换成墓碑
                if (_msgs.TryGetValue(m.ConversationId, out var cached))
                {
                    // Replacing by index keeps the cached order, so a later redraw from the cache
                    // puts the tombstone where the original sat. If the Id is not cached, nothing
                    // is added.
                    var idx = cached.FindIndex(x => x.Id == m.Id);
                    if (idx >= 0) cached[idx] = m;
                }

                // 2) 当前会话：原地替换那个气泡
                if (m.ConversationId == _currentConvId)
                    ReplaceBubbleInPlace(m);

                // 3) 当前会话：若是表单提交消息，刷新已提交卡并重绘对应的卡
                if (m.ConversationId == _currentConvId)
                {
                    long cId = 0;
                    // When Kind is CardSubmit the || short-circuits, so TryGetValue never runs and
                    // cId is still 0. The lookup below covers that case.
                    var isSubmit = m.Kind == MessageKind.CardSubmit || _submitMsgToCardIds.TryGetValue(m.Id, out cId);
                    if (isSubmit)
                    {
                        // If the message is not in _submitMsgToCardIds, cId stays 0 and
                        // RepaintCardIfRendered still receives 0.
                        if (cId <= 0)
                            _submitMsgToCardIds.TryGetValue(m.Id, out cId);
                        // The submitted-card set for the current conversation is rebuilt before
                        // the repaint, so the repainted card reflects the recall.
                        RefreshSubmittedCardIds(_currentConvId, false);
                        RepaintCardIfRendered(cId);
                    }
                }

                // 4) 更新预览（左栏/置顶瓷贴）
                var conv = _allConvs.FirstOrDefault(x => x.Id == m.ConversationId);
                // Previews change only when the recalled message is the one shown as the
                // conversation's last message. Recalling an older message leaves the previews as
                // they are.
                if (conv != null
                    && conv.LastMessage != null
                    && conv.LastMessage.Id == m.Id)
                {
                    conv.LastMessage = m;

                    // The row's Conv object is looked up separately from conv in _allConvs, and
                    // each one that is found gets the new preview.
                    var row = _rows.FirstOrDefault(r => r.Conv?.Id == m.ConversationId)?.Conv;
                    if (row != null) ApplyPreviewToRow(row, m, conv.MemberCount, conv.Kind);

                    var tile = _pinTileRows.FirstOrDefault(t => t.Id == m.ConversationId);
                    if (tile != null) ApplyPreviewToRow(tile, m, conv.MemberCount, conv.Kind);
                }
            });
        }

        // 删除已撤回消息的原气泡,然后在它原本的位置插进一个新气泡。
        private void ReplaceBubbleInPlace(MessageDto m)
        {
            try
            {
                // Nothing happens if no bubble for this Id is currently in MsgPanel.
                var old = FindBubbleElement(m.Id);
                if (old == null) return;
                var idx = MsgPanel.Children.IndexOf(old);
                if (idx < 0) return;
                MsgPanel.Children.RemoveAt(idx);
                // Removing and inserting at the same index keeps the neighbouring bubbles in
                // place, so the reading position does not jump.
                MsgPanel.Children.Insert(idx, Bubble(m));
            }
            catch { /* 撤回后 UI 刷新失败别炸掉事件回调 —— 兜底 */ }
            // 不调 ScrollToEnd（撤回不该把转录带走），保持阅读位置
        }

        void OnMessageReceived(MessageDto m)
        {
            // The async lambda becomes an async void delegate, so Invoke returns at the first
            // await, and the rest of the handler resumes later on the UI thread.
            Dispatcher.Invoke(async () =>
            {
                // 表单提交消息：标记对应表单卡为已提交
                if (m.Kind == MessageKind.CardSubmit)
                {
                    long localCardId = 0;
                    // When Content parses as a submit, the card id used is the one mapped from
                    // this message Id in _submitMsgToCardIds, or 0 if there is no mapping. The
                    // value extracted from Content is replaced by that lookup.
                    if (TryExtractSubmitCardId(m.Content, out var cid))
                    {
                        if (!_submitMsgToCardIds.TryGetValue(m.Id, out cid))
                            cid = 0;
                        localCardId = cid;
                    }
                    // If no id was found locally, the handler waits here for
                    // GetOrFetchSubmitCardIdAsync, so everything below runs only after that lookup
                    // finishes.
                    if (localCardId <= 0)
                        localCardId = await GetOrFetchSubmitCardIdAsync(m.Id, m.ConversationId);

                    // The current conversation is checked after the await because it may have
                    // changed while the id was being fetched. A card that isn't rendered is left
                    // alone.
                    if (m.ConversationId == _currentConvId
                        && localCardId > 0
                        && _renderedCards.TryGetValue(localCardId, out var ctl))
                    {
                        var empty = new Dictionary<int, CardResponseDto[]>();
                        // MarkSubmittedCard receives a one-entry map from the card id to the
                        // answer index read from the content, plus an empty response map.
                        var singleMap = new Dictionary<long, int[]>
                        {
                            [localCardId] = new[] { GetSelectedAnswerIndex(m.Content) }
                        };
                        MarkSubmittedCard(ctl, singleMap, empty);
                    }
                }

                // 更新缓存（当前会话的由下面的 AppendMessage 入缓存并上屏：先放进缓存的话它会当成重复，不画）
                if (m.ConversationId != _currentConvId)
                {
                    // Only messages for other conversations are cached here. The existing comment
                    // explains why the current conversation is left to AppendMessage.
                    if (!_msgs.ContainsKey(m.ConversationId))
                        _msgs[m.ConversationId] = new List<MessageDto>();
                    _msgs[m.ConversationId].Add(m);
                }

                // 更新该会话的左侧最近消息预览
                var conv = _allConvs.FirstOrDefault(c => c.Id == m.ConversationId);
                if (conv != null)
                {
                    // LastMessage is set for every received message, so the preview always shows
                    // the newest arrival.
                    conv.LastMessage = m;

                    // 同步到左栏行
                    var row = _rows.FirstOrDefault(r => r.Conv?.Id == m.ConversationId)?.Conv;
                    if (row != null) ApplyPreviewToRow(row, m, conv.MemberCount, conv.Kind);

                    // 同步命令前缀托盘，有变化才保存
                    bool trayChanged = false;
                    // HashSet.Add returns false for a prefix already in the tray, so repeated
                    // prefixes do not trigger a save. SaveTrayPrefixesSoon is called only when the
                    // set actually changed.
                    if (!string.IsNullOrEmpty(m.CommandPrefix) && _trayPrefixes.Add(m.CommandPrefix))
                        trayChanged = true;
                    else if (string.IsNullOrEmpty(m.CommandPrefix) && _trayPrefixes.RemoveWhere(p => p == m.CommandPrefix) > 0)
                        trayChanged = true;
                    if (trayChanged) SaveTrayPrefixesSoon();
                }

                if (m.ConversationId == _currentConvId)
                {
                    // AppendMessage both draws the bubble and puts the message into _msgs for the
                    // current conversation.
                    AppendMessage(m);

                    // 自己发的消息：立即标已读
                    if (m.SenderAccount == App.Session.Account)
                    {
                        // Marking as read runs off the UI thread. The current session token is
                        // copied into App.Api before the call, and a failed call is ignored.
                        _ = Task.Run(async () =>
                        {
                            App.Api.AuthToken = App.Session.Token ?? "";
                            try { await App.Api.MarkReadAsync(m.ConversationId); } catch { }
                        });
                    }
                }
                else
                {
                    // 不在当前会话：更新行预览 + 未读数
                    var sel = _allConvs.FirstOrDefault(c2 => c2.Id == m.ConversationId);
                    var cur = _rows.FirstOrDefault(r => r.Conv?.Id == m.ConversationId);
                    if (cur != null)
                    {
                        // The unread count goes up only when a left-column row exists for the
                        // conversation. A conversation with no row gets neither a count nor a
                        // preview update here.
                        if (sel != null) sel.UnreadCount++;
                        if (sel != null) ApplyPreviewToRow(cur.Conv, m, sel.MemberCount, sel.Kind);
                        RefreshRowUnread(cur);
                        // 置顶格同样即时刷最后一条预览
                        var tile = _pinTileRows.FirstOrDefault(t => t.Id == m.ConversationId);
                        if (tile != null && sel != null) ApplyPreviewToRow(tile, m, sel.MemberCount, sel.Kind);
                    }
                }

                // 再走一遍收消息的提醒：别人发到当前会话的标已读、按设置响铃 / 托盘提醒，最后刷新会话列表
                _ = HandleReceivedMessageAsync(m);
            });
        }

        void OnChatStateChanged(ChatConnSnapshot snapshot)
        {
            Dispatcher.Invoke(async () =>
            {
                // The previous state is captured before it is overwritten, so an
                // Offline-to-Connected transition can be detected below.
                var prev = _lastChatState;
                _lastChatState = snapshot.State;
                ApplyChatState(snapshot);
                // For any state other than Connected, only the status UI changes.
                if (snapshot.State != ChatConnState.Connected) return;
                try
                {
                    if (_currentConvId != 0)
                    {
                        // The conversation is joined again before pulling, so messages pushed
                        // after the join are not missed between the two calls.
                        await App.Chat.JoinAsync(_currentConvId);
                        // 重连后补拉当前会话的增量
                        await PullIncrementAsync(_currentConvId);
                    }
                    // The full conversation list is reloaded only when coming back from Offline,
                    // not from other intermediate states.
                    if (prev == ChatConnState.Offline)
                        await LoadConversationsAsync();
                }
                catch { }
            });
        }

        internal void ApplyChatState(ChatConnSnapshot snapshot)
        {
            // Describe turns the snapshot into a dot color string, status text and banner
            // settings. This method only copies those values into the controls.
            var ui = ChatConnection.Describe(snapshot);
            try
            {
                DotConn.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ui.DotColor));
            }
            catch
            {
                // 异常时不动现有颜色——DotConn 仍是初始默认色
            }
            LblConn.Text = ui.StatusText;
            if (ui.BannerVisible)
            {
                ConnBannerText.Text = ui.BannerText;
                ConnBanner.Visibility = Visibility.Visible;
            }
            else
            {
                ConnBanner.Visibility = Visibility.Collapsed;
            }
        }

        // 联网条「重连」：重启当前 Hub 连接，结果经 OnChatStateChanged 回到这里刷新；
        // 按钮在重启期间禁用防连点
        private async void BtnConnRetry_Click(object sender, RoutedEventArgs e)
        {
            BtnConnRetry.IsEnabled = false;
            try { await App.Chat.RestartAsync(); }
            catch { /* 重启抛错时按钮已被 finally 放开 */ }
            finally { BtnConnRetry.IsEnabled = true; }
        }

        // 仅测试用（ProbeAppend）：复用真实 AppendMessage（含气泡/Kind 分派/去重），
        // 返回该会话缓存里的消息条数，便于脚本判定“是否真的进了界面”而非仅入缓存
        internal int ProbeAppendMessageForTest(MessageDto m)
        {
            AppendMessage(m);
            // Returns -1 when the conversation has no cache list at all, which tells that case
            // apart from an empty list.
            return _msgs.TryGetValue(m.ConversationId, out var list) ? list.Count : -1;
        }

        // 仅测试用（Cursor Get）：读真实游标
        internal long ProbeCursorForTest(long conversationId) => _incrementCursor.Get(conversationId);
        internal static MainWindow.ConnUiProbe ProbeConnUiForTest(ChatConnSnapshot snapshot)
        {
            // A separate window instance, never shown, is used so the probe reads back the label,
            // banner, dot color (as Color.ToString) and retry text without touching the live
            // window.
            var probeWin = new MainWindow(true);
            probeWin.ApplyChatState(snapshot);
            var fillStr = (probeWin.DotConn.Fill as SolidColorBrush)?.Color.ToString() ?? string.Empty;
            return new MainWindow.ConnUiProbe(
                probeWin.LblConn.Text ?? string.Empty,
                probeWin.ConnBannerText.Text ?? string.Empty,
                probeWin.ConnBanner.Visibility == Visibility.Visible,
                fillStr,
                probeWin.BtnConnRetry.Content?.ToString() ?? string.Empty);
        }
        internal static bool ShouldRunOfflinePull(bool chatConnected, long currentConvId, bool switching, bool loading)
        {
            return !chatConnected && currentConvId != 0 && !switching && !loading;
        }

        void StartOfflinePullTimer()
        {
            // DispatcherTimer ticks on the UI thread, so the tick can read _currentConvId and the
            // switching and loading flags directly.
            _offlinePullTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(OfflinePullIntervalSeconds),
            };
            _offlinePullTimer.Tick += async (_, _) =>
            {
                // Each tick checks the conditions again, and the catch keeps one failed pull from
                // affecting later ticks.
                try
                {
                    if (!ShouldRunOfflinePull(App.Chat.IsConnected, _currentConvId, _convSwitching, _loadingHistory))
                        return;
                    await PullIncrementAsync(_currentConvId);
                }
                catch { /* 拉增量失败不影响下一 tick */ }
            };
            _offlinePullTimer.Start();
        }
        void ScrollToEnd()
        {
            // ★ 强制布局：Panel 气泡刚插入、ScrollViewer.ExtentHeight 还没更新，必须 UpdateLayout()
            //   才能让 ExtentHeight 拿到含新气泡的真实值，随后 ScrollToEnd 才能滚到底
            MsgScroll.UpdateLayout();
            MsgScroll.ScrollToEnd();
            // 已到底：清新消息计数、收起「↓ 回到最新」（滚动联动也会触发，这里是显式兜底）
            _newSinceScroll = 0;
            UpdateJumpLatest();
        }

        // ── 滚动联动：到底判定 + 新消息计数 ──
        void MsgScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged also fires when the extent grows, for example when a bubble is added,
            // so the button state follows new messages too.
            UpdateJumpLatest();
        }

        // ── 滚轮：直接由消息区 ScrollViewer 处理，不遍历视觉树 ──
        // 最近 150ms 内有过滚轮动作即视为正在滚动
        private bool IsWheelScrolling => (DateTime.UtcNow - _lastWheelAt).TotalMilliseconds < 150;

        void MsgScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A zero delta would only add a no-op entry to the log, so it is ignored.
            if (e.Delta == 0) return;
            // Ctrl+滚轮=缩放、Shift+滚轮=横滚——留给 ScrollViewer 默认处理
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
                return;
            // 宿主锁在本窗口 MsgScroll，Handled=true 防止事件冒泡给外层
            e.Handled = true;
            // Because Handled is set, the ScrollViewer's own wheel scrolling does not run, and
            // WheelCore is the only thing that moves the offset.
            WheelCore(e.Delta);
        }

        // 滚轮滚动核心（Preview 钩与可测试钩共用）：按 Delta 累积像素，取整后滚动并夹在可滚范围内
        private void WheelCore(int delta)
        {
            _lastWheelAt = DateTime.UtcNow;
            App.NoteAction($"滚轮 delta={delta} 会话={_currentConvId}");
            // Sub-pixel amounts build up in _wheelResidue. Math.Truncate rounds toward zero, so an
            // accumulated 120.6 scrolls 120 and carries 0.6, and -120.6 scrolls -120 and carries
            // -0.6.
            _wheelResidue += delta / WheelPixelsPerNotch * WheelPixelsPerNotch;
            var wholePixels = Math.Truncate(_wheelResidue);
            if (wholePixels == 0) return;
            _wheelResidue -= wholePixels;
            // 负 Delta（往下滚）= offset 增大
            var wheelOffset = MsgScroll.VerticalOffset - wholePixels;
            if (wheelOffset < 0) wheelOffset = 0;
            var wheelMaxOffset = MsgScroll.ScrollableHeight;
            if (wheelOffset > wheelMaxOffset) wheelOffset = wheelMaxOffset;
            MsgScroll.ScrollToVerticalOffset(wheelOffset);
        }

        // 仅测试用：滚轮压力探针，交替走真实路由事件与直调 WheelCore，返回统计文本
        internal static string WheelStressForTest(List<MessageDto> msgs, int times)
        {
            // The probe fills a fresh, unshown window with real bubbles and lays it out by hand at
            // 900x700.
            var probe = new MainWindow(true);
            probe.MsgPanel.Children.Clear();
            foreach (var m in msgs) probe.MsgPanel.Children.Add(probe.Bubble(m));
            // 窗口未 Show 则无布局：手动 Measure/Arrange + UpdateLayout
            probe.MsgScroll.ApplyTemplate();
            probe.MsgScroll.Measure(new Size(900, 700));
            probe.MsgScroll.Arrange(new Rect(0, 0, 900, 700));
            probe.MsgScroll.UpdateLayout();
            probe.MsgScroll.ScrollToVerticalOffset(0);
            probe.MsgScroll.UpdateLayout();
            // hostCan is the offset reached after asking for 100, so 0 means the content could not
            // scroll at all.
            probe.MsgScroll.ScrollToVerticalOffset(100);
            probe.MsgScroll.UpdateLayout();
            var hostCan = probe.MsgScroll.VerticalOffset;
            probe.MsgScroll.ScrollToVerticalOffset(0);
            probe.MsgScroll.UpdateLayout();

            // WheelTraversalHits is static, so it is reset before the run to count only this
            // probe.
            WheelTraversalHits = 0;
            string error = "";
            double startOffset = probe.MsgScroll.VerticalOffset, maxScrollable = probe.MsgScroll.ScrollableHeight;
            int hits = 0;
            // 目标：消息面板里的第一个 Run
            var firstRun = FirstRunIn(probe.MsgPanel);
            try
            {
                for (var i = 0; i < times; i++)
                {
                    // Deltas cycle 120, -120, 240, -240, so every four steps add up to zero net
                    // movement.
                    var dl = ((i % 4) == 0) ? 120
                      : ((i % 4) == 1) ? -120
                      : ((i % 4) == 2) ? 240
                                         : -240;
                    // 每 10 次走一次真实路由事件
                    if (firstRun != null && (i % 10) == 0)
                    {
                        // On every tenth step, the bubbling MouseWheel event is raised from the
                        // first Run with _inWheelHandler set, so any tree helper calls made during
                        // routing are counted.
                        _inWheelHandler = true;
                        try
                        {
                            firstRun.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice,
                                System.Environment.TickCount, dl)
                            { RoutedEvent = UIElement.MouseWheelEvent });
                            hits++;
                        }
                        finally { _inWheelHandler = false; }
                    }
                    else
                        probe.WheelCoreForTest(dl);
                }
            }
            catch (System.Exception ex) { error = $"{ex.GetType().Name}: {ex.Message}"; }
            // The end offset is compared with the start offset in the report. Because the deltas
            // cancel out, a drift shows up as a difference between them.
            var hostEnd = probe.MsgScroll.VerticalOffset;
            return $"次数={times} 走真事件={hits} 异常={(error.Length == 0 ? "无" : error)} " +
                   $"遍历计数={WheelTraversalHits} 可滚探针={hostCan:0} " +
                   $"可滚动={maxScrollable:0} 起点偏移={startOffset:0} 终点偏移={hostEnd:0}";
        }

        // 视觉树中首个 Run——压力探针的目标
        private static Run? FirstRunIn(DependencyObject root)
        {
            // Runs are inline content elements, not visual children, so a TextBlock's inlines are
            // searched first, including nested Spans. Only after that does the search go
            // depth-first through the visual children.
            if (root is TextBlock tb)
                foreach (var inl in tb.Inlines)
                {
                    if (inl is Run run) return run;
                    if (inl is System.Windows.Documents.Span sp)
                    {
                        var inner = FindRunIn(sp.Inlines);
                        if (inner != null) return inner;
                    }
                }
            var n = VisualChildCount(root);
            for (var i = 0; i < n; i++)
            {
                var child = VisualChildAt(root, i);
                if (child != null)
                {
                    var r = FirstRunIn(child);
                    if (r != null) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first, returning the first Run at any nesting level of Spans, or null.
        /// </summary>
        private static Run? FindRunIn(InlineCollection inl)
        {
            foreach (var x in inl)
            {
                if (x is Run run) return run;
                if (x is System.Windows.Documents.Span sp)
                {
                    var r = FindRunIn(sp.Inlines);
                    if (r != null) return r;
                }
            }
            return null;
        }

        // 可滚帧逻辑的可测试直调钩（不过路由事件管线）
        internal void WheelCoreForTest(int delta)
        {
            // The finally block clears the flag even if WheelCore throws, so later helper calls
            // are not miscounted.
            _inWheelHandler = true;
            try { WheelCore(delta); }
            finally { _inWheelHandler = false; }
        }

        // 以下视觉/逻辑树帮手在滚轮处理期间计入遍历计数器（应力探针用）；
        // 非 Visual/Visual3D 的节点不调 VisualTreeHelper。
        internal static int VisualChildCount(DependencyObject d)
        {
            // The counter goes up before the null check, so null inputs are counted too.
            if (_inWheelHandler) WheelTraversalHits++;
            if (d is null) return 0;
            // VisualTreeHelper throws for nodes that are neither Visual nor Visual3D, such as a
            // Run, so those nodes report zero children instead.
            if (d is not System.Windows.Media.Visual && d is not System.Windows.Media.Media3D.Visual3D)
                return 0;
            try { return System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); }
            catch { return 0; }
        }
        internal static DependencyObject? VisualChildAt(DependencyObject d, int index)
        {
            if (_inWheelHandler) WheelTraversalHits++;
            if (d is null) return null;
            if (d is not System.Windows.Media.Visual && d is not System.Windows.Media.Media3D.Visual3D)
                return null;
            try
            {
                // A negative or too-large index returns null rather than throwing.
                if (index < 0) return null;
                var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
                return index < n ? System.Windows.Media.VisualTreeHelper.GetChild(d, index) : null;
            }
            catch { return null; }
        }

        /// <summary>逻辑/视觉树祖先一步（视觉元素走视觉树，其余走内容/逻辑树）。</summary>
        internal static DependencyObject? ParentOf(DependencyObject d)
        {
            if (_inWheelHandler) WheelTraversalHits++;
            if (d is null) return null;
            try
            {
                // Visuals use the visual parent. Content elements such as a Run use their content
                // or logical parent, so a Run climbs to its TextBlock.
                if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                    return System.Windows.Media.VisualTreeHelper.GetParent(d);
                // 非视觉元素：FrameworkContentElement 取 Parent，其它 ContentElement 走 ContentOperations
                if (d is FrameworkContentElement fce) return fce.Parent;
                if (d is ContentElement ce) return System.Windows.ContentOperations.GetParent(ce);
                return System.Windows.LogicalTreeHelper.GetParent(d);
            }
            catch { return null; }
        }

        /// <summary>取 d 及其祖先链上第一个视觉元素。</summary>
        internal static Visual? NearestVisual(DependencyObject d)
        {
            if (_inWheelHandler) WheelTraversalHits++;
            int depth = 0;
            // Returns d itself when d is already a Visual. Otherwise it climbs through ParentOf,
            // so a Run resolves to the TextBlock that contains it.
            while (d is not null && depth++ < 64) // 64 层=防环保险
            {
                if (d is Visual v) return v;
                d = ParentOf(d);
            }
            return null;
        }
        private static T? FindAncestorOfType<T>(DependencyObject d) where T : DependencyObject
        {
            int depth = 0;
            while (d is not null && depth++ < 64) // 64 层=防环保险
            {
                // The check includes d itself, so a source that is already of type T is returned
                // as is.
                if (d is T target) return target;
                d = ParentOf(d);
            }
            return default;
        }

        // 仅测试用（ProbeHighlight）：直接调用真实 HighlightBubbleText，返回染色矩形数
        internal static int HighlightForTest(DependencyObject root, string[] terms)
        {
            // The card host built here exists only to reach HighlightBubbleText, which returns the
            // number of highlight rectangles for the given root and terms.
            var cardHost = MakeCardHost();
            return cardHost.HighlightBubbleText(root, terms);
        }

        // 仅测试用（VisualProbe）：返回子元素数与第 0 个子元素
        internal static (int childCount, object? child0) VisualProbeForTest(DependencyObject d) =>
            (VisualChildCount(d), VisualChildAt(d, 0));

        // 仅测试用（WheelProbe）：查找 source 的 ComboBox 祖先与最近的界面元素
        internal static string WheelProbeForTest(DependencyObject source)
        {
            try
            {
                var combo = FindAncestorOfType<ComboBox>(source);
                // If source is itself a FrameworkElement, host is source, because the search
                // includes the starting node.
                var host = FindAncestorOfType<FrameworkElement>(source);
                return $"OK combo={(combo is null ? "none" : "found")} 最近界面元素={host?.GetType().Name ?? "null"}";
            }
            catch (System.Exception ex) { return $"THROW {ex.GetType().Name}: {ex.Message}"; }
        }

        // ── “回到最新”按钮显隐：贴底即隐，上滚读历史时出现，点击跳到最新 ──
        void UpdateJumpLatest()
        {
            // The button can be missing while the window is being built, so the method returns
            // early then.
            if (BtnJumpLatest == null) return; // 设计器/未就绪期
            var atBottom = IsNearBottom();
            if (atBottom)
            {
                // 已到底 = 用户看到了新消息，计数归零
                _newSinceScroll = 0;
            }
            // For example, with _newSinceScroll at 3 the label reads "↓ 3 条新消息". The button is
            // visible only while the view is away from the bottom.
            BtnJumpLatest.Content = _newSinceScroll > 0 ? $"↓ {_newSinceScroll} 条新消息" : "↓ 回到最新";
            BtnJumpLatest.Visibility = atBottom ? Visibility.Collapsed : Visibility.Visible;
        }

        async void BtnJumpLatest_Click(object sender, RoutedEventArgs e)
        {
            // When the view was moved away from the latest messages, the flag is cleared and the
            // conversation is reloaded instead of scrolled. With no current conversation, it falls
            // through to ScrollToEnd.
            if (_jumpedAwayFromLatest)
            {
                _jumpedAwayFromLatest = false;
                if (_currentConvId != 0)
                {
                    await LoadMessagesAsync(_currentConvId); // 刷新到最新
                    return;
                }
            }
            ScrollToEnd();
        }
    }
}
