/*
 * Self-check probes for search highlighting, search grouping, group avatars and nav icon colors,
 * plus the left-nav switching and contact list code of the main window. Each probe returns one
 * status line ending in PASS or FAIL. The probes call pure helpers such as term splitting, hit
 * segmentation, hit grouping and summary rows. Some also lay out controls off screen, render them
 * to Pbgra32 bitmaps, count pixels near an expected color and save PNG samples under the temp
 * folder. Nav_Click shows panes by the clicked button's Tag and starts contact or group loading,
 * while LoadContactsAsync builds the _contacts rows and rebinds LstContacts once avatar loads
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>搜索高亮自检：分词、分段算法，以及列表行和正文气泡里关键词真的标成绿色</summary>
    internal string ProbeSearchHighlight()
    {
        // Flattens segments into one comparable string: segments join with "|" and hit segments
        // get a "[H]" prefix, so "永州Minikid ", hit "宝妈" and " 定金" become "永州Minikid |[H]宝妈| 定金".
        static string Txt(List<PreviewSeg> segs)
            => string.Join("|", System.Linq.Enumerable.Select(segs, x => (x.IsHit ? "[H]" : "") + x.Text));
        // Any exception thrown by the checks is caught at the bottom and turned into a FAIL line
        // with the exception type and message, so the probe never throws to its caller.
        try
        {
            // ① 分词：全角空格 / 空白 / 空串 / null / 去重
            bool splitOk = SplitSearchTerms("  宝妈\u3000拍照 ").SequenceEqual(new[] { "宝妈", "拍照" })
                           && SplitSearchTerms("").Length == 0
                           && SplitSearchTerms(null).Length == 0
                           && SplitSearchTerms("宝妈 宝妈").Length == 1;
            // ② 分段算法（纯方法，不碰界面）
            var a = BuildHitSegs("永州Minikid 宝妈 定金", "宝妈");
            var b = BuildHitSegs("宝妈 拍照 宝妈", "宝妈 拍照");      // 多个词都标，共 3 段命中
            var c = BuildHitSegs("ABC abc", "abc");                   // 大小写不敏感，对上几处都标
            var d = BuildHitSegs("宝妈", "宝 妈");                   // 相邻两个词的命中合并成一段
            var e = BuildHitSegs("没有这个词", "宝妈");              // 一处都不标
            var f = BuildHitSegs("宝妈", "");                         // 没词就一段不标
            // The exact string expected for a fixes both segment boundaries, and it shows that the
            // spaces around the hit stay inside the unhit segments.
            bool segOk = Txt(a) == "永州Minikid |[H]宝妈| 定金"
                         && System.Linq.Enumerable.Count(b, x => x.IsHit) == 3
                         && System.Linq.Enumerable.Count(c, x => x.IsHit) == 2
                         && d.Count == 1 && d[0].IsHit && d[0].Text == "宝妈"
                         && e.Count == 1 && !e[0].IsHit
                         && f.Count == 1 && !f[0].IsHit;
            // ink stays false if reading the theme throws, so the light palette's colors are then
            // expected.
            bool ink = false;
            try { ink = App.Ui.Theme == "ink"; } catch { }
            // The expected hit green depends on the theme, and the pixel counts below only find
            // the highlight if this matches the color the controls actually paint.
            var hitGreen = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ink ? "#5FD08C" : "#0E9F5A");
            // Wraps the element in a white, padded Border and runs Measure, Arrange and
            // UpdateLayout at the given size, so it lays out without being in a window. It then
            // renders at 96 DPI, where one layout unit is one pixel. The white background gives
            // unpainted pixels a known color far from green. Freeze makes the bitmap read-only.
            static System.Windows.Media.Imaging.BitmapSource RenderUi(System.Windows.UIElement ui, double w, double h)
            {
                var card = new Border { Child = ui, Background = System.Windows.Media.Brushes.White, Padding = new Thickness(6) };
                card.Measure(new System.Windows.Size(w, h));
                card.Arrange(new Rect(0, 0, w, h));
                card.UpdateLayout();
                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)w, (int)h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(card);
                bmp.Freeze();
                return bmp;
            }
            // ③ 列表行：命中的关键词标绿，没命中就一个绿点都没有
            var listRow = RenderUi(new PreviewText
            {
                Segments = BuildHitSegs("摄影部导片群", "导片"),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#46525F"))
            }, 220, 40);
            // Counts pixels within a summed channel distance of 70 from the hit green in the row
            // whose term is present; at least 30 are required.
            int listHit = Cnt(listRow, hitGreen, 70);
            // The same row is rendered with a term that does not occur, so no segment is a hit and
            // zero near-green pixels are required.
            int listMiss = Cnt(RenderUi(new PreviewText
            {
                Segments = BuildHitSegs("摄影部导片群", "不存在"),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#46525F"))
            }, 220, 40), hitGreen, 70);
            // ④ 正文气泡（对话里）：绿标 + 绿色淡底，只标关键词那一条
            _searchHitTerms = new[] { "宝妈" };
            // These two fields are read while the bubble below is built, and the Id matches that
            // message. They are reset right after rendering, so the second bubble (Id 9202) is
            // built without them.
            _searchHitMsgId = 9201;
            var hitBubble = Bubble(new MessageDto { Id = 9201, ConversationId = 1, SenderName = "小美", Kind = MessageKind.Text, Content = "宝妈今天到店，宝妈要拍外景，宝妈定金已付", CreatedAt = DateTime.Now });
            // Light wash color expected behind a hit message, again chosen per theme.
            var hitWash = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ink ? "#1F4A36" : "#D8F3E3");
            var bubbleHit = RenderUi(hitBubble, 640, 160);
            // Text pixels are matched against a darker green with tolerance 60. The wash is
            // matched with the tight tolerance 12, so only pixels very close to the wash color
            // count.
            int textHit = Cnt(bubbleHit, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ink ? "#8FE8B4" : "#0B7A45"), 60);
            int washHit = Cnt(bubbleHit, hitWash, 12);
            _searchHitMsgId = 0;
            _searchHitTerms = Array.Empty<string>();
            // The same content without the hit fields is the baseline: its wash-colored pixel
            // count must stay at 10 or below.
            var plain = RenderUi(Bubble(new MessageDto { Id = 9202, ConversationId = 1, SenderName = "小美", Kind = MessageKind.Text, Content = "宝妈今天到店，宝妈要拍外景，宝妈定金已付", CreatedAt = DateTime.Now }), 640, 160);
            int washPlain = Cnt(plain, hitWash, 12);
            // 落地的样张
            string shotDir;
            // Saving the samples is best effort. On failure shotDir becomes a note instead of a
            // path, and pass is not affected.
            try
            {
                // Samples go into a TelveVo subfolder of the user temp path, and CreateDirectory
                // does nothing if the folder already exists.
                shotDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelveVo", "searchhl-0.1.84");
                System.IO.Directory.CreateDirectory(shotDir);
                SavePng(listRow, System.IO.Path.Combine(shotDir, "1-列表行-关键词标绿.png"));
                SavePng(bubbleHit, System.IO.Path.Combine(shotDir, "2-消息正文-关键词标绿.png"));
            }
            catch { shotDir = "(样张没存成)"; }
            // The list row passes with at least 30 hit-green pixels when the term is found and
            // none when it is not. The bubble passes with at least 60 text pixels, at least 200
            // wash pixels, and at most 10 wash pixels on the unmarked baseline.
            bool listOk = listHit >= 30 && listMiss == 0;
            bool bubbleOk = textHit >= 60 && washHit >= 200 && washPlain <= 10;
            bool pass = splitOk && segOk && listOk && bubbleOk;
            return $"SEARCH-HIGHLIGHT-TEST  分词={splitOk} 分段={segOk} 明细[{Txt(a)} / 多词命中段={System.Linq.Enumerable.Count(b, x => x.IsHit)} / 大小写={System.Linq.Enumerable.Count(c, x => x.IsHit)} / 相邻合并={Txt(d)} / 无命中={System.Linq.Enumerable.Count(e, x => x.IsHit) == 0}] " +
                   $"列表行绿字像素={listHit}(没命中时={listMiss})={listOk} 正文绿字像素={textHit} 绿底像素={washHit}(不标时={washPlain})={bubbleOk} " +
                   $"样张={shotDir}" + (pass ? " => PASS" : " => FAIL");

            // Local function, callable above its declaration. Pbgra32 stores bytes as B, G, R, A,
            // so index i+2 is red and i is blue, and alpha is ignored. The distance is the sum of
            // the three absolute channel differences. For example, a pixel off by 20 in every
            // channel scores 60, which passes at tolerance 60 or 70 but not at 12.
            int Cnt(System.Windows.Media.Imaging.BitmapSource bmp, System.Windows.Media.Color c, int diff)
            {
                int w = bmp.PixelWidth, hh = bmp.PixelHeight, cnt = 0;
                var px = new byte[w * hh * 4];
                bmp.CopyPixels(px, w * 4, 0);
                // The bound i + 3 < px.Length keeps every 4-byte read inside the buffer.
                for (int i = 0; i + 3 < px.Length; i += 4)
                    if (Math.Abs(px[i + 2] - c.R) + Math.Abs(px[i + 1] - c.G) + Math.Abs(px[i] - c.B) <= diff) cnt++;
                return cnt;
            }
        }
        catch (Exception ex) { return $"SEARCH-HIGHLIGHT-TEST => FAIL ({ex.GetType().Name}: {ex.Message})"; }
    }

    /// <summary>
    /// Checks the search and contact helpers without rendering: hit grouping and its caps, the
    /// default collapsed-group setting, summary rows with title fallback, and tab defaults and
    /// empty-state text.
    /// </summary>
    internal string ProbeGlobalSearchAndContacts()
    {
        try
        {
            var now = DateTime.Now;
            // CreatedAt is now minus id minutes, so a larger id gets an earlier time; for example,
            // id 4 is four minutes back and id 1 is one minute back.
            MessageDto M(long cid, long id, string text) => new() { Id = id, ConversationId = cid, SenderName = "张三", Kind = MessageKind.Text, Content = text, CreatedAt = now.AddMinutes(-id) };
            // ① 7 条命中落在 3 个会话：会话1 四条、会话2 两条、会话3 一条
            var hits = new List<MessageDto>
            {
                M(1, 1, "宝妈 一"), M(1, 2, "宝妈 二"), M(1, 3, "宝妈 三"), M(1, 4, "宝妈 四"),
                M(2, 5, "宝妈 五"), M(2, 6, "宝妈 六"),
                M(3, 7, "宝妈 七"),
            };
            // Conversations come out in the order 1, 2, 3. Total counts every hit in a group while
            // Hits holds at most the second argument's number, so conversation 1 has Total 4 but
            // only 3 Hits.
            var grouped = GroupSearchHits(hits, 6, 3);
            bool groupOk = grouped.Count == 3 && grouped[0].ConversationId == 1 && grouped[0].Total == 4
                           && grouped[0].Hits.Count == 3 && grouped[0].Hits[0].Id == 4   // 新在前、每组封顶 3 条
                           && grouped[1].ConversationId == 2 && grouped[1].Total == 2
                           && grouped[2].ConversationId == 3 && grouped[2].Total == 1;
            // 上限：只取前 2 组、每组 1 条，总数照旧
            var capped = GroupSearchHits(hits, 2, 1);
            // With caps 2 and 1, only two groups remain and each keeps one hit, yet conversation 1
            // still reports Total 4.
            bool capOk = capped.Count == 2 && capped[0].Hits.Count == 1 && capped[0].Total == 4;
            // 空输入：不出组
            var emptyGrouped = GroupSearchHits(Array.Empty<MessageDto>(), 6, 3);
            // An empty input must produce no groups at all, not an empty group.
            bool emptyOk = emptyGrouped.Count == 0;
            // ② 通讯录折叠组：设置里的字段默认是空表
            var ui = new UiSettings();
            // LoadContactsAsync still falls back to an empty list with ?? if this setting is null.
            bool collapseOk = ui.CollapsedContactGroups != null && ui.CollapsedContactGroups.Count == 0;
            // ③ 汇总行：表头是总数，每组写条数，标题缺了用会话里的群名
            var summaryRows = BuildSummaryRows(new List<SearchGroupDto>
            {
                new SearchGroupDto { ConversationId = 11, Title = "群A", Count = 7, Items = new List<MessageDto> { M(11, 101, "宝妈1") } },
                new SearchGroupDto { ConversationId = 12, Title = "", Count = 2, Items = new List<MessageDto> { M(12, 201, "宝妈2") } },  // 标题空，用会话里的群名
            }, id => id == 12 ? new ConversationDto { Id = 12, Title = "群B" } : null, null);
            // The header total is the sum of the Count values (7 + 2 = 9), not the number of
            // items, since each group carries one item. Group 12 has an empty Title, so the
            // resolver's conversation title is expected instead.
            bool summaryOk = summaryRows.Count == 3 && summaryRows[0].IsHeader && summaryRows[0].HeaderText == "聊天记录（9）"
                             && summaryRows[1].IsSearchHit && summaryRows[1].SearchCountText == "共 7 条" && summaryRows[1].SearchTitle == "群A"
                             && summaryRows[2].SearchCountText == "共 2 条" && summaryRows[2].SearchTitle == "群B";   // 归属名被用
            // ④ 页签默认范围 + 空态文案
            bool tabOk = TabNeedsDefaultRange("file") && TabNeedsDefaultRange("image") && TabNeedsDefaultRange("link")
                         && !TabNeedsDefaultRange("msg")
                         && ChatSearchEmptyText("file").Contains("还没有文件")
                         && ChatSearchEmptyText("image").Contains("图片") && ChatSearchEmptyText("link").Contains("链接")
                         && ChatSearchEmptyText("msg").Length > 0;
            // The probe passes only when all six checks hold; the detail part of the line lists
            // each group's total and kept hit count.
            bool pass = groupOk && capOk && emptyOk && collapseOk && summaryOk && tabOk;
            return $"SEARCH-CONTACTS-TEST  按会话分组={groupOk} 上限生效={capOk} 空结果不出组={emptyOk} 通讯录折叠字段可用={collapseOk} 汇总真数={summaryOk} 页签默认范围+空态文案={tabOk} " +
                   $"明细[{string.Join(" ", System.Linq.Enumerable.Select(grouped, x => $"会话{x.ConversationId}:{x.Total}条/{x.Hits.Count}段"))}]" + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return $"SEARCH-CONTACTS-TEST => FAIL ({ex.GetType().Name}: {ex.Message})"; }
    }

    /// <summary>
    /// 群聊头像自检：emoji 头像不当图片地址，列表行画成纯色底 + 首字，不出图片。
    /// </summary>
    internal string ProbeSimpleGroupAvatar()
    {
        // Any exception from the checks becomes a FAIL line instead of escaping the probe.
        try
        {
            // ① emoji 判定：图片地址和普通文字都不算
            bool emojiOk = IsEmojiAvatar("🎨") && IsEmojiAvatar("💬") && IsEmojiAvatar("📊");
            // Path-like and URL avatars must not count as emoji, nor must plain CJK text.
            bool notEmoji = !IsEmojiAvatar("/api/files/12") && !IsEmojiAvatar("http://x/y.png");
            bool notEmoji2 = !IsEmojiAvatar("永") && !IsEmojiAvatar("张三");
            // ② 群聊行：emoji 头像的群画首字、底色是纯色、没有 AvatarSource
            var now = DateTime.Now;
            // The expected initial "客" is the first character after the last '-' in the title,
            // matching the rule in AvatarInitialOf.
            var grp = new ConversationDto { Id = 9950, Title = "永州-客情接龙群", Kind = ConversationKind.Group, Avatar = "🎨", LastMessageAt = now, LastMessage = new MessageDto { Id = 1, ConversationId = 9950, SenderName = "测试", Kind = MessageKind.Text, Content = "测试", CreatedAt = now } };
            RenderConvRows(new List<ConversationDto> { grp });
            // If no row with Id 9950 is found, row is null and ch becomes an empty string, so
            // rowOk fails even though noImg would read true.
            var row = System.Linq.Enumerable.FirstOrDefault(_rows, r => r.Conv?.Id == 9950)?.Conv;
            string ch = row?.AvatarText ?? "";
            // `is` is false on null, so a missing row or a non-solid brush both fail this check.
            bool solidOk = row?.AvatarBg is System.Windows.Media.SolidColorBrush;
            bool noImg = row?.AvatarSource == null;
            bool rowOk = ch == "客" && solidOk && noImg;
            // 落地样张：会话列表头像区
            string shot = "";
            try
            {
                // 6 个不同样式的群，看清每个首字怎么取（标点之后取）
                var samples = new List<ConversationDto>();
                // Six emoji avatars paired by index with six titles, each dated one minute apart
                // so their order is fixed.
                string[] styles = { "🎨", "📊", "🔥", "⭐", "🏠", "🎬" };
                for (int i = 0; i < 6; i++)
                    samples.Add(new ConversationDto { Id = 9960 + i, Title = new[] { "永州-客情接龙群", "永州-业绩报彩群", "永州-上门搞钱群", "永州-私域数据群", "永州-设计后期群", "永州-客服回访群" }[i], Kind = ConversationKind.Group, Avatar = styles[i], LastMessageAt = now.AddMinutes(-i), LastMessage = new MessageDto { Id = i + 1, ConversationId = 9960 + i, SenderName = "测试", Kind = MessageKind.Text, Content = "头像应该是纯色+首字", CreatedAt = now.AddMinutes(-i) } });
                RenderConvRows(samples);
                // Binds the list to the freshly built sample rows so they appear in the captured
                // window; the probe leaves them bound afterwards.
                LstConv.ItemsSource = _rows;
                if (Content is FrameworkElement root)
                {
                    // Lays out the whole window content at 1200×760 and crops a 270×640 region
                    // starting at x 66, y 60. Errors here are swallowed and do not affect pass.
                    root.Measure(new System.Windows.Size(1200, 760));
                    root.Arrange(new Rect(0, 0, 1200, 760));
                    root.UpdateLayout();
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(1200, 760, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(root);
                    var crop = new System.Windows.Media.Imaging.CroppedBitmap(rtb, new System.Windows.Int32Rect(66, 60, 270, 640));
                    shot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelveVo", "avatar-simple-0.1.78.png");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(shot)!);
                    SavePng(crop, shot);
                }
            }
            catch { }
            bool pass = emojiOk && notEmoji && notEmoji2 && rowOk;
            return $"GROUP-AVATAR-SIMPLE-TEST  emoji判定={emojiOk} 图片地址不算emoji={notEmoji} 文字不算emoji={notEmoji2} 列表行首字=\"{ch}\" 纯色底={solidOk} 没有emoji图={noImg} 样张={shot}" + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return $"GROUP-AVATAR-SIMPLE-TEST => FAIL ({ex.GetType().Name}: {ex.Message})"; }
    }

    /// <summary>导航图标配色自检：选中用饱满色、其他用柔和色，深色主题换一套</summary>
    internal string ProbeNavIconColors()
    {
        try
        {
            // Saved so the theme can be restored after the dark palette check switches to "ink".
            string before = App.Ui.Theme;
            // ① 选中=饱满那个、其他=柔和那个
            ApplyNavSelection("msg");
            // Colors are compared as Color.ToString() strings. A non-solid foreground gives "" and
            // a missing resource key gives Transparent, so neither can match.
            bool colMsg = IconColor(NavMsg) == KeyColor("NavMsgStrong") && IconColor(NavContact) == KeyColor("NavContactSoft");
            bool favOk = IconColor(NavFav) == KeyColor("NavFavSoft");
            bool setOk = IconColor(BtnSettings) == KeyColor("NavSetSoft");
            ApplyNavSelection("contact");
            bool colContact = IconColor(NavContact) == KeyColor("NavContactStrong") && IconColor(NavMsg) == KeyColor("NavMsgSoft")
                              && IconColor(NavGroup) == KeyColor("NavGroupSoft");
            // ② 五色在浅色下互不相同
            string[] light = { KeyColor("NavMsgStrong"), KeyColor("NavContactStrong"), KeyColor("NavGroupStrong"), KeyColor("NavFavSoft"), KeyColor("NavSetSoft") };
            // All five keys must give distinct strings; if two keys were missing, both would read
            // Transparent and this check would fail.
            bool distinct = System.Linq.Enumerable.Distinct(light).Count() == 5;
            // ③ 换到深色：至少有一色跟浅色不同
            var lightSet = System.Linq.Enumerable.ToList(light);
            // After switching to ink, the selection is re-applied so the nav buttons pick up the
            // new brushes. Theme and selection are restored right after.
            Theme.Apply("ink");
            ApplyNavSelection("msg");
            var dark = new[] { KeyColor("NavMsgStrong"), KeyColor("NavContactStrong"), KeyColor("NavGroupStrong"), KeyColor("NavFavSoft"), KeyColor("NavSetSoft") };
            // Passes if at least one of the five colors differs between the light and dark themes.
            bool inkChanged = System.Linq.Enumerable.Range(0, 5).Any(i => dark[i] != lightSet[i]);
            Theme.Apply(before);
            ApplyNavSelection("msg");
            // ④ 截当前主界面，数各图标颜色的像素
            string pix = "n/a";
            string shotPath = "";
            try
            {
                ApplyNavSelection("msg");
                if (Content is FrameworkElement root)
                {
                    root.Measure(new System.Windows.Size(1200, 760));
                    root.Arrange(new Rect(0, 0, 1200, 760));
                    root.UpdateLayout();
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(1200, 760, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(root);
                    // The buffer size matches the stride of 1200 × 4 bytes per row for the full
                    // 760 rows.
                    var buf = new byte[1200 * 760 * 4];
                    rtb.CopyPixels(buf, 1200 * 4, 0);
                    // Counts run over the whole window with tolerance 30, so any element painted
                    // in a similar color adds to a count. The counts are only reported; no
                    // threshold is applied to them.
                    int hMsg = CountColor(Col("NavMsgStrong"));
                    int hCon = CountColor(Col("NavContactSoft"));
                    int hGrp = CountColor(Col("NavGroupSoft"));
                    int hFav = CountColor(Col("NavFavSoft"));
                    int hSet = CountColor(Col("NavSetSoft"));
                    pix = $"绿{hMsg} 蓝{hCon} 橙{hGrp} 金{hFav} 灰{hSet}";
                    // 落一份 PNG
                    shotPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelveVo", "navicons-0.1.77.png");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(shotPath)!);
                    SavePng(rtb, shotPath);
                    // 再落一张左侧条的裁切图
                    var crop = new System.Windows.Media.Imaging.CroppedBitmap(rtb, new System.Windows.Int32Rect(0, 100, 120, 340));
                    SavePng(crop, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(shotPath)!, "navicons-crop-0.1.77.png"));

                    // Local function that captures buf; it is declared after its calls, which C#
                    // allows.
                    int CountColor(System.Windows.Media.Color c)
                    {
                        int cnt = 0;
                        for (int i = 0; i + 3 < buf.Length; i += 4)
                            if (Math.Abs(buf[i + 2] - c.R) + Math.Abs(buf[i + 1] - c.G) + Math.Abs(buf[i] - c.B) <= 30) cnt++;
                        return cnt;
                    }
                }
            }
            catch { }
            bool pass = colMsg && colContact && favOk && setOk && distinct && inkChanged && pix != "n/a";
            return $"NAV-ICON-COLOR-TEST  选中消息=饱满/其他柔和={colMsg} 选中通讯录={colContact} 收藏柔和={favOk} 设置灰={setOk} 五色互不相同={distinct} 深色另有一套={inkChanged} " +
                   $"像素[{pix}] 明细[消息{lightSet[0]} 通讯录{lightSet[1]} 群分组{lightSet[2]} 收藏{lightSet[3]} 设置{lightSet[4]} / 深色{string.Join(" ", dark)}]" + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return $"NAV-ICON-COLOR-TEST => FAIL ({ex.GetType().Name}: {ex.Message})"; }
        // Local helpers of the method, declared after the try/catch but usable inside it. A
        // missing or non-solid resource reads as Transparent.
        System.Windows.Media.Color Col(string key) => (Application.Current.Resources[key] as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Transparent;
        string KeyColor(string key) => Col(key).ToString();
        string IconColor(Button b) => (b.Foreground as System.Windows.Media.SolidColorBrush)?.Color.ToString() ?? "";
    }

    /// <summary>染色抽样（0.1.76）：把窗口按给定尺寸布到离屏画布上渲染，量左侧条上几个关键点的颜色</summary>
    internal string ProbeNavColors(int width, int height)
    {
        // The explicit Width and Height set here stay on the root after the probe returns.
        if (Content is not FrameworkElement root) return "PROBE-FAIL no-root";
        root.Width = width; root.Height = height;
        root.Measure(new System.Windows.Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        // Waiting on an empty action at Render priority lets queued dispatcher work of that
        // priority or higher run before the bitmap is taken.
        root.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        // Samples a single pixel at (44, 23) in the button's own coordinates, translated to root
        // coordinates. It is only called in the return line, after rtb.Render has run.
        string At(Button b)
        {
            try
            {
                // 按钮里有边框+内边距，取几何中心（顶部 y=12 会落在上边框上，背景混进边框色）
                var p = b.TranslatePoint(new Point(44, 23), root);
                int x = (int)Math.Round(p.X), yy = (int)Math.Round(p.Y);
                // Points outside the bitmap are reported instead of passed to CopyPixels, which
                // would reject a rectangle outside the image.
                if (x < 0 || yy < 0 || x >= width || yy >= height) return "out-of-range";
                var px = new byte[4];
                rtb.CopyPixels(new System.Windows.Int32Rect(x, yy, 1, 1), px, 4, 0);
                return $"#{px[2]:X2}{px[1]:X2}{px[0]:X2}";   // BGRA -> #RRGGBB
            }
            catch (Exception ex) { return "err:" + ex.Message; }
        }
        rtb.Render(root);
        return $"NAV-COLORS 消息={At(NavMsg)} 通讯录={At(NavContact)} 群分组={At(NavGroup)}";
    }

    /// <summary>
    /// Pages are identified by the button's string Tag. "fav" opens a dialog and "tables" has its
    /// own switch, and both leave _navPage unchanged. Any other tag sets _navPage, hides the tables
    /// pane and shows the list and detail panes matching msg, contact or group. An unknown tag
    /// hides all six panes.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string page }) return;
        if (page == "fav") { OpenFavoritesDialog(); return; }   // 收藏打开弹窗，不切页
        // 表格页单独切换
        if (page == "tables") { ShowTablesPage(); return; }
        _navPage = page;
        PaneTables.Visibility = System.Windows.Visibility.Collapsed;
        PaneMsg.Visibility = page == "msg" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PaneContact.Visibility = page == "contact" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PaneGroup.Visibility = page == "group" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PaneChat.Visibility = page == "msg" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PaneContactDetail.Visibility = page == "contact" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PaneGroupDetail.Visibility = page == "group" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ApplyNavSelection(page);
        // Loading is started without awaiting, so the click handler returns at once and any error
        // in those tasks is not observed here.
        if (page == "contact") _ = LoadContactsAsync();
        if (page == "group") _ = LoadGroupsPageAsync();
    }

    /// <summary>通讯录：一次拿全名单，同事一组、机器人一组；折叠的组只画组头</summary>
    private async Task LoadContactsAsync()
    {
        // Set before the await, so the new-account button's visibility is right even when the
        // roster turns out empty.
        BtnNewAccount.Visibility = App.Api.Me?.IsStoreAdmin == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var users = await EnsureRosterAsync(true);
        // On an empty roster the method returns after clearing, without rebinding LstContacts.
        _contacts.Clear();
        if (users.Count == 0) return;
        var me = App.Api.Me;
        string storeName = ViewStoreName();
        // 折叠状态从设置里拿
        var collapsed = new HashSet<string>(App.Ui.CollapsedContactGroups ?? new List<string>(), StringComparer.Ordinal);
        var avatarLoads = new List<Task>();
        // 同事在前，机器人单开一组放后面
        var bots = users.Where(u => u.IsBot).ToList();
        var people = users.Where(u => !u.IsBot).ToList();
        // A header is added only for a group with members, and a collapsed group gets the header
        // alone. For example, with 5 people and "people" collapsed, the list holds one header row
        // and no person rows.
        if (people.Count > 0)
        {
            StartGroup("people", $"本店同事（{people.Count}）　·　只看得到本店的人");
            if (!IsCollapsed("people"))
                foreach (var u in people) AddContactRow(u);
        }
        if (bots.Count > 0)
        {
            StartGroup("bots", $"本店机器人（{bots.Count}）　·　{storeName}");
            if (!IsCollapsed("bots"))
                foreach (var u in bots) AddContactRow(u);
        }
        // 等头像都加载完再把列表挂上
        if (avatarLoads.Count > 0) { try { await Task.WhenAll(avatarLoads); } catch { } }
        // Clearing ItemsSource first makes the list re-read _contacts, which is the same
        // collection instance on every load.
        LstContacts.ItemsSource = null;
        LstContacts.ItemsSource = _contacts;

        bool IsCollapsed(string key) => collapsed.Contains(key);
        void StartGroup(string key, string title)
        {
            _contacts.Add(new ContactRow { IsGroupHeader = true, GroupKey = key, GroupTitle = title, GroupArrow = collapsed.Contains(key) ? "▸" : "▾" });
        }
        void AddContactRow(UserDto u)
        {
            _contacts.Add(new ContactRow
            {
                User = u,
                DisplayName = u.DisplayName,
                ContactInitial = AvatarInitialOf(u.DisplayName),
                PinyinIndex = PinyinIndexOf(u.DisplayName),   // 搜索要按拼音匹配
                JobNo = "工号 " + u.Id.ToString("D8"),
                PillText = u.Online ? "● 在线" : "● 离线",
                PillColorKey = u.Online ? "PillOnlineTextBrush" : "MutedTextBrush",
                IsGroupHeader = false,
                GroupKey = u.IsBot ? "bots" : "people",
            });
            // Skips the signed-in user and blank avatars. The loader gets the row just appended,
            // the last item, plus a signature built from the id and avatar.
            if (u.Id != me?.Id && !string.IsNullOrWhiteSpace(u.Avatar))
                avatarLoads.Add(LoadContactRowAvatarAsync(_contacts[_contacts.Count - 1], u.Avatar, AvatarSignature(u.Id, u.Avatar)));
        }
    }

    /// <summary>
    /// Returns "?" for null or blank input, otherwise the first character of the trimmed string.
    /// </summary>
    private static string FirstChar(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "?";
        return s.Trim().Substring(0, 1);
    }

    /// <summary>头像首字：名字里有分隔符（如"永州-张三"）就取最后一个分隔符之后的首字</summary>
    private static string AvatarInitialOf(string displayName)
    {
        string name = (displayName ?? "").Trim();
        if (name.Length == 0) return "?";
        // Only the text after the last separator is used, and only if something follows it. For
        // example, "永州-客情接龙群" gives "客", while "abc-" keeps the whole name and gives "a".
        int cut = name.LastIndexOfAny(new[] { '-', '·', '－', '—', '/' });
        if (cut >= 0 && cut < name.Length - 1) name = name[(cut + 1)..];
        return FirstChar(name);
    }

    /// <summary>发送人头像：先按用户 Id 查名单，再看是不是自己，最后按显示名找</summary>
    private string PersonAvatarOf(MessageDto m)
    {
        // Lookup order is roster by id, then the signed-in user, then a linear scan by exact
        // display name. With duplicate names, the first match in dictionary enumeration wins, and
        // null means no avatar was found.
        if (_rosterById.TryGetValue(m.SenderUserId, out var user)) return user.Avatar;
        if (m.SenderUserId == App.Api.Me?.Id) return App.Api.Me?.Avatar;
        foreach (var kv in _rosterById)
        {
            if (string.Equals(kv.Value.DisplayName, m.SenderName, StringComparison.Ordinal))
                return kv.Value.Avatar;
        }
        return null;
    }

    private UIElement MessageAvatar(MessageDto m, bool isMine)
    {
        // Square slot sized by MsgAvatarCol. The automation id includes the sender id so the slot
        // can be found through UI automation.
        var slot = new UiaBorder
        {
            Width = MsgAvatarCol,
            Height = MsgAvatarCol,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetAutomationId(slot, $"msgavatar.{m.SenderUserId}");
        // The visual is applied without awaiting, so the slot is returned before its content may
        // be filled in.
        ApplyMessageAvatarVisualAsync(slot, PersonAvatarOf(m), m.SenderIsBot, isMine, m.SenderUserId, m.SenderName);
        return slot;
    }
}
