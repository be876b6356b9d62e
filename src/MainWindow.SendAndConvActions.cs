/*
 * Holds MainWindow's self-check probes and its send and conversation-menu handlers. Each probe
 * lays out real controls off screen, measures them, and returns a single report line ending in
 * PASS or FAIL. The probes never throw: any exception becomes a FAIL string. Several probes feed
 * fake conversations through RenderConvRows and then read the resulting _rows. The theme probes
 * switch to "ink" and restore the saved App.Ui theme in a finally block. The send path and the
 * pin, mute, fold and group actions share _busy, _currentConvId, _pendingShotPath, _allConvs and
 * _rows, and most of them refresh the sidebar after the server accepts the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Client.Assets;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>头像颜色环自检：会话行头像的描边宽度、颜色、头像宽度，
    /// 窄栏下的头像是否也有同样的环，以及当前主题与深色主题下的环色。</summary>
    internal string ProbeAvatarRing()
    {
        // Lays out one LstConv row for the item with the list's own template (a ContentPresenter,
        // so the template's triggers apply) and returns the row's first Border, the avatar frame.
        Border? LayOutAvatarFrame(SidebarItem item, out double width)
        {
            var cp = new ContentPresenter { Content = item, ContentTemplate = LstConv.ItemTemplate };
            // Measures at 256 wide, then arranges at least 68 high. For example, a desired height
            // of 50 still gets a 68-high slot, so the frame is never laid out collapsed.
            cp.Measure(new Size(256, 90));
            cp.Arrange(new Rect(0, 0, 256, Math.Max(68, cp.DesiredSize.Height)));
            cp.UpdateLayout();
            // FindBorder returns the first Border in depth-first order. The probe therefore
            // depends on the avatar frame being the template's first Border. The width is -1 when
            // no Border exists.
            var ring = FindBorder(cp);
            width = ring?.ActualWidth ?? -1;
            return ring;
        }

        try
        {
            var now = DateTime.Now;
            // A local factory gives both fake conversations a text last message stamped with the
            // same `now`, so their preview rows have content.
            MessageDto M(long cid, long mid) => new() { Id = mid, ConversationId = cid, SenderName = "测试", Kind = MessageKind.Text, Content = "测试", CreatedAt = now };
            // The fake list holds one group with an emoji avatar and one group without an avatar.
            // The second group is the one measured below; its LastMessageAt is one minute earlier.
            var fake = new List<ConversationDto>
            {
                new() { Id = 9801, Title = "有表情头像群", Kind = ConversationKind.Group, Avatar = "🎨", LastMessageAt = now, LastMessage = M(9801, 1) },
                new() { Id = 9802, Title = "默认图标群", Kind = ConversationKind.Group, LastMessageAt = now.AddMinutes(-1), LastMessage = M(9802, 2) },
            };
            // RenderConvRows gets only the fake list, and the probe then looks in _rows for the
            // fake id.
            RenderConvRows(fake);
            // Forces a full off-screen layout of the window content at 1200×760, so templates are
            // realized before anything is read.
            if (Content is FrameworkElement fe) { fe.Measure(new Size(1200, 760)); fe.Arrange(new Rect(0, 0, 1200, 760)); fe.UpdateLayout(); }
            int target = -1;
            // Linear search that stops at the first row whose conversation id matches. It leaves
            // target at -1 when no row matches.
            for (int i = 0; i < _rows.Count; i++) if (_rows[i].Conv?.Id == 9802) { target = i; break; }
            if (target < 0) return "AVATAR-RING-TEST => FAIL (找不到测试会话行)";
            var row = _rows[target];

            var host = LayOutAvatarFrame(row, out double width);
            // Both fall back to a value that can never pass: -1 thickness, or "n/a" for a missing
            // or non-solid brush.
            double r1W = host?.BorderThickness.Left ?? -1;
            string c1 = (host?.BorderBrush as SolidColorBrush)?.Color.ToString() ?? "n/a";

            // 窄栏：单独建一行，看头像边缘的环是不是还在
            bool narrowOk = false; string narrowDbg = "";
            try
            {
                // The narrow row is built directly as a ConvRow with Narrow set, so it goes
                // through the same template as the wide row.
                var nr = new ConvRow { Id = 9803, Title = "窄栏群", AvatarText = "窄" };
                nr.Narrow = true;
                var nb = LayOutAvatarFrame(new SidebarItem { Kind = "conv", Conv = nr }, out double nw);
                narrowDbg = "w2=" + nw + " t2=" + (nb?.BorderThickness.Left ?? -1) + " c2=" + ((nb?.BorderBrush as SolidColorBrush)?.Color.ToString() ?? "n/a");
                // The narrow ring passes only with a 1px border and the same colour string as the
                // wide row. A null brush yields "", which never equals c1, because c1 is at least
                // "n/a".
                narrowOk = nb != null && nb.BorderThickness.Left == 1 && ((nb.BorderBrush as SolidColorBrush)?.Color.ToString() ?? "") == c1;
            }
            catch (Exception ex) { narrowDbg = "EX " + ex.Message; }

            // 当前主题和深色主题下的环色
            var keepTheme = App.Ui.Theme;
            string lightCol = "", inkCol = "";
            try
            {
                // Re-applies the saved theme first so "AvatarRing" is read from freshly applied
                // resources.
                Services.Theme.Apply(keepTheme);
                lightCol = (Application.Current.Resources["AvatarRing"] as SolidColorBrush)?.Color.ToString() ?? "n/a";
                Services.Theme.Apply("ink");
                inkCol = (Application.Current.Resources["AvatarRing"] as SolidColorBrush)?.Color.ToString() ?? "n/a";
            }
            finally { Services.Theme.Apply(keepTheme); }

            // Width must fall in 29..31 inclusive. lightCol must equal both the row's colour and a
            // fixed literal, so PASS also needs the current theme to be the one that produces that
            // literal.
            bool pass = r1W == 1 && width >= 29 && width <= 31 && c1 == lightCol && lightCol == "#FFE3DED4" && inkCol == "#FF3A4551" && narrowOk;
            return "AVATAR-RING-TEST" +
                "  描边=" + r1W + "px 颜色=" + c1 + " 头像宽=" + width +
                " 窄栏也有=" + narrowOk + "(" + narrowDbg + ")" +
                " 浅色=" + lightCol + " 深色=" + inkCol + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "AVATAR-RING-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }

    /// <summary>群 emoji 图标自检：每个候选 emoji 是否能被 EmojiPainter 画成真彩色图
    /// （用像素的彩色占比度量，见 SaturationRatio），以及带 emoji 图标的群在侧边栏行上是否显示纯色首字。</summary>
    internal string ProbeGroupEmoji()
    {
        try
        {
            // Twelve candidates. Pass requires every one of them to be painted and colourful.
            var emojis = new[] { "💬", "📸", "🎬", "🎨", "📊", "🏠", "👥", "⭐", "🔥", "✅", "📌", "🎉" };
            int painted = 0, colorful = 0;
            double worstRatio = 1.0;
            string worst = "";
            foreach (var e in emojis)
            {
                // Checks Has before asking for the image. A missing emoji is skipped, so painted
                // falls short and the test fails.
                var img = EmojiPainter.Has(e) ? EmojiPainter.Image(e) : null;
                if (img == null) continue;
                painted++;
                // worstRatio starts at 1.0 and keeps the minimum, so worst stays "" if no image
                // scores below 1.
                var ratio = SaturationRatio(img);
                if (ratio < worstRatio) { worstRatio = ratio; worst = e; }
                // An image counts as colourful at a ratio of 0.05 or more. For example, 60
                // coloured pixels out of 1000 opaque ones gives 0.06 and counts.
                if (ratio >= 0.05) colorful++;
            }

            // 端到端：拿一条带彩色图标的会话灌进侧边栏，看行上的标记是不是纯色首字
            var now = DateTime.Now;
            var fake = new ConversationDto
            {
                Id = 9701, Title = "表情群", Kind = ConversationKind.Group, Avatar = "🎨",
                LastMessageAt = now,
                LastMessage = new MessageDto { Id = 1, ConversationId = 9701, SenderName = "测试", Kind = MessageKind.Text, Content = "测试", CreatedAt = now },
            };
            // Renders a sidebar holding only the fake emoji group; its row's ConvRow is read back
            // below.
            RenderConvRows(new List<ConversationDto> { fake });
            // Row is null when no rendered row carries the fake id. labelIsInitial is then false,
            // because IsNullOrWhiteSpace(null) is true.
            var row = System.Linq.Enumerable.FirstOrDefault(_rows, r => r.Conv?.Id == 9701)?.Conv;
            // 纯色首字：没有图片来源，只有文字
            bool labelIsInitial = row?.AvatarSource == null && !string.IsNullOrWhiteSpace(row?.AvatarText);

            bool pass = painted == emojis.Length && colorful == emojis.Length && labelIsInitial;
            return "GROUP-EMOJI-TEST" +
                "  候选彩色图=" + painted + "/" + emojis.Length +
                " 真的彩色=" + colorful +
                " 最低彩色占比=" + System.Math.Round(worstRatio, 3) + "(" + worst + ")" +
                " 列表行已改纯色首字(无emoji图)=" + labelIsInitial +
                " [row=" + (row == null ? "null" : "text=" + row.AvatarText + " src=" + (row.AvatarSource == null ? "null" : "有图")) + "]" +
                (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "GROUP-EMOJI-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }

    /// <summary>滚动条自检：一个装 80 个 18px 高块、180px 视口的 ScrollViewer，
    /// ① 拿到它的竖向滚动条，量宽度、滑块圆角、两端箭头 ② 滚动条样式里有淡入的触发器
    /// ③ 离屏渲染：平时量不到滑块色，强制显示后能量到 ④ 当前主题和深色主题下的滑块色。</summary>
    internal string ProbeScrollBar()
    {
        try
        {
            // 80 blocks × 18px = 1440px of content in a 180px viewport, so the vertical bar always
            // has a thumb to draw.
            var panel = new StackPanel();
            for (int i = 0; i < 80; i++) panel.Children.Add(new Border { Height = 18, Background = Brushes.Transparent });
            var sv = new ScrollViewer
            {
                Width = 220,
                Height = 180,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel,
            };
            // The host is laid out at exactly 220×180, the same size as the bitmaps rendered
            // later, so the whole scroll viewer fits in each capture.
            var host = new Border { Child = sv, Width = 220, Height = 180 };
            host.Measure(new Size(220, 180));
            host.Arrange(new Rect(0, 0, 220, 180));
            host.UpdateLayout();

            System.Windows.Controls.Primitives.ScrollBar? bar = null;
            Border? thumbBorder = null;
            int arrowButtons = 0;

            // 遍历视觉树：竖向滚动条、滑块里的 Border、带文字的两端箭头按钮
            void Walk(DependencyObject d)
            {
                // Walks every descendant recursively. It keeps the first vertical ScrollBar and
                // the first Border inside the first Thumb found, and counts RepeatButtons whose
                // content is a non-empty string.
                int n = VisualChildCount(d);
                for (int i = 0; i < n; i++)
                {
                    var ch = VisualChildAt(d, i);
                    if (ch is System.Windows.Controls.Primitives.ScrollBar sb && sb.Orientation == Orientation.Vertical && bar == null) bar = sb;
                    if (ch is System.Windows.Controls.Primitives.Thumb th && thumbBorder == null)
                    {
                        if (th is FrameworkElement fe) thumbBorder = FindBorder(fe);
                    }
                    if (ch is System.Windows.Controls.Primitives.RepeatButton rb)
                    {
                        // Only string content is counted. Arrow buttons drawn with shapes or icons
                        // would not raise arrowButtons.
                        if ((rb.Content as string) is not null and not "") arrowButtons++;
                    }
                    Walk(ch);
                }
            }
            Walk(sv);

            // 淡入机制：滚动条样式里有同时带进入和退出动作的触发器
            double defOpacity = bar != null ? Math.Round(bar.Opacity, 2) : -1;
            bool hasFadeTrigger = false;
            string styleDbg = "style=null";
            try
            {
                var style = bar?.Style;
                if (style != null)
                {
                    styleDbg = "style非空 触发数=" + style.Triggers.Count;
                    foreach (var t in style.Triggers)
                    {
                        // Only Style.Triggers are searched. A trigger qualifies when it has at
                        // least one enter action and at least one exit action.
                        if (t != null && t.EnterActions.Count > 0 && t.ExitActions.Count > 0) { hasFadeTrigger = true; break; }
                    }
                }
            }
            catch (Exception ex) { styleDbg = "EX " + ex.Message; }

            // 真像素：渲到位图上数和滑块同色的像素。平时滚动条透明，应量不到；
            // 把 ScrollBar.Opacity 设成 1 强制显示后应能量到。
            System.Windows.Media.Color thumbC = (thumbBorder?.Background as System.Windows.Media.SolidColorBrush)?.Color
                ?? System.Windows.Media.Color.FromRgb(213, 206, 194);
            // Renders the host at 96 DPI, so one layout unit is one pixel. It counts pixels whose
            // B, G and R bytes each lie within 9 of the thumb colour; alpha is ignored.
            int CountThumbPixels()
            {
                try
                {
                    host.UpdateLayout();
                    // Pbgra32 stores bytes as B, G, R, A with premultiplied colour, so a faded
                    // thumb darkens and stops matching. The stride is 220 × 4 = 880 bytes.
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(220, 180, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(host);
                    var pixels = new byte[220 * 180 * 4];
                    rtb.CopyPixels(pixels, 220 * 4, 0);
                    int hit = 0;
                    for (int i = 0; i + 3 < pixels.Length; i += 4)
                    {
                        // Example: a thumb blue of 194 matches pixel blues from 185 to 203.
                        if (System.Math.Abs(pixels[i] - thumbC.B) < 10 && System.Math.Abs(pixels[i + 1] - thumbC.G) < 10 && System.Math.Abs(pixels[i + 2] - thumbC.R) < 10) hit++;
                    }
                    return hit;
                }
                catch { return -1; }
            }

            int thumbPx = CountThumbPixels();
            int thumbPxForced = -1;
            try
            {
                // 强制显示一次滑块，看颜色能不能量到
                if (bar != null) { bar.Opacity = 1; thumbPxForced = CountThumbPixels(); bar.Opacity = 0; }
            }
            catch { }

            double barWidth = Math.Round(bar?.ActualWidth ?? 0);
            double thumbRadius = thumbBorder == null ? -1 : Math.Round(thumbBorder.CornerRadius.TopLeft);
            string thumbCol = (thumbBorder?.Background as SolidColorBrush)?.Color.ToString() ?? "n/a";

            // 当前主题和深色主题下的滑块色（两者应不同）
            var keepTheme = App.Ui.Theme;
            string thumbLight = "", thumbInk = "";
            try
            {
                Services.Theme.Apply(keepTheme);
                thumbLight = (Application.Current.Resources["ScrollThumb"] as SolidColorBrush)?.Color.ToString() ?? "n/a";
                Services.Theme.Apply("ink");
                thumbInk = (Application.Current.Resources["ScrollThumb"] as SolidColorBrush)?.Color.ToString() ?? "n/a";
            }
            finally { Services.Theme.Apply(keepTheme); }

            // PASS needs a bar width of 7..9, a thumb corner radius of at least 3, no text arrows,
            // and opacity 0. It also needs a fade trigger, no thumb pixels normally, some thumb
            // pixels when forced, and a thumb colour matching the current theme's "ScrollThumb"
            // and differing from ink's.
            bool pass = barWidth >= 7 && barWidth <= 9 && thumbRadius >= 3 && arrowButtons == 0 && defOpacity == 0
                && hasFadeTrigger && thumbPx == 0 && thumbPxForced > 0 && thumbCol == thumbLight && thumbInk == "#FF3E4A57" && thumbLight != thumbInk;
            return "SCROLLBAR-TEST" +
                "  宽度=" + barWidth + "px 滑块圆角=" + thumbRadius +
                " 滑块色=" + thumbCol +
                " 两端箭头=" + arrowButtons + " 默认透明=" + defOpacity +
                " 悬停淡入机制=" + hasFadeTrigger + "(" + styleDbg + ") 像素[平时滑块色=" + thumbPx + " 强制显示=" + thumbPxForced + "]" +
                " 浅色主题=" + thumbLight + " 深色主题=" + thumbInk + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "SCROLLBAR-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }

    /// <summary>深度优先找视觉树里的第一个 Border。</summary>
    private static Border? FindBorder(DependencyObject d)
    {
        // The node passed in is never itself returned. Each child is checked before its subtree,
        // and the result is null when there is no Border below.
        int n = VisualChildCount(d);
        for (int i = 0; i < n; i++)
        {
            var ch = VisualChildAt(d, i);
            if (ch is Border b) return b;
            var found = FindBorder(ch);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>从图片里拿真像素，算不透明像素中彩色像素的占比。
    /// 灰度图（比如单色首字）接近 0。</summary>
    private static double SaturationRatio(BitmapSource src)
    {
        try
        {
            // Converts to Bgra32 so the byte order B, G, R, A is fixed whatever format the source
            // uses.
            var fmt = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = fmt.PixelWidth, h = fmt.PixelHeight;
            var pixels = new byte[w * h * 4];
            fmt.CopyPixels(pixels, w * 4, 0);
            int colored = 0, sampled = 0;
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                // Pixels with alpha below 40 are ignored and do not count toward sampled.
                if (pixels[i + 3] < 40) continue;
                sampled++;
                byte b = pixels[i], g = pixels[i + 1], rr = pixels[i + 2];
                byte maxc = System.Math.Max(rr, System.Math.Max(g, b));
                byte minc = System.Math.Min(rr, System.Math.Min(g, b));
                // A pixel is coloured when its channel spread exceeds 40. For example, R200 G120
                // B90 gives 110 and counts, while R128 G130 B125 gives 5 and does not.
                if (maxc - minc > 40) colored++;
            }
            // Returns 0 when no pixel is opaque enough, and also when conversion or copying
            // throws.
            return sampled == 0 ? 0 : (double)colored / sampled;
        }
        catch { return 0; }
    }

    /// <summary>走粘贴截图同一条函数 CaptureClipboardImageToInput。
    /// 验证的是「读到了图」，不是「发出去」——探针绝不发消息。</summary>
    internal bool ProbeCaptureClipboardImageForScreenshot()
    {
        CaptureClipboardImageToInput();
        // Reports only whether a pending screenshot path is set after the capture.
        return _pendingShotPath != null;
    }

    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        // _busy blocks a second send while an await is still in flight, since this handler is
        // async void.
        if (_busy) return;
        if (_currentConvId == 0) { MessageBox.Show("先在左边选一个会话", "青禾·讯"); return; }

        // 输入框里有截图，先把截图发出去
        if (_pendingShotPath != null)
        {
            // The path is copied and the pending shot cleared before awaiting, so the screenshot
            // is no longer pending while it uploads.
            var shotPath = _pendingShotPath;
            ClearPendingShot(false);
            _busy = true;
            BtnSend.IsEnabled = false;
            // The finally re-enables the button even if the upload throws.
            try { await SendFilesAsync(new[] { shotPath }); }
            finally { _busy = false; BtnSend.IsEnabled = true; }
            // 要是没有文字，到这里就发完了；有文字的话继续往下发文字
            if ((TxtInput.Text ?? "").Trim().Length == 0) { TxtInput.Focus(); return; }
        }
        var text = TxtInput.Text ?? "";
        // Whitespace-only text is dropped silently; non-empty text is sent untrimmed.
        if (text.Trim().Length == 0) return;

        _busy = true;
        BtnSend.IsEnabled = false;
        // A fresh token is made per click, so a retry after a failure sends under a new key.
        var token = Guid.NewGuid().ToString("N"); // 幂等键
        var convId = _currentConvId;              // 发送时的会话（await 之后 _currentConvId 可能已变）
        // Mentions are the second item of each pending mention entry.
        var mentions = _pendingMentions.Select(x => x.Item2).ToList(); // @ 了谁
        var replyId = _replyTo?.Id;               // 引用回复
        try
        {
            var resp = await App.Api.SendAsync(convId, text, token, MessageKind.Text, mentions, replyId);
            // On failure, the text, mentions and reply target all stay in place so the user can
            // click send again.
            if (!resp.Success || resp.Data == null)
            {
                MessageBox.Show((resp.Message ?? "发送失败") + "\n\n消息没有发出去，输入框里的字还在，可以稍后再点一次发送。",
                    "青禾·讯", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The draft is cleared for the conversation the message went to, even if the user has
            // since switched away.
            _drafts[convId] = "";
            // The input box, mentions and reply bar are reset only if the user is still on that
            // conversation. Otherwise the box now holds another conversation's text.
            if (convId == _currentConvId)
            {
                TxtInput.Text = "";
                _pendingMentions.Clear(); RenderMentionChips();
                BtnCancelReply_Click(this, new RoutedEventArgs());
                UpdateInputHint();
            }
            // Uses the conversation id returned by the server, compared with the currently open
            // conversation.
            if (resp.Data.ConversationId == _currentConvId)
            {
                AppendMessage(resp.Data); // 自己发的消息直接上屏
            }
            // 自己发的消息也更新会话列表里的预览
            UpdateConvPreview(resp.Data);
        }
        finally
        {
            _busy = false;
            BtnSend.IsEnabled = true;
            TxtInput.Focus();
        }
    }

    /// <summary>按消息所属的会话更新那一行的预览；本页没有这个会话就不动。</summary>
    private void UpdateConvPreview(MessageDto m)
    {
        // Updates the cached DTO in _allConvs in place, then the rendered row if one exists. Rows
        // are not re-sorted here.
        var target = _allConvs.FirstOrDefault(x => x.Id == m.ConversationId);
        if (target == null) return; // 本页没带上这个会话 = 无预览可更新
        target.LastMessage = m;
        target.LastMessageAt = m.CreatedAt;
        var row = _rows.FirstOrDefault(r => r.Conv?.Id == target.Id);
        if (row?.Conv != null)
            ApplyPreviewToRow(row.Conv, m, target.MemberCount, target.Kind);
    }
    /// <summary>
    /// Null when nothing is selected or the selected item is not a SidebarItem.
    /// </summary>
    private SidebarItem? Sel() => LstConv.SelectedItem as SidebarItem;

    // 折叠：只改本地设置，折叠的会话收进底部「📦 折叠的聊天」。
    private void ConvFold_Click(object sender, RoutedEventArgs e) => SetConvFolded(true);
    private void ConvUnfold_Click(object sender, RoutedEventArgs e) => SetConvFolded(false);

    private void SetConvFolded(bool folded)
    {
        try
        {
            var sel = Sel();
            if (sel?.Conv == null) return;
            var id = sel.Conv.Id;
            // The folded-id list is created on first use. Adding checks for duplicates; removing
            // an absent id does nothing.
            App.Ui.FoldedConvIds ??= new();
            if (folded)
            {
                if (!App.Ui.FoldedConvIds.Contains(id)) App.Ui.FoldedConvIds.Add(id);
            }
            else App.Ui.FoldedConvIds.Remove(id);
            if (!_probeMode) App.Ui.Save(); // 探针离屏跑，绝不写用户真实设置文件
            // Re-renders from _allConvs with no server call, since folding is a local setting.
            RenderConvRows(_allConvs);      // 重绘，会话行立刻换位置
            LblStatusBar.Text = folded ? "已收进折叠的聊天（底部「📦 折叠的聊天」里）" : "已移出折叠的聊天";
        }
        catch { /* 右键菜单操作，出错不弹窗 */ }
    }

    private async void ConvPin_Click(object sender, RoutedEventArgs e)
    {
        var sel = Sel();
        if (sel?.Conv == null) return;
        var c = sel.Conv.Raw;
        // Sends the negated pin flag and null for the other three preferences.
        var resp = await App.Api.SetPrefsAsync(c.Id, !c.IsPinned, null, null);
        if (!resp.Success) { MessageBox.Show(resp.Message ?? "没成功", "青禾·讯"); return; }
        // c is the object captured before the reload, so its old IsPinned value picks the message:
        // a conversation that was pinned reports that pinning was cancelled.
        await LoadConversationsAsync(); LblStatusBar.Text = c.IsPinned ? "已取消置顶" : "已置顶";
    }

    private async void ConvMute_Click(object sender, RoutedEventArgs e)
    {
        var sel = Sel();
        if (sel?.Conv == null) return;
        var c = sel.Conv.Raw;
        // Same pattern as pinning, with the mute flag in the fourth argument.
        var resp = await App.Api.SetPrefsAsync(c.Id, null, null, !c.IsMuted);
        if (!resp.Success) { MessageBox.Show(resp.Message ?? "没成功", "青禾·讯"); return; }
        await LoadConversationsAsync();
        // Like pinning, the message is chosen from the pre-reload IsMuted value.
        LblStatusBar.Text = c.IsMuted ? $"「{c.Title}」已取消免打扰" : $"「{c.Title}」已设为免打扰（不弹提醒、不显示红点）";
    }

    private async void ConvGroup_Click(object sender, RoutedEventArgs e)
    {
        var sel = Sel();
        if (sel?.Conv == null) return;
        var c = sel.Conv.Raw;
        var groupsResp = await App.Api.GetGroupsAsync();
        // If loading groups fails, an empty list is used and the quick-pick section is not shown.
        var existing = groupsResp.Success && groupsResp.Data != null ? groupsResp.Data : new List<string>();
        var dlg = new Window
        {
            Title = "移到分组", Width = 400, Height = 280, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            ResizeMode = ResizeMode.NoResize, Background = Brushes.White, ShowInTaskbar = false,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "给它归个组（比如：客服组 / 摄影组 / 管理）\n留空 = 移出分组。", FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#46525F"))
        });
        // Prefilled with the current tag, or empty when the conversation has none.
        var box = new TextBox { Text = c.GroupTag ?? "", FontSize = 13.5, Height = 34, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(box);
        if (existing.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "已有的组（点一下就用）：", FontSize = 12, Margin = new Thickness(0, 12, 0, 6),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
            var wrap = new WrapPanel();
            foreach (var g in existing)
            {
                var gb = new Button { Content = g, Style = (Style)FindResource("QuickBtn") };
                var copy = g;
                // Each chip captures its own group name and copies it into the box when clicked.
                gb.Click += (_, _) => box.Text = copy;
                wrap.Children.Add(gb);
            }
            panel.Children.Add(wrap);
        }
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new Button { Content = "取消", Width = 80, Height = 32, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
        var save = new Button { Content = "保存", Width = 90, Height = 32, Style = (Style)FindResource("MainBtn") };
        cancel.Click += (_, _) => dlg.Close();
        save.Click += async (_, _) =>
        {
            // Sends the box text as the group tag, passing "" rather than null when the box is
            // empty.
            var resp = await App.Api.SetPrefsAsync(c.Id, null, box.Text ?? "", null);
            // On failure the dialog stays open with the typed text intact.
            if (!resp.Success) { MessageBox.Show(dlg, resp.Message ?? "没成功"); return; }
            // The dialog closes first, then the list reloads and the status bar confirms.
            dlg.Close(); await LoadConversationsAsync(); LblStatusBar.Text = "分组已保存";
        };
        btns.Children.Add(cancel); btns.Children.Add(save);
        panel.Children.Add(btns);
        dlg.Content = panel;
        // Focuses the box and selects its text once the dialog is loaded, so typing replaces the
        // old tag.
        dlg.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // Shown modally, so the handler stays here until the dialog closes.
        dlg.ShowDialog();
    }
}
