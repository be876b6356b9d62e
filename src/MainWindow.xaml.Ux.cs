/*
 * Self-test probes and preview helpers for the main window, covering the sidebar's narrow,
 * collapsed and folded states, the minimum window size, the copy button on message bubbles and
 * screenshot paste. Each probe drives the window's own handlers and render methods. It then forces
 * a Measure/Arrange/UpdateLayout pass at a fixed size so that ActualWidth, ActualHeight and
 * template parts are current. Finally it reads state back through fields such as _rows,
 * _sideCollapsed and _sideNarrow, or by walking the visual tree. Every probe returns a single
 * report line ending in "=> PASS" or "=> FAIL", and an exception becomes a FAIL line carrying its
 * message. Five probes hold _probeMode true until their finally block. The ...ForPreview methods
 * only set up state for preview captures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using TelveVo.Shared;
namespace TelveVo.Client {
    public partial class MainWindow {
        /// <summary>
        /// Takes the first two conversation rows of the sample list and gives one a photo avatar
        /// and the other a group mosaic. It switches the sidebar to narrow mode, then checks that
        /// the image part is visible, the text fallback is collapsed and the avatar is 34 or 36 px
        /// wide. A third row checks the default avatar colours.
        /// </summary>
        internal string ProbeNarrowAvatar() {
            try {
                _probeMode = true;
                PrepareListPreview("conv");
                var root = Content as FrameworkElement;
                // Lays out at a fixed 1200x760 so widths do not depend on the real window size.
                // The list's own UpdateLayout runs last so its item containers exist before they
                // are looked up.
                void Layout() {
                    if (root == null) return;
                    root.Measure(new System.Windows.Size(1200, 760)); root.Arrange(new Rect(0, 0, 1200, 760)); root.UpdateLayout();
                    LstConv.UpdateLayout();
                }
                SidebarItem? photoItem = null, mergedItem = null;
                // Header rows have a null Conv and are skipped. The first conversation row becomes
                // the photo row, the second becomes the mosaic row, and the loop stops once both
                // are set.
                foreach (var r in _rows) { if (r.Conv == null) continue; if (photoItem == null) photoItem = r; else if (mergedItem == null) { mergedItem = r; break; } }
                // With fewer than two conversation rows there is nothing to compare, so the probe
                // fails early with a note that the sample conversations are too few.
                if (photoItem == null || mergedItem == null) return "NARROW-AVATAR-TEST => FAIL (样例会话不够)";
                photoItem.Conv!.AvatarSource = MakeSolidBitmap("#E57373");
                mergedItem.Conv!.GroupAvatar = MakeSolidBitmap("#64B5F6");
                // Narrow mode is applied before the layout pass so the containers measured below
                // already use the narrow template.
                ApplySideNarrow(true);
                Layout();
                // Maps a row to its ListBoxItem by its index in _rows, so it relies on the list
                // items being _rows in the same order. It returns a string such as
                // "AvImg=Visible/w36 AvText=Collapsed". The "no-row" and "no-container" markers
                // make every later Contains check fail.
                string Probe(SidebarItem it, string[] names) {
                    int idx = _rows.IndexOf(it);
                    if (idx < 0) return "no-row";
                    var cp = LstConv.ItemContainerGenerator.ContainerFromIndex(idx) as ListBoxItem;
                    if (cp == null) return "no-container";
                    // ApplyTemplate makes sure the named template parts exist before
                    // FindTemplateElement looks for them.
                    cp.ApplyTemplate(); cp.UpdateLayout();
                    var bits = new List<string>();
                    foreach (var n in names) {
                        var e = FindTemplateElement(cp, n);
                        if (e == null) bits.Add(n + "=missing");
                        else bits.Add(n + "=" + e.Visibility + "/w" + Math.Round(e.ActualWidth));
                    }
                    return string.Join(" ", bits);
                }
                string phRes = Probe(photoItem, new[] { "AvImg", "AvText" });
                string mgRes = Probe(mergedItem, new[] { "AvGroup", "AvText" });
                // 默认头像：另取一行，应得到"暖色块 + 白字"
                SidebarItem? plain = null;
                // Picks a third conversation row that received no bitmap, so its avatar brushes
                // show the default, imageless styling.
                foreach (var r in _rows) { if (r.Conv != null && r != photoItem && r != mergedItem) { plain = r; break; } }
                // If no third row exists, both brushes stay null and iconOk is false.
                var bg = plain?.Conv?.AvatarBg as SolidColorBrush;
                var fg = plain?.Conv?.AvatarFg as SolidColorBrush;
                // The background must differ from the shared SideAvatar resource colour, meaning a
                // per-conversation colour was assigned. The foreground must be exactly white.
                bool iconOk = bg != null && bg.Color != ((SolidColorBrush)FindResource("SideAvatar")).Color
                              && fg != null && fg.Color == System.Windows.Media.Colors.White;
                bool photoOk = phRes.Contains("AvImg=Visible") && phRes.Contains("AvText=Collapsed");
                bool mergedOk = mgRes.Contains("AvGroup=Visible") && mgRes.Contains("AvText=Collapsed");
                // Two widths are accepted because values are rounded before comparison. Contains
                // scans the whole probe string, so a single part at 34 or 36 px is enough for each
                // row.
                bool narrowW = (phRes.Contains("/w36") || phRes.Contains("/w34")) && (mgRes.Contains("/w36") || mgRes.Contains("/w34"));
                // _sideNarrow is rechecked as well, in case the layout pass switched narrow mode
                // back off.
                bool pass = photoOk && mergedOk && narrowW && iconOk && _sideNarrow;
                return "NARROW-AVATAR-TEST  照片行[" + phRes + "] 群拼图行[" + mgRes + "] 默认群图标=" + (iconOk ? "有色块+白字" : "未生效") + "(" + (bg?.Color.ToString() ?? "null") + ") sideNarrow=" + _sideNarrow + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "NARROW-AVATAR-TEST => FAIL (" + ex.Message + ")"; }
            finally { _probeMode = false; }
        }
        /// <summary>
        /// Marks the first count preview conversations as folded and re-renders the list. Ids
        /// already in the list are skipped, so repeated calls add no duplicates. A count above the
        /// list size takes every conversation, and a count of zero still re-renders. Nothing
        /// happens without preview data, and all exceptions are swallowed.
        /// </summary>
        internal void FoldedForPreview(int count) {
            try {
                if (_previewConvs == null) return;
                // The folded-id list can be null, so it is created before the first Add.
                App.Ui.FoldedConvIds ??= new List<long>();
                foreach (var c in _previewConvs.Take(count))
                    if (!((App.Ui.FoldedConvIds).Contains(c.Id))) ((App.Ui.FoldedConvIds)).Add(c.Id);
                RenderConvRows(_previewConvs);
                // Scrolls to the last row so that the folded entry is in view for the capture.
                try { if (_rows.Count > 0) LstConv.ScrollIntoView(_rows[^1]); } catch { }
            } catch { }
        }
        /// <summary>
        /// Thin entry point that lets preview tooling run the same width rules as a real resize.
        /// </summary>
        internal void WindowWidthForPreview(double width) => ApplyWindowWidth(width);
        /// <summary>
        /// Runs a fold, expand and unfold cycle on two synthetic group conversations. Conversation
        /// 901 has 3 unread and is the one folded; 902 always stays a normal row. The real
        /// folded-id list is swapped out at the start and put back before the verdict is built.
        /// </summary>
        internal string ProbeFoldedChat() {
            try {
                _probeMode = true;
                // The user's folded ids are kept aside so that the synthetic id 901 does not stay
                // mixed into them.
                var savedFolded = App.Ui.FoldedConvIds;
                App.Ui.FoldedConvIds = new List<long>();
                // Starts collapsed so that folding 901 should hide it behind the entry row.
                _foldedExpanded = false;
                FrameworkElement? root = null;
                void Layout() { if (root == null) return; root.Measure(new System.Windows.Size(1200, 760)); root.Arrange(new Rect(0, 0, 1200, 760)); root.UpdateLayout(); }
                var now = DateTime.Now;
                // Every message shares the same timestamp. Order therefore comes from
                // LastMessageAt: 901 is now and 902 is one minute earlier.
                MessageDto Msg(long cid, long mid) => new() { Id = mid, ConversationId = cid, SenderName = "测试", Kind = MessageKind.Text, Content = "测试消息", CreatedAt = now };
                var convs = new List<ConversationDto> {
                    new() { Id = 901, Title = "折叠群A", Kind = ConversationKind.Group, UnreadCount = 3, LastMessageAt = now, LastMessage = Msg(901, 1) },
                    new() { Id = 902, Title = "普通群B", Kind = ConversationKind.Group, UnreadCount = 0, LastMessageAt = now.AddMinutes(-1), LastMessage = Msg(902, 2) },
                };
                // The list is bound to _rows so that RenderConvRows output reaches real containers
                // and the visual walk below sees them.
                LstConv.ItemsSource = _rows;
                // root is only assigned here, so any Layout call made before this line does
                // nothing.
                root = Content as FrameworkElement;
                RenderConvRows(convs);
                Layout();
                // Baseline check: with an empty folded list, no folded entry row should exist yet.
                bool before901 = _rows.Any(r => r.IsFoldedEntry);
                ((App.Ui.FoldedConvIds) ??= new List<long>()).Add(901);
                RenderConvRows(convs);
                Layout();
                // The test expects the entry text to contain "(1)" for one folded conversation and
                // the badge to read "3", which is 901's unread count.
                var entry = _rows.FirstOrDefault(r => r.IsFoldedEntry);
                string text1 = entry?.FoldedText ?? "";
                string badge1 = entry?.FoldedBadge ?? "";
                bool has1 = entry?.HasFoldedBadge ?? false;
                // 901 must be gone from the normal rows while 902 stays visible.
                bool folded1 = !_rows.Any(r => r.Conv?.Id == 901L);
                bool shows902 = _rows.Any(r => r.Conv?.Id == 902L);
                // 新样式不该再有 📦 emoji：折叠入口的自家图标是资源不是文字，所以沿可视树区分
                bool foldIconOk = false, foldEmoji = false;
                // The folded entry icon is an Image whose source contains "obderel-app-32". Any
                // TextBlock still showing the 📦 emoji fails the test.
                void WalkFold(DependencyObject o) {
                    // Walks the whole window content, not just the entry row. An icon Image or a
                    // leftover emoji anywhere in the tree therefore sets the flag.
                    int n = VisualChildCount(o);
                    for (int i = 0; i < n; i++) {
                        var c = VisualChildAt(o, i);
                        if (c is System.Windows.Controls.Image im && (im.Source?.ToString() ?? "").Contains("obderel-app-32")) foldIconOk = true;
                        if (c is TextBlock tb && (tb.Text ?? "").Contains("📦")) foldEmoji = true;
                        WalkFold(c);
                    }
                }
                // A failed walk is swallowed and leaves both flags false, which fails the icon
                // check.
                try { if (root != null) WalkFold(root); } catch { }
                // Expanding the folded group should bring 901 back into the list while it is still
                // folded.
                _foldedExpanded = true;
                RenderConvRows(convs);
                Layout();
                bool expandedShows = _rows.Any(r => r.Conv?.Id == 901L);
                // Unfolding removes the id and collapses again. The test then expects no entry row
                // and 901 shown as a normal row.
                App.Ui.FoldedConvIds.Remove(901);
                _foldedExpanded = false;
                RenderConvRows(convs);
                Layout();
                bool afterUnfold = _rows.Any(r => r.IsFoldedEntry);
                bool backNormal = _rows.Any(r => r.Conv?.Id == 901L);
                // Restores the saved ids, with a null original becoming an empty list.
                App.Ui.FoldedConvIds = savedFolded ?? new List<long>();
                // The verdict needs every step of the cycle plus the icon checks. An entry text
                // such as "(2)" or a badge other than "3" fails it.
                bool pass = !before901 && entry != null && text1.Contains("(1)") && has1 && badge1 == "3"
                            && folded1 && shows902 && expandedShows && !afterUnfold && backNormal && foldIconOk && !foldEmoji;
                return "FOLDED-CHAT-TEST  beforeEntry=" + before901 + " entry=\"" + text1 + "\" badge=" + badge1 + "(has=" + has1 + ") foldedHidden=" + folded1 + " normalShown=" + shows902 + " expandedShown=" + expandedShows + " afterUnfoldEntry=" + afterUnfold + " backToNormal=" + backNormal + " 自家图标=" + foldIconOk + " 还残留emoji=" + foldEmoji + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "FOLDED-CHAT-TEST => FAIL (" + ex.Message + ")"; }
            finally { _probeMode = false; }
        }
        /// <summary>
        /// Resets the sidebar to its default wide state, then lays out at 1200x760 and again at
        /// 420x420. At 420 the test expects the sidebar to collapse and the chat search button to
        /// hide. The input area must stay at least 90 px tall at both sizes, and the chat pane must
        /// keep more than 200 px of width.
        /// </summary>
        internal string ProbeMinSizeGuard() {
            try {
                _probeMode = true;
                PrepareListPreview("conv");
                var root = Content as FrameworkElement;
                void Layout(double w, double h) {
                    if (root == null) return;
                    // Fixing Width and Height on the root constrains the element itself, not only
                    // the available measure size. These sizes remain set after the probe returns.
                    root.Width = w; root.Height = h;
                    root.Measure(new System.Windows.Size(w, h)); root.Arrange(new Rect(0, 0, w, h)); root.UpdateLayout();
                }
                // Clears narrow mode, the window-triggered collapse flag and any custom width, so
                // state left by earlier probes does not affect the baseline.
                ApplySideNarrow(false);
                _autoCollapsedByWindow = false;
                ApplySideWidth(SideDefaultWidth);
                // The width rules run before each layout pass so that collapse and button
                // visibility are already decided when sizes are read.
                ApplyWindowWidth(1200);
                Layout(1200, 760);
                double inputAt1200 = Math.Round(InputAreaBox.ActualHeight);
                var searchAt1200 = BtnChatSearch.Visibility;
                ApplyWindowWidth(420);
                Layout(420, 420);
                double inputAt420 = Math.Round(InputAreaBox.ActualHeight);
                double chatWidth = Math.Round(PaneChat.ActualWidth);
                // Read after the 420 pass: the sidebar must have collapsed because of the window
                // width alone.
                bool listCollapsed = _sideCollapsed;
                var searchAt420 = BtnChatSearch.Visibility;
                bool ok = searchAt1200 == Visibility.Visible && inputAt1200 >= 90
                    && listCollapsed
                    && searchAt420 == Visibility.Collapsed
                    && inputAt420 >= 90
                    && chatWidth > 200;
                // The report includes MinWidth and MinHeight so a failure can be compared with the
                // configured window minimum.
                return "MIN-SIZE-GUARD-TEST  minSize=" + MinWidth + "x" + MinHeight
                    + " 1200: input=" + inputAt1200 + "(search=" + searchAt1200 + ")"
                    + " 420: input=" + inputAt420 + " chatWidth=" + chatWidth
                    + " listCollapsed=" + listCollapsed + " search=" + searchAt420
                    + (ok ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "MIN-SIZE-GUARD-TEST => FAIL (" + ex.Message + ")"; }
            finally { _probeMode = false; }
        }
        /// <summary>
        /// Resizes the window from 1200 to 650 to 900. At 1200 the sidebar must be at least
        /// SideFullMin wide. At 650 it must collapse to 0 and record that the window caused the
        /// collapse. At 900 it must expand again to at least SideFullMin.
        /// </summary>
        internal string ProbeWindowNarrow() {
            try {
                _probeMode = true;
                var root = Content as FrameworkElement;
                void Layout(double w) {
                    if (root == null) return;
                    // Only the width varies; the height stays 760 for every step.
                    root.Width = w;
                    root.Measure(new System.Windows.Size(w, 760)); root.Arrange(new Rect(0, 0, w, 760)); root.UpdateLayout();
                }
                ApplySideNarrow(false);
                _autoCollapsedByWindow = false;
                ApplySideWidth(SideDefaultWidth);
                ApplyWindowWidth(1200);
                Layout(1200);
                double wide = Math.Round(SideCol.ActualWidth);
                bool wideWasCollapsed = _sideCollapsed;                       // 预期 false：够宽就该展开
                ApplyWindowWidth(650);
                Layout(650);
                double narrow = Math.Round(SideCol.ActualWidth);
                bool nowCollapsed = _sideCollapsed;                            // 预期 true
                bool autoFlag = _autoCollapsedByWindow;                        // 预期 true：之后才能自动展开
                // Reported for diagnosis only; the restore handle's visibility does not enter the
                // verdict.
                var handle = BtnSideRestore.Visibility;                        // 预期 Visible：直接点得开
                ApplyWindowWidth(900);
                Layout(900);
                double back = Math.Round(SideCol.ActualWidth);
                bool backStillCollapsed = _sideCollapsed;                      // 预期 false
                // back >= SideFullMin proves the automatic re-expansion brought the sidebar back
                // to full width, not to narrow width.
                bool pass = wide >= SideFullMin && !wideWasCollapsed
                            && nowCollapsed && narrow == 0 && autoFlag
                            && !backStillCollapsed && back >= SideFullMin;
                return "WINDOW-NARROW-TEST  minSize=" + MinWidth + "x" + MinHeight + " wide=" + wide + "(collapsed=" + wideWasCollapsed + ") narrow650=" + narrow + "(collapsed=" + nowCollapsed + ",auto=" + autoFlag + ",handle=" + handle + ") back900=" + back + "(collapsed=" + backStillCollapsed + ")" + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "WINDOW-NARROW-TEST => FAIL (" + ex.Message + ")"; }
            finally { _probeMode = false; }
        }
        // 出可复现的预览图：把左列调到窄栏
        internal void NarrowSideForPreview() {
            // Sets the width 30 px above the narrow minimum and stores it as the last narrow
            // width, so a later restore returns to this same width.
            _lastNarrowWidth = SideNarrowMin + 30;
            SideCol.Width = new GridLength(_lastNarrowWidth);
            // The fields are set directly, bypassing the drag handlers, so the capture does not
            // depend on drag history.
            _sideCollapsed = false;
            // The restore handle is hidden because the sidebar is open, only narrowed.
            BtnSideRestore.Visibility = Visibility.Collapsed;
            ApplySideNarrow(true);
        }
        /// <summary>
        /// Simulates a real drag by calling the splitter handlers directly, with three leftward
        /// deltas in a row. After the -40 step the sidebar must still be full width. After the next
        /// -100 step it must be in narrow mode, at least SideNarrowMin and below SideFullMin, with
        /// every conversation row iconised. After the final -40 step it must be collapsed to 0. The
        /// restore click must then reopen it narrow, at the remembered width, and the drag log must
        /// hold three markers.
        /// </summary>
        internal string ProbeSideCollapse() {
            try {
                _probeMode = true;
                var root = Content as FrameworkElement;
                void Layout() {
                    if (root == null) return;
                    root.Measure(new System.Windows.Size(1200, 760)); root.Arrange(new Rect(0, 0, 1200, 760)); root.UpdateLayout();
                }
                // 用已渲染的会话样例排除"没内容=没行可裁"
                PrepareListPreview("conv");
                // Starts the drag from a known default width so that the deltas land in the
                // intended zones.
                _lastSideWidth = SideDefaultWidth;
                ApplySideNarrow(false);
                ApplySideWidth(SideDefaultWidth);
                Layout();
                double wide = Math.Round(SideCol.ActualWidth);
                // 模拟真实拖动：第一步只缩一点，仍应是全宽
                SideDrag_Started(SideCol, new DragStartedEventArgs(0, 0));
                SideDrag_Delta(SideCol, new DragDeltaEventArgs(-40, 0));
                Layout();
                double full = Math.Round(SideCol.ActualWidth);
                bool narrowAtFull = _sideNarrow;                         // 预期 false
                // 再过全宽下限，进入窄栏
                SideDrag_Delta(SideCol, new DragDeltaEventArgs(-100, 0));
                Layout();
                double inZone = Math.Round(SideCol.ActualWidth);
                bool narrowLive = _sideNarrow;                           // 预期 true
                bool collapsedAtMoment = _sideCollapsed;                 // 预期 false
                // 窄栏时每一行都应切成图标
                int iconRows = 0, iconTotalRows = 0;
                // Header rows are skipped. Every conversation row must have switched to icon mode,
                // and at least one must exist.
                foreach (var r in _rows) if (r.Conv != null) { iconTotalRows++; if (r.Conv.Narrow) iconRows++; }
                // 再拖过窄栏下限就收起
                SideDrag_Delta(SideCol, new DragDeltaEventArgs(-40, 0));
                Layout();
                double live = Math.Round(SideCol.ActualWidth);
                bool liveCollapsed = _sideCollapsed;
                // Completing the drag without cancelling should show the restore handle and leave
                // _lastNarrowWidth as the width to reopen at.
                SideDrag_Completed(SideCol, new DragCompletedEventArgs(0, 0, false));
                Layout();
                var handle = BtnSideRestore.Visibility;                  // 预期 Visible
                double last = _lastNarrowWidth;
                // 拖完的宽度、拖动期间最小宽和窄栏都应记进日志
                string dragLog = SideDragLogPath;
                // Read as UTF-8. The three markers are the final width after the drag, the minimum
                // width during the drag and the word for narrow mode. A read error leaves all
                // three false.
                bool logHit = File.Exists(dragLog);
                bool logDone = false, logMin = false, logNarrow = false;
                if (logHit) {
                    try {
                        var text = File.ReadAllText(dragLog, System.Text.Encoding.UTF8);
                        logDone = text.Contains("拖完 actualWidth=");
                        logMin = text.Contains("拖动期间最小实际宽=");
                        logNarrow = text.Contains("窄栏");
                    } catch { }
                }
                // Reopening should bring back narrow mode at the remembered width, within 1 px,
                // for example 120 against 120.4.
                BtnSideRestore_Click(BtnSideRestore, new RoutedEventArgs());
                Layout();
                double restored = Math.Round(SideCol.ActualWidth);
                bool restoredCollapsed = _sideCollapsed;
                bool restoredNarrow = _sideNarrow;
                bool pass = full > SideFullMin && !narrowAtFull && inZone >= SideNarrowMin && inZone < SideFullMin
                            && narrowLive
                            && !collapsedAtMoment
                            && iconTotalRows > 0 && iconRows == iconTotalRows
                            && liveCollapsed && live == 0 && handle == Visibility.Visible && !restoredCollapsed
                            && restoredNarrow && Math.Abs(restored - last) < 1
                            && logHit && logDone && logMin && logNarrow;
                return "SIDEBAR-3STAGE-TEST  before=" + wide + " full=" + full + "(narrow=" + narrowAtFull + ") narrow=" + inZone + "(flag=" + narrowLive + ",collapsed=" + collapsedAtMoment + ",rows=" + iconRows + "/" + iconTotalRows + ") collapsed=" + live + "(flag=" + liveCollapsed + ") handle=" + handle + " restored=" + restored + "(want " + last + ",narrow=" + restoredNarrow + ") log=" + logHit + "(done=" + logDone + ",min=" + logMin + ",narrow=" + logNarrow + ")" + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "SIDEBAR-COLLAPSE-TEST => FAIL (" + ex.Message + ")"; }
            finally { _probeMode = false; }
        }
        /// <summary>
        /// Checks the separator-line rules in the conversation list. The last conversation row, any
        /// header row and any row directly above a header must draw no line. At least one
        /// conversation row must draw one, and its rowLine Border must really be Visible and wider
        /// than 0. The tallest conversation container must be 66 to 88 px. Whether the first row
        /// has a line is reported but not judged.
        /// </summary>
        internal string ProbeConvRowLine() {
            try {
                PrepareListPreview("conv");
                var root = Content as FrameworkElement;
                root?.Measure(new System.Windows.Size(1200, 760));
                root?.Arrange(new Rect(0, 0, 1200, 760));
                root?.UpdateLayout();
                var items = LstConv.Items.OfType<SidebarItem>().ToList();
                var convIdx = new List<int>(); var headerIdx = new List<int>();
                // Rows with a Conv are conversations; all others are group headers.
                for (int i = 0; i < items.Count; i++) { if (items[i].Conv != null) convIdx.Add(i); else headerIdx.Add(i); }
                int firstConv = convIdx.Count > 0 ? convIdx[0] : -1;
                int lastConv = convIdx.Count > 0 ? convIdx[^1] : -1;
                bool firstHas = firstConv >= 0 && items[firstConv].ShowRowLine;
                bool lastHas = lastConv >= 0 && items[lastConv].ShowRowLine;
                int headerLines = headerIdx.Count(i => items[i].ShowRowLine);
                int beforeHeaderLines = 0;
                // h > 0 guards the index. The check counts conversation rows that sit just above a
                // header yet still show a line.
                foreach (int h in headerIdx) if (h > 0 && items[h - 1].Conv != null && items[h - 1].ShowRowLine) beforeHeaderLines++;
                // 实际画出来的那条线（不只看绑定）：取一项可见行行，看 rowLine 是不是真 Visible、几何在不在
                string lineVis = "n/a", lineColor = "n/a";
                double lineW = 0;
                int lineRow = -1;
                for (int i = 0; i < items.Count; i++) if (items[i].Conv != null && items[i].ShowRowLine) { lineRow = i; break; }
                // If the container was never generated, the line fields stay at "n/a"/0 and the
                // check fails.
                if (lineRow >= 0 && LstConv.ItemContainerGenerator.ContainerFromIndex(lineRow) is ListBoxItem lb) {
                    lb.ApplyTemplate(); lb.UpdateLayout();
                    // FindName is given the container as the templated parent, because rowLine
                    // lives in the ListBoxItem template.
                    if (lb.Template.FindName("rowLine", lb) is Border ln) {
                        lineVis = ln.Visibility.ToString();
                        lineW = Math.Round(ln.ActualWidth);
                        lineColor = (ln.Background as SolidColorBrush)?.Color.ToString() ?? "n/a";
                    }
                }
                double maxH = 0;
                // The height check considers only rows whose containers exist. Rounding turns 65.6
                // into 66, which passes.
                for (int i = 0; i < items.Count; i++) if (items[i].Conv != null && LstConv.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem ic) { ic.UpdateLayout(); maxH = Math.Max(maxH, Math.Round(ic.ActualHeight)); }
                bool heightOk = maxH >= 66 && maxH <= 88;
                bool pass = lineRow >= 0 && !lastHas && headerLines == 0 && beforeHeaderLines == 0
                            && lineVis == "Visible" && lineW > 0 && heightOk;
                return "CONV-ROW-LINE-TEST  rows=" + items.Count + " conv=" + convIdx.Count + " headers=" + headerIdx.Count
                     + " lineRowIndex=" + lineRow
                     + " firstConvLine=" + firstHas + " lastConvLine=" + lastHas + " headerLines=" + headerLines
                     + " beforeHeaderLines=" + beforeHeaderLines
                     + " lineVisibility=" + lineVis + " lineWidth=" + lineW + " lineColor=" + lineColor
                     + " 行高=" + maxH + "px(≥66为过)"
                     + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "CONV-ROW-LINE-TEST => FAIL (" + ex.Message + ")"; }
        }
        /// <summary>
        /// Builds a text bubble and a file bubble with Bubble() and walks each tree for Buttons
        /// whose Content is the string "复制" and for toast Borders whose AutomationId starts with
        /// "LblCopyToast_". The text bubble needs one button, starting at Opacity 0, aligned to the
        /// bottom with a negative bottom margin, and one toast that starts collapsed. The file
        /// bubble needs no copy button.
        /// </summary>
        internal string ProbeBubbleCopy() {
            try {
                var found = new List<System.Windows.Controls.Button>();
                var toasts = new List<Border>();                  // 已显示的"✓已复制"提示
                void Walk(DependencyObject o) {
                    int n = VisualChildCount(o);
                    for (int i = 0; i < n; i++) {
                        var c = VisualChildAt(o, i);
                        if (c is System.Windows.Controls.Button b && b.Content as string == "复制") found.Add(b);
                        if (c is Border bd && ((AutomationProperties.GetAutomationId(bd)) ?? "").StartsWith("LblCopyToast_")) toasts.Add(bd);
                        Walk(c);
                    }
                }
                // Both lists are cleared before each walk, so right after a call they describe
                // only that bubble. That is why the button's opacity, alignment and margin are
                // read straight after the text bubble.
                int CountCopy(System.Windows.UIElement ui) { found.Clear(); toasts.Clear(); Walk(ui); return found.Count; }
                var now = DateTime.Now;
                int text = CountCopy(Bubble(new MessageDto { Id = 9001, ConversationId = 1, SenderName = "预览", Kind = MessageKind.Text, Content = "测试一句话（这条应该能复制）", CreatedAt = now }));
                double ic = found.Count > 0 ? found[0].Opacity : -1;
                var align = found.Count > 0 ? found[0].VerticalAlignment : VerticalAlignment.Top;
                var margin = found.Count > 0 ? found[0].Margin : new Thickness();
                int toastsText = toasts.Count;                                 // 文字消息带一条提示（初始隐藏）
                string toastVis = toasts.Count > 0 ? toasts[0].Visibility.ToString() : "n/a";
                // The file payload is JSON with fileId, name, size and url fields, and it is
                // expected to render without a copy button.
                int file = CountCopy(Bubble(new MessageDto { Id = 9002, ConversationId = 1, SenderName = "预览", Kind = MessageKind.File, Content = "{\"fileId\":1,\"name\":\"a.pdf\",\"size\":1234,\"url\":\"/api/files/1\"}", CreatedAt = now }));
                // 文件消息不带复制按钮
                bool slot = align == VerticalAlignment.Bottom && margin.Bottom < 0;   // 独占气泡正下方的槽位
                bool pass = text == 1 && ic == 0 && file == 0 && toastsText == 1 && toastVis == "Collapsed" && slot;
                return "BUBBLE-COPY-TEST  文字消息复制按钮=" + text + "（初始Opacity=" + ic + "） 位置=" + align + "(下边距=" + margin.Bottom + ") 提示=" + toastsText + "（初始" + toastVis + "） 文件消息复制按钮=" + file + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) { return "BUBBLE-COPY-TEST => FAIL (" + ex.Message + ")"; }
        }
        /// <summary>
        /// Checks that the screenshot button exists and the shortcut mode is "off". It then puts a
        /// small bitmap on the system clipboard, replacing whatever was there. With no conversation
        /// open the capture must fail and the pending panel stay hidden. With conversation 1 the
        /// capture must write a file, set _pendingShotPath and show the panel, and clearing must
        /// undo all three.
        /// </summary>
        internal string ProbeScreenshot() {
            try {
                bool hasButton = BtnScreenshot != null;
                bool altACheck = string.Equals(_shotHotkeyMode, "off", StringComparison.Ordinal);

                const int TestSize = 8;
                // 8 x 8 pixels at 4 bytes each is 256 bytes, and the stride passed below is 8 * 4
                // = 32 bytes per row.
                var pixels = new byte[TestSize * TestSize * 4];
                for (int i = 0; i < pixels.Length; i += 4) {
                    // Bgra32 stores bytes in blue, green, red, alpha order; an alpha of 255 makes
                    // every pixel opaque.
                    pixels[i] = 64; pixels[i + 1] = 176; pixels[i + 2] = 112; pixels[i + 3] = 255;
                }
                var image = System.Windows.Media.Imaging.BitmapSource.Create(TestSize, TestSize, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, pixels, TestSize * 4);
                System.Windows.Clipboard.SetImage(image);

                // Clears any pending screenshot first so that neither check sees one left over
                // from earlier.
                ClearPendingShot(true);
                _currentConvId = 0;
                bool hiddenNoConv = !ProbeCaptureClipboardImageForScreenshot()
                    && PnlPendingShot.Visibility != Visibility.Visible;

                // The image is placed again so the second attempt does not depend on what the
                // first attempt left on the clipboard.
                System.Windows.Clipboard.SetImage(image);
                _currentConvId = 1;
                bool captured = ProbeCaptureClipboardImageForScreenshot();
                string? path = _pendingShotPath;
                bool visibleWithConv = captured && path != null && File.Exists(path)
                    && PnlPendingShot.Visibility == Visibility.Visible;
                // The path is kept because clearing is expected to null the field; the file check
                // below needs the old value.
                var capturedPath = path;

                ClearPendingShot(true);
                // Clearing must also delete the captured file, not only hide the panel.
                bool hidden = _pendingShotPath == null
                    && PnlPendingShot.Visibility != Visibility.Visible
                    && (capturedPath == null || !File.Exists(capturedPath));

                bool pass = hasButton && altACheck && hiddenNoConv && visibleWithConv && hidden;
                return "SCREENSHOT-TEST  截图按钮=" + hasButton + " Alt+A已取消=" + altACheck
                    + " 无会话静默=" + hiddenNoConv + " 有会话进输入框=" + visibleWithConv
                    + " 删除清空=" + hidden + (pass ? " => PASS" : " => FAIL");
            } catch (Exception ex) {
                return "SCREENSHOT-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")";
            } finally {
                // Runs even after an exception, so no test shot stays pending. The current
                // conversation is always left at 0, whatever it was before.
                ClearPendingShot(true);
                _currentConvId = 0;
            }
        }
    }
}
