/*
 * Builds the on-screen text and fold headers for card messages, plus test helpers that build, time
 * or size message bubbles outside a live window. Card text becomes either a wrapping TextBlock or,
 * when LegacyRichTextCards is set, a read-only RichTextBox that hands wheel and drop events back
 * to the message area. Each card is shown as a clickable header, with the full card body added
 * only when expanded. Expansion comes from the submitted-card sets, then from per-conversation
 * overrides in App.Ui.CardFoldOverrides, and otherwise from the card's age. Toggling records the
 * new state, rebuilds the bubble in place and adjusts scrolling so the bubble's top stays where it
 * was on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a selectable, borderless, read-only text box. The fill callback runs twice, once
        /// for the paragraph and once for the snug-width probe, so it must add fresh inlines on
        /// each call. With snug and a positive maxWidth, the box is narrowed to the smallest tried
        /// width that wraps no worse than a plain TextBlock does.
        /// </summary>
        private RichTextBox MakeSelectable(System.Action<InlineCollection> fill, double fontSize, Color fg,
            FontWeight? weight = null, double lineHeight = 0, bool snug = false, double maxWidth = 0, string uiaName = null,
            double marginTop = 0)
        {
            // NaN means no fixed width. It is replaced only when the snug search below finds a
            // width that fits.
            var w = double.NaN;
            var para = new Paragraph { Margin = new Thickness(0) };
            if (lineHeight > 0) para.LineHeight = lineHeight;
            fill(para.Inlines);
            var doc = new FlowDocument(para)
            {
                PagePadding = new Thickness(0),
                FontFamily = MsgFont,
                FontSize = fontSize,
                Foreground = new SolidColorBrush(fg)
            };
            if (lineHeight > 0) doc.LineHeight = lineHeight;
            var rtb = new RichTextBox { Document = doc };
            rtb.IsReadOnly = true;
            rtb.IsReadOnlyCaretVisible = false;
            rtb.IsTabStop = false;
            rtb.IsUndoEnabled = false;
            rtb.IsInactiveSelectionHighlightEnabled = true; // 失焦也保留选区
            rtb.BorderThickness = new Thickness(0);
            rtb.BorderBrush = Brushes.Transparent;
            rtb.Background = Brushes.Transparent;
            rtb.Padding = new Thickness(0);
            rtb.Margin = new Thickness(0, marginTop, 0, 0);
            rtb.FontSize = fontSize; rtb.FontFamily = MsgFont;
            rtb.Foreground = new SolidColorBrush(fg);
            rtb.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            rtb.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            rtb.Cursor = Cursors.IBeam;
            rtb.SnapsToDevicePixels = true;
            rtb.AllowDrop = true;
            // A TextBlock probe gives the text's natural width and line count at maxWidth. The
            // RichTextBox width then grows from there until it needs no more lines than the probe.
            if (snug && maxWidth > 0)
            {
                var probe = new TextBlock
                {
                    FontSize = fontSize, FontFamily = MsgFont, TextWrapping = TextWrapping.Wrap
                };
                if (lineHeight > 0) probe.LineHeight = lineHeight;
                if (weight != null) probe.FontWeight = weight.Value;
                fill(probe.Inlines);
                probe.Measure(new Size(maxWidth, double.PositiveInfinity));
                double natural = probe.DesiredSize.Width;
                // Only text that is narrower than maxWidth by more than half a pixel is narrowed.
                // Text that fills the width is left to stretch.
                if (natural > 0 && natural < maxWidth - 0.5)
                {
                    // Without an explicit line height, 1.6 times the font size is assumed. For
                    // example, size 14 gives 22.4, so a probe height of 45 rounds to 2 lines.
                    double lh = lineHeight > 0 ? lineHeight : fontSize * 1.6;
                    int nLines = Math.Max(1, (int)Math.Round(probe.DesiredSize.Height / lh));
                    // Example: natural width 120.3 with maxWidth 400 tries 123, 126 and so on.
                    // There are at most 20 tries, the last being 180, and the loop stops early
                    // once a try reaches maxWidth.
                    double target = Math.Ceiling(natural) + 2;
                    for (int k = 0; k < 20 && target < maxWidth; target += 3, k++)
                    {
                        rtb.Width = target;
                        rtb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        // Half a pixel of slack keeps rounding in the measured height from
                        // rejecting a width that fits.
                        if (rtb.DesiredSize.Height <= nLines * lh + 0.5) { w = target; break; }
                    }
                    // The loop leaves its last trial width on the box. That width is cleared when
                    // no candidate fits, so the box goes back to automatic sizing.
                    if (double.IsNaN(w)) rtb.ClearValue(FrameworkElement.WidthProperty);
                }
            }
            if (!double.IsNaN(w)) rtb.Width = w;
            rtb.DragOver += (s, e) => MsgArea_DragOver(s, e);
            rtb.DragLeave += (s, e) => MsgArea_DragLeave(s, e);
            // The drop is marked handled after the shared handler runs, so it stops routing here
            // and is not handled a second time further up.
            rtb.Drop += (s, e) => { MsgArea_Drop(s, e); e.Handled = true; };
            // Its scrollbars are disabled, so the box cannot scroll itself. The wheel is swallowed
            // here and re-raised on MsgScroll so the message list scrolls while the pointer is
            // over card text.
            rtb.PreviewMouseWheel += (_, e) =>
            {
                e.Handled = true;
                MsgScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                { RoutedEvent = MouseWheelEvent });
            };
            if (!string.IsNullOrEmpty(uiaName))
                System.Windows.Automation.AutomationProperties.SetName(rtb, uiaName);
            return rtb;
        }

        /// <summary>
        /// Selectable Markdown text that uses the raw text as its accessible name. Snug sizing is
        /// not requested here, so the width is never fixed.
        /// </summary>
        private RichTextBox MdSel(string text, double fontSize, Color fg, FontWeight? weight = null,
            double lineHeight = 0, double marginTop = 0)
        {
            return MakeSelectable(inl => MdFill(inl, fontSize, text, fg, weight), fontSize, fg, weight, lineHeight,
                uiaName: text, marginTop: marginTop);
        }

        /// <summary>
        /// Non-selectable Markdown text. The accessible name falls back to the text itself, and
        /// none is set when both are null or empty.
        /// </summary>
        private static TextBlock MdBlock(string text, double fontSize, Color fg, FontWeight? weight = null,
            double lineHeight = 0, double marginTop = 0, string uiaName = null)
        {
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontFamily = MsgFont, FontSize = fontSize,
                Foreground = new SolidColorBrush(fg),
                Margin = new Thickness(0, marginTop, 0, 0)
            };
            if (lineHeight > 0) tb.LineHeight = lineHeight;
            if (weight != null) tb.FontWeight = weight.Value;
            MdFill(tb.Inlines, fontSize, text, fg, weight);
            string name = uiaName ?? text;
            if (!string.IsNullOrEmpty(name)) System.Windows.Automation.AutomationProperties.SetName(tb, name);
            return tb;
        }

        /// <summary>
        /// Picks the cheap TextBlock by default. The selectable RichTextBox is used only when
        /// LegacyRichTextCards is on.
        /// </summary>
        private FrameworkElement CardTextEl(string text, double fontSize, Color fg, FontWeight? weight = null,
            double lineHeight = 0, double marginTop = 0)
        {
            if (!LegacyRichTextCards)
                return MdBlock(text, fontSize, fg, weight, lineHeight, marginTop);
            return MdSel(text, fontSize, fg, weight, lineHeight, marginTop);
        }

        /// <summary>
        /// Only the "**" pairs and backticks are removed, and single asterisks stay. For example,
        /// "**a** `b` *c*" becomes "a b *c*".
        /// </summary>
        private static string StripMd(string s) => s.Replace("**", "").Replace("`", "");

        /// <summary>
        /// Adds a context-menu copy action to the card root. Double-click copy is wired only for
        /// cards with no input, textarea, select, date or submit element. Element types are
        /// compared without regard to case, and a null type counts as empty. Any failure leaves the
        /// card without these copy actions.
        /// </summary>
        private void AttachCardCopy(FrameworkElement root, CardPayload card)
        {
            try
            {
                string plain = CardPlainText(card);
                // Cards whose plain text is empty or whitespace get no copy menu at all.
                if (string.IsNullOrWhiteSpace(plain)) return;
                var cm = new ContextMenu();
                // The count shown is the length of the string in UTF-16 characters, not visible
                // glyphs.
                var item = new MenuItem { Header = "复制这张卡的全部文字（" + plain.Length + " 字）" };
                item.Click += (_, _) => CopyCardText(plain);
                cm.Items.Add(item);
                root.ContextMenu = cm;
                bool hasInput = card.Elements.Any(e =>
                {
                    string t = (e.Type ?? "").ToLowerInvariant();
                    return t == "input" || t == "textarea" || t == "select" || t == "date" || t == "submit";
                });
                if (!hasInput)
                    root.MouseLeftButtonDown += (_, e) =>
                    {
                        if (e.ClickCount == 2) { CopyCardText(plain); e.Handled = true; }
                    };
            }
            catch { }
        }

        /// <summary>
        /// Logs the copy with the current conversation id, then reports success or the clipboard
        /// error text in the status bar. Exceptions are swallowed so a copy failure cannot disturb
        /// the card.
        /// </summary>
        private void CopyCardText(string plain)
        {
            try
            {
                App.NoteAction("复制整卡文字 " + plain.Length + " 字 会话=" + _currentConvId);
                if (ClipboardFast.TrySetText(plain, out string copyErr))
                    LblStatusBar.Text = "已复制这张卡的全部文字（" + plain.Length + " 字）";
                else
                    LblStatusBar.Text = "复制失败：" + copyErr;
            }
            catch { }
        }

        /// <summary>
        /// A CardHostFactory, when set, replaces plain construction of the host window.
        /// </summary>
        internal static MainWindow MakeCardHost()
        {
            if (CardHostFactory != null) return CardHostFactory();
            return new MainWindow();
        }

        /// <summary>
        /// Builds only the card body, without the fold header, on a fresh host.
        /// </summary>
        internal static UIElement BuildCardStandalone(CardPayload card, MessageDto owner = null)
            => MakeCardHost().BuildCard(card, owner);

        internal static CardPayload ParseCardForTest(string content) => ParseCard(content);

        /// <summary>
        /// When no host is given, one is created with the MainWindow(true) constructor. Each
        /// message becomes a bubble in a fixed-width panel.
        /// </summary>
        internal static StackPanel BuildBubblesForTest(List<MessageDto> msgs,
            double width = 836, MainWindow host = null)
        {
            if (host == null) host = new MainWindow(true);
            var panel = new StackPanel { Width = width };
            foreach (var m in msgs)
                panel.Children.Add(host.Bubble(m));
            return panel;
        }

        /// <summary>
        /// Run 0 is thrown away as warm-up. Among the later runs, the one with the fastest build is
        /// kept, together with that same run's layout time and node count. With repeat at 1 or
        /// less, no run qualifies and every result is zero.
        /// </summary>
        internal static BubbleMeasureResult MeasureBubblesForTest(List<MessageDto> msgs, double width = 836, int repeat = 3)
        {
            var host = new MainWindow(true);
            var best = new BubbleMeasureResult { BuildMs = long.MaxValue, LayoutMs = long.MaxValue, Nodes = 0 };
            for (int k = 0; k < repeat; k++)
            {
                var panel = new StackPanel { Width = width };
                var sw = System.Diagnostics.Stopwatch.StartNew();
                foreach (var m in msgs) panel.Children.Add(host.Bubble(m));
                sw.Stop();
                var border = new Border { Child = panel, Width = width };
                var swL = System.Diagnostics.Stopwatch.StartNew();
                border.Measure(new Size(width, double.PositiveInfinity));
                border.Arrange(new Rect(0, 0, width, border.DesiredSize.Height));
                border.UpdateLayout();
                // An empty Invoke at Render priority returns only after queued work at that
                // priority or higher has run, so the render pass is counted in the layout time.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                swL.Stop();
                if (k > 0 && sw.ElapsedMilliseconds < best.BuildMs)
                {
                    best.BuildMs = sw.ElapsedMilliseconds;
                    best.LayoutMs = swL.ElapsedMilliseconds;
                    best.Nodes = CountVisualNodes(panel);
                }
            }
            if (best.BuildMs == long.MaxValue) { best.BuildMs = 0; best.LayoutMs = 0; best.Nodes = 0; }
            return best;
        }

        /// <summary>
        /// Forces full collections before and after building, so the difference roughly reflects
        /// the retained bubble tree. KeepAlive keeps the border reachable until the second reading,
        /// and the result is clamped at zero.
        /// </summary>
        internal static long MeasureBubblesMemoryForTest(List<MessageDto> msgs)
        {
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            long before = GC.GetTotalMemory(true);
            var host = new MainWindow(true);
            var panel = new StackPanel { Width = 836 };
            foreach (var m in msgs) panel.Children.Add(host.Bubble(m));
            var border = new Border { Child = panel, Width = 836 };
            border.Measure(new Size(836, double.PositiveInfinity));
            border.Arrange(new Rect(0, 0, 836, border.DesiredSize.Height));
            border.UpdateLayout();
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            long after = GC.GetTotalMemory(true);
            GC.KeepAlive(border);
            return Math.Max(0, after - before);
        }

        /// <summary>
        /// Counts the node itself plus every descendant, walked recursively through
        /// VisualChildCount and VisualChildAt.
        /// </summary>
        private static int CountVisualNodes(DependencyObject d)
        {
            int n = 1;
            int cnt = VisualChildCount(d);
            for (int i = 0; i < cnt; i++) n += CountVisualNodes(VisualChildAt(d, i));
            return n;
        }

        /// <summary>
        /// The checks run in order: the test flag forces expanded, submitted forces collapsed, and
        /// then a stored override wins. Otherwise a card is expanded only within 10 minutes of
        /// createdAt, measured against local DateTime.Now. For example, 9 minutes old is expanded
        /// and 11 minutes old is collapsed. An error reading overrides falls through to the age
        /// rule.
        /// </summary>
        internal static bool IsCardExpanded(long convId, long msgId, DateTime createdAt, bool submitted = false)
        {
            if (CardFoldAllExpandedForTest) return true;
            if (submitted) return false;
            try
            {
                if (App.Ui.CardFoldOverrides.TryGetValue(convId.ToString(), out var d) && d.TryGetValue(msgId, out bool v))
                    return v;
            }
            catch { }
            return (DateTime.Now - createdAt).TotalMinutes <= 10;
        }

        /// <summary>
        /// Overrides are keyed first by the conversation id as a string, then by the message id,
        /// and an inner dictionary is created on first use. The state is written to disk only when
        /// CardFoldPersistOnToggle is set.
        /// </summary>
        private void SetCardExpanded(MessageDto m, bool expanded)
        {
            try
            {
                string ck = m.ConversationId.ToString();
                if (!App.Ui.CardFoldOverrides.TryGetValue(ck, out var d))
                    App.Ui.CardFoldOverrides[ck] = d = new Dictionary<long, bool>();
                d[m.Id] = expanded;
                if (CardFoldPersistOnToggle) App.Ui.Save();
            }
            catch { }
        }

        /// <summary>
        /// Measures the bubble's Y offset inside MsgPanel before rebuilding it. After the rebuild
        /// and a forced layout, the scroll offset shifts by the change in that offset. For example,
        /// an anchor at 500 and a new position of 380 lowers the offset by 120.
        /// </summary>
        internal void ToggleCardFold(MessageDto m, bool expand)
        {
            try
            {
                var host = FindBubbleElement(m.Id);
                double anchorY = 0; bool hasAnchor = false;
                if (host != null)
                {
                    try { anchorY = host.TransformToAncestor(MsgPanel).Transform(new Point(0, 0)).Y; hasAnchor = true; }
                    catch { }
                }
                // Submitted cards keep their manual state in memory only, in
                // _submittedManualExpanded. BuildCardShell reads that set for them instead of the
                // overrides.
                if (_submittedCardIds.Contains(m.Id))
                {
                    if (expand) _submittedManualExpanded.Add(m.Id);
                    else _submittedManualExpanded.Remove(m.Id);
                }
                else
                {
                    SetCardExpanded(m, expand);
                }
                ReplaceBubbleInPlace(m);
                if (hasAnchor)
                {
                    // Layout must run before the rebuilt bubble's position can be read.
                    MsgPanel.UpdateLayout();
                    var host2 = FindBubbleElement(m.Id);
                    if (host2 != null)
                    {
                        try
                        {
                            double newY = host2.TransformToAncestor(MsgPanel).Transform(new Point(0, 0)).Y;
                            MsgScroll.ScrollToVerticalOffset(MsgScroll.VerticalOffset + (newY - anchorY));
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A submitted card is expanded only after a manual expand. The card body is built only
        /// when expanded, so a collapsed card costs just the header.
        /// </summary>
        private UIElement BuildCardShell(CardPayload card, MessageDto m, bool dark)
        {
            bool submitted = _submittedCardIds.Contains(m.Id);
            bool expanded = submitted ? _submittedManualExpanded.Contains(m.Id) : IsCardExpanded(m.ConversationId, m.Id, m.CreatedAt, submitted);
            var stack = new StackPanel();
            stack.Children.Add(BuildCardFoldHeader(card, m, expanded, dark, submitted));
            if (expanded) stack.Children.Add(BuildCard(card, m));
            return stack;
        }

        private UIElement BuildCardFoldHeader(CardPayload card, MessageDto m, bool expanded, bool dark, bool submitted = false)
        {
            string title = string.IsNullOrWhiteSpace(card.Title) ? "（无标题）" : card.Title.Trim();
            // Only the background and title colours change with the dark theme. The border and dim
            // colours are the same in both.
            var bg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#2A333F" : "#FFFFFF"));
            var border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D5DCE4"));
            var fg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#E4EAF2" : "#22303C"));
            var dim = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5"));
            var tb = new TextBlock { FontSize = 13.5, Foreground = fg, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            tb.Inlines.Add(new Run(expanded ? "▾ " : "▸ ") { Foreground = dim });
            tb.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold });
            var meta = new TextBlock { FontSize = 11, Foreground = dim, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0) };
            if (submitted)
            {
                // Submitted cards get a green check label ahead of the timestamp.
                meta.Inlines.Add(new Run("✓ " + (expanded ? "已提交 · 已展开" : "已提交 · 展开") + "   ")
                { Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#6FE0A8" : "#1F8A5C")),
                    FontWeight = FontWeights.SemiBold });
                meta.Inlines.Add(new Run(m.CreatedAt.ToString("MM-dd HH:mm")));
            }
            else
            {
                meta.Inlines.Add(new Run((expanded ? "收起  " : "展开  ") + m.CreatedAt.ToString("MM-dd HH:mm")));
            }
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(tb, 0); row.Children.Add(tb);
            Grid.SetColumn(meta, 1); row.Children.Add(meta);
            var wrap = new Border { Background = bg, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 0, 12, 0), Height = 40,
                Cursor = Cursors.Hand, Child = row,
                ToolTip = expanded ? "点一下收起这张历史卡片" : "这张是历史卡片，点一下展开查看/填写" };
            // The automation id follows the pattern "card.<message id>.fold".
            System.Windows.Automation.AutomationProperties.SetAutomationId(wrap, "card." + m.Id + ".fold");
            System.Windows.Automation.AutomationProperties.SetName(wrap, "卡：" + title);
            // The handler captures the expanded value from build time. That stays correct because
            // each toggle rebuilds the bubble and replaces this header.
            wrap.MouseLeftButtonUp += (_, _) => ToggleCardFold(m, !expanded);
            return wrap;
        }

        internal UIElement BuildBubbleForTest(MessageDto m) => Bubble(m);
        /// <summary>
        /// Replaces the conversation's message list, then rebuilds the submitted-card ids from it.
        /// </summary>
        internal void LoadMessagesForTest(long convId, List<MessageDto> list)
        {
            _msgs[convId] = list;
            RefreshSubmittedCardIds(convId, true);
        }
        internal void MarkCardSubmittedForTest(long cardId)
        {
            _submittedCardIds.Add(cardId);
        }
        internal bool IsCardSubmittedForTest(long cardId) => _submittedCardIds.Contains(cardId);
        internal void SetCardExpandedForTest(MessageDto m, bool expanded) => SetCardExpanded(m, expanded);

        /// <summary>
        /// Builds a header-plus-body shell on a fresh host, always in the light theme.
        /// </summary>
        internal static UIElement BuildCardShellStandalone(CardPayload card, MessageDto m)
            => MakeCardHost().BuildCardShell(card, m, dark: false);
    }
}
