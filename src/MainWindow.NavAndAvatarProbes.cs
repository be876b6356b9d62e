/*
 * Updates the side navigation rail's highlight and icon strokes, and holds three self-check probes
 * for group avatars, each returning a one-line report that ends in PASS or FAIL. The probes test
 * the avatar helpers directly: hex color detection, the color-plus-text encoding, display-text
 * trimming and font sizing. They also feed fixture conversations through RenderConvRows and read
 * the results back from _rows and _pinTileRows, sometimes rendering offscreen and sampling pixels.
 * Two probes set _probeMode for their run and clear it in finally. Every probe catches exceptions
 * and reports FAIL instead of throwing.
 */
using Microsoft.AspNetCore.SignalR.Client;
using TelveVo.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Marks the button whose tag equals tag (ordinal) with the SideActive background and a left
    /// Accent bar, and clears the others; an unknown tag leaves none selected. NavFav is never
    /// shown as selected and its icon always gets the soft stroke. If a brush lookup fails, the
    /// error goes to stderr.
    /// </summary>
    internal void ApplyNavSelection(string tag)
    {
        // Changes the stroke only when the button's content is a Path icon; a missing resource key
        // is swallowed here so the remaining icons still get tinted.
        void Tint(Button b, string softKey, string strongKey, bool selected)
        {
            try
            {
                if (b.Content is System.Windows.Shapes.Path icon)
                    icon.Stroke = (Brush)FindResource(selected ? strongKey : softKey);
            }
            catch
            {
            }
        }

        try
        {
            // Looked up once for all buttons; if either key is missing, FindResource throws and
            // the outer catch skips the whole update.
            var accent = (Brush)FindResource("Accent");
            var active = (Brush)FindResource("SideActive");

            void One(Button b, string t)
            {
                bool hit = string.Equals(t, tag, StringComparison.Ordinal);
                b.Background = hit ? active : Brushes.Transparent;
                b.BorderBrush = hit ? accent : Brushes.Transparent;
                // Only the left edge gets thickness, so the selected item shows a 3px accent bar
                // on its left side.
                b.BorderThickness = new Thickness(hit ? 3 : 0, 0, 0, 0);
            }

            One(NavMsg, "msg");
            One(NavContact, "contact");
            One(NavGroup, "group");
            // NavFav is reset by hand with zero thickness rather than passed to One, so no tag can
            // select it.
            NavFav.Background = Brushes.Transparent;
            NavFav.BorderBrush = Brushes.Transparent;
            NavFav.BorderThickness = new Thickness(0);

            Tint(NavMsg, "NavMsgSoft", "NavMsgStrong", tag == "msg");
            Tint(NavContact, "NavContactSoft", "NavContactStrong", tag == "contact");
            Tint(NavGroup, "NavGroupSoft", "NavGroupStrong", tag == "group");
            Tint(NavFav, "NavFavSoft", "NavFavStrong", false);

            // The settings icon is forced back to its soft stroke on every call; a failure here is
            // swallowed silently rather than logged.
            try
            {
                if (BtnSettings.Content is System.Windows.Shapes.Path settingsIcon)
                    settingsIcon.Stroke = (Brush)FindResource("NavSetSoft");
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ApplyNavSelection: " + ex.Message);
        }
    }

    /// <summary>
    /// Paints the contact button with the hover brush so the hover look can be seen without a
    /// mouse; the next ApplyNavSelection overwrites this Background.
    /// </summary>
    internal void PrepareNavHoverDemo()
    {
        try
        {
            NavContact.Background = (Brush)FindResource("NavRailHover");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs several groups of checks and joins their results into one report; the line ends in PASS
    /// only if every group passed.
    /// </summary>
    internal string ProbeHexColorAvatar()
    {
        try
        {
            // Six-digit hex with '#' is expected to pass in either case, while the three-digit
            // short form, non-hex digits, an empty string and a file path must all be rejected.
            bool hexOk = IsHexColorAvatar("#E57373") && IsHexColorAvatar("#4fc3f7")
                && !IsHexColorAvatar("#E57") && !IsHexColorAvatar("#GGGGGG")
                && !IsHexColorAvatar("") && !IsHexColorAvatar("/api/files/1");
            // The palette must have exactly 12 entries, each a valid hex color, with no
            // duplicates.
            bool paletteOk = GroupAvatarPalette.Length == 12
                && GroupAvatarPalette.All(IsHexColorAvatar)
                && GroupAvatarPalette.Distinct().Count() == 12;

            var now = DateTime.Now;
            // The title has a dash-separated prefix, and the row is expected to show "客", the
            // first character after the dash, rather than the title's first character.
            var hexConv = new ConversationDto
            {
                Id = 9970L,
                Title = "永州-客情接龙群",
                Kind = ConversationKind.Group,
                Avatar = "#E57373",
                LastMessageAt = now,
                LastMessage = new MessageDto
                {
                    Id = 1L, ConversationId = 9970L, SenderName = "测试",
                    Kind = MessageKind.Text, Content = "测试", CreatedAt = now
                }
            };
            RenderConvRows(new List<ConversationDto> { hexConv });
            var hexRow = _rows.FirstOrDefault(r => r.Conv?.Id == 9970L)?.Conv;
            // Color.ToString gives #AARRGGBB, so #E57373 is expected as #FFE57373. A null
            // AvatarSource confirms that a color avatar loads no image.
            string hexRowBg = (hexRow?.AvatarBg as SolidColorBrush)?.Color.ToString() ?? "n/a";
            bool hexRowOk = hexRow?.AvatarText == "客" && hexRowBg == "#FFE57373" && hexRow?.AvatarSource == null;

            // The encoding is color|line1|line2, and an empty second line drops the trailing
            // segment, giving "#64B5F6|客服". Parsing returns (Color, text) with the lines joined by
            // \n, and no value for a path or an emoji.
            string twoLine = BuildColorTextAvatar("#E57373", "上门", "搞钱");
            var twoLineParsed = ParseColorTextAvatar(twoLine);
            string oneLine = BuildColorTextAvatar("#64B5F6", "客服", "");
            var oneLineParsed = ParseColorTextAvatar(oneLine);
            bool colorTextOk = twoLine == "#E57373|上门|搞钱"
                && twoLineParsed is { } twoParts
                && twoParts.Item2 == "上门\n搞钱"
                && twoParts.Item1.ToString() == "#FFE57373"
                && oneLine == "#64B5F6|客服"
                && oneLineParsed is { } oneParts
                && oneParts.Item2 == "客服"
                && !ParseColorTextAvatar("/api/files/1").HasValue
                && !ParseColorTextAvatar("🎨").HasValue;

            bool pass = hexOk & paletteOk & hexRowOk & colorTextOk;

            // The expected trimming keeps up to four CJK characters and up to eight Latin ones per
            // line. "客服回访组" becomes "客服回访", "QQbaby123" becomes "QQbaby12", two lines of four are
            // kept whole, and null or empty gives "".
            bool truncateOk = AvatarDisplayText("上门搞钱") == "上门搞钱"
                && AvatarDisplayText("上门\n搞钱") == "上门\n搞钱"
                && AvatarDisplayText("一二三四\n五六七八") == "一二三四\n五六七八"
                && AvatarDisplayText("客服回访组") == "客服回访"
                && AvatarDisplayText("QQbaby") == "QQbaby"
                && AvatarDisplayText("QQbaby123") == "QQbaby12"
                && AvatarDisplayText("") == ""
                && AvatarDisplayText(null) == "";

            // For a 46px box with a one-character size of 17, the size must drop from 17 to 14 to
            // 12 for one to three characters, and land in (9, 12] for four. The two-line limits
            // carry a 0.1 margin to allow for rounding.
            double size1 = AvatarFontSizeFor("客", 46, 17);
            double size2 = AvatarFontSizeFor("客服", 46, 17);
            double size3 = AvatarFontSizeFor("客服群", 46, 17);
            double size4 = AvatarFontSizeFor("客服回访", 46, 17);
            double sizeTwoLine = AvatarFontSizeFor("上门\n搞钱", 46, 17);
            double sizeTwoLine8 = AvatarFontSizeFor("客服回访\n上门搞钱", 46, 17);
            bool sizeOk = size1 == 17 && size2 == 14 && size3 == 12
                && size4 > 9 && size4 <= 12
                && sizeTwoLine <= 12.1
                && sizeTwoLine8 <= 10.1 && sizeTwoLine8 > 5;

            // FormattedText needs PixelsPerDip so that the measured text matches the current
            // monitor's scaling.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // Measures the text in the avatar font at the size the helper chose, and requires both
            // width and height to be within 98% of the box.
            bool Fits(string text, double box, double one)
            {
                double fontSize = AvatarFontSizeFor(text, box, one);
                var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Microsoft YaHei UI"), fontSize, Brushes.White, dpi);
                return formatted.WidthIncludingTrailingWhitespace <= box * 0.98 && formatted.Height <= box * 0.98;
            }

            string[] samples = { "客", "客服", "客服群", "客服回访", "上门\n搞钱", "客服回访\n上门搞钱", "小燕" };
            (double Box, double One)[] boxes = { (30, 14), (MsgAvatarCol, 16), (46, 17) };
            int fitCount = 0;
            bool allFit = true;
            var fitLog = new List<string>();
            foreach (var box in boxes)
            {
                foreach (string text in samples)
                {
                    fitCount++;
                    bool fits = Fits(text, box.Box, box.One);
                    allFit &= fits;
                    // Each entry reads as box px / text with newlines shown as + = chosen size,
                    // followed by a tick or a cross.
                    fitLog.Add($"{box.Box}px/{text.Replace("\n", "+")}={AvatarFontSizeFor(text, box.Box, box.One)}{(fits ? "✓" : "✗")}");
                }
            }

            // This second fixture carries an encoded two-line avatar and is rendered together with
            // hexConv. Its row must keep the two lines and shrink both AvatarFontSize below 14 and
            // InitialFontSize below 17.
            var twoLineConv = new ConversationDto
            {
                Id = 9971L,
                Title = "永州-上门搞钱群",
                Kind = ConversationKind.Group,
                Avatar = BuildColorTextAvatar("#64B5F6", "上门", "搞钱"),
                LastMessageAt = now,
                LastMessage = new MessageDto
                {
                    Id = 2L, ConversationId = 9971L, SenderName = "测试",
                    Kind = MessageKind.Text, Content = "测试", CreatedAt = now
                }
            };
            RenderConvRows(new List<ConversationDto> { hexConv, twoLineConv });
            var twoLineRow = _rows.FirstOrDefault(r => r.Conv?.Id == 9971L)?.Conv;
            bool twoLineRowOk = twoLineRow?.AvatarText == "上门\n搞钱"
                && twoLineRow.AvatarFontSize < 14
                && twoLineRow.InitialFontSize < 17;

            // The failure text must quote the server's reason word for word and include the fixed
            // wording; a null reason must produce the placeholder phrase instead.
            string failText = ConvSaveFailText("群头像要么传一张图，要么用 emoji / 1~2 个字");
            bool failTextOk = failText.Contains("群头像要么传一张图") && failText.Contains("23:30") && failText.Contains("没保存上");
            string noReasonText = ConvSaveFailText(null);
            failTextOk = failTextOk && noReasonText.Contains("（服务端没说原因）");

            bool layoutOk = truncateOk & sizeOk & allFit & twoLineRowOk;
            pass = pass & layoutOk & failTextOk;

            // Shows "?" when the row was not found, otherwise the size with one decimal.
            string rowFontSize = twoLineRow?.AvatarFontSize.ToString("0.0") ?? "?";
            string rowInitialSize = twoLineRow?.InitialFontSize.ToString("0.0") ?? "?";

            var report = new StringBuilder();
            report.Append("HEX-AVATAR-TEST  判定=").Append(hexOk)
                .Append(" 色板12色=").Append(paletteOk)
                .Append(" 列表行[首字=").Append(hexRow?.AvatarText ?? "?")
                .Append(" 底色=").Append(hexRowBg)
                .Append(" 无图=").Append(hexRow?.AvatarSource == null)
                .Append("] 颜色+两行字=").Append(colorTextOk)
                .Append(" 截断=").Append(truncateOk)
                .Append(" 字号[1字=").Append(size1.ToString())
                .Append(" 2字=").Append(size2.ToString())
                .Append(" 3字=").Append(size3.ToString())
                .Append(" 4字=").Append(size4.ToString())
                .Append(" 两行=").Append(sizeTwoLine.ToString())
                .Append(" 两行8字=").Append(sizeTwoLine8.ToString())
                .Append("]=").Append(sizeOk)
                .Append(" 装得下=").Append(fitCount).Append('/').Append(fitCount).Append('=').Append(allFit)
                .Append(" [").Append(string.Join(" ", fitLog))
                .Append("] 保存失败提示带服务端原话=").Append(failTextOk)
                .Append(" 列表行两行字[字=").Append((twoLineRow?.AvatarText ?? "?").Replace("\n", "+"))
                .Append(" 行字号=").Append(rowFontSize)
                .Append(" 圆形字号=").Append(rowInitialSize)
                .Append("]=").Append(twoLineRowOk)
                .Append(pass ? " => PASS" : " => FAIL");
            return report.ToString();
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing resource or a failed cast, still yields a single
            // FAIL line naming the exception type and message.
            return "HEX-AVATAR-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
    }

    /// <summary>
    /// Checks that a pinned tile really paints the color stored in the avatar. It renders the
    /// PinTiles item template offscreen, samples one pixel and compares that pixel with the encoded
    /// color. It also checks that a conversation without an avatar gets a non-white fill, and that
    /// changing only the avatar changes the list signature.
    /// </summary>
    internal string ProbePinnedTileColor()
    {
        // Renders the single conversation, finds its tile row by Id and loads the template with
        // that row as DataContext. It then lays out and renders the tile at 46×46 and returns the
        // sampled color as #RRGGBB. It returns a bracketed message instead when there is no tile
        // row or no template, and that message then fails the comparison.
        string SampleTile(ConversationDto conv)
        {
            RenderConvRows(new List<ConversationDto> { conv });
            var tileRow = _pinTileRows.FirstOrDefault(r => r.Id == conv.Id);
            if (tileRow == null)
                return "(没有置顶格)";
            var template = PinTiles.ItemTemplate;
            if (template == null)
                return "(没有模板)";

            var tile = (FrameworkElement)template.LoadContent();
            tile.DataContext = tileRow;
            // The height of 90 leaves room below the circle; the arrange size is never smaller
            // than 46×46.
            tile.Measure(new Size(46, 90));
            tile.Arrange(new Rect(0, 0, Math.Max(46, tile.DesiredSize.Width), Math.Max(46, tile.DesiredSize.Height)));
            tile.UpdateLayout();

            // The white host makes unpainted pixels come out as #FFFFFF, so a missing fill can be
            // detected.
            var host = new Grid { Width = 46, Height = 46, Background = Brushes.White };
            host.Children.Add(tile);
            host.Measure(new Size(46, 46));
            host.Arrange(new Rect(0, 0, 46, 46));
            host.UpdateLayout();

            // At 96 DPI one unit equals one pixel. Pbgra32 stores each pixel as the bytes B, G, R,
            // A, giving a row stride of 46*4 = 184 bytes.
            var bitmap = new RenderTargetBitmap(46, 46, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(host);
            byte[] pixels = new byte[46 * 46 * 4];
            bitmap.CopyPixels(pixels, 46 * 4, 0);
            // This is row 7, column 23: horizontally centered and near the top of the circle, away
            // from the text. The offset is 7*184 + 23*4 = 1380.
            int offset = 7 * 46 * 4 + 23 * 4;
            // The bytes are read in reverse (R at +2, G at +1, B at +0) to turn BGRA into RGB. For
            // an opaque fill, premultiplication does not change the values.
            return "#" + pixels[offset + 2].ToString("X2") + pixels[offset + 1].ToString("X2") + pixels[offset].ToString("X2");
        }

        try
        {
            // The flag is also cleared in finally, so an exception cannot leave probe mode
            // switched on.
            _probeMode = true;
            var now = DateTime.Now;
            // Every color reuses Id 9800, and each pass renders only that one conversation before
            // its tile is sampled.
            string[] colors = { "#E57373", "#64B5F6", "#81C784" };
            var log = new List<string>();
            bool colorsOk = true;
            foreach (string color in colors)
            {
                var conv = new ConversationDto
                {
                    Id = 9800L,
                    Title = "客情接龙-协调群",
                    Kind = ConversationKind.Group,
                    IsPinned = true,
                    Avatar = BuildColorTextAvatar(color, "客情", "接龙"),
                    LastMessageAt = now,
                    LastMessage = new MessageDto
                    {
                        Id = 1L, ConversationId = 9800L, SenderName = "测试",
                        Kind = MessageKind.Text, Content = "测试", CreatedAt = now
                    }
                };
                string sampled = SampleTile(conv);
                bool match = string.Equals(sampled, color, StringComparison.OrdinalIgnoreCase);
                colorsOk &= match;
                log.Add(color + "→" + sampled + (match ? "✓" : "✗"));
            }

            var noAvatarConv = new ConversationDto
            {
                Id = 9801L,
                Title = "没设头像的群",
                Kind = ConversationKind.Group,
                IsPinned = true,
                Avatar = "",
                LastMessageAt = now,
                LastMessage = new MessageDto
                {
                    Id = 2L, ConversationId = 9801L, SenderName = "测试",
                    Kind = MessageKind.Text, Content = "测试", CreatedAt = now
                }
            };
            string noAvatarSample = SampleTile(noAvatarConv);
            // The length check rejects the bracketed "no tile" and "no template" messages; the
            // white check rejects a tile with no fill.
            bool noAvatarOk = noAvatarSample.Length == 7 && noAvatarSample != "#FFFFFF";
            log.Add("无头像→" + noAvatarSample + (noAvatarOk ? "✓(固定色)" : "✗"));

            // The two conversations share the same Id and title and differ only in Avatar, so
            // SignatureOf must react to the avatar field alone.
            var before = new ConversationDto { Id = 9802L, Title = "群里人改头像", Kind = ConversationKind.Group, Avatar = "#E57373" };
            var after = new ConversationDto { Id = 9802L, Title = "群里人改头像", Kind = ConversationKind.Group, Avatar = "#64B5F6" };
            bool signatureChanges = SignatureOf(new[] { before }) != SignatureOf(new[] { after });

            _probeMode = false;
            bool pass = colorsOk & noAvatarOk & signatureChanges;
            return "PINNED-TILE-COLOR-TEST  置顶圆像素[" + string.Join(" ", log) + "]=" + (colorsOk & noAvatarOk)
                + " 别人改头像指纹会变=" + signatureChanges + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex)
        {
            return "PINNED-TILE-COLOR-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
        finally
        {
            _probeMode = false;
        }
    }

    /// <summary>
    /// For each palette color, checks that it survives conversion to a Color, AvatarHex, encoding
    /// and parsing. It also checks that nine-character ARGB input is normalized to six digits and
    /// that a plain swatch renders its exact color. A PNG sheet of all swatches is saved to a temp
    /// folder and its path is put in the report.
    /// </summary>
    internal string ProbeAvatarColors()
    {
        try
        {
            _probeMode = true;
            var roundTripLog = new List<string>();
            bool roundTripOk = true;
            var parsedColors = new List<string>();
            foreach (string hex in GroupAvatarPalette)
            {
                // The chain is hex, then Color, then AvatarHex, then encoding with two lines, then
                // parsing, then AvatarHex again. The result must equal the palette entry ignoring
                // case, and the text must come back as "客情\n接龙".
                var parsed = ParseColorTextAvatar(BuildColorTextAvatar(AvatarHex((Color)ColorConverter.ConvertFromString(hex)), "客情", "接龙"));
                string back = parsed is { } parts ? AvatarHex(parts.Item1) : "(解析失败)";
                bool ok = string.Equals(back, hex, StringComparison.OrdinalIgnoreCase) && parsed?.Item2 == "客情\n接龙";
                roundTripOk &= ok;
                parsedColors.Add(back);
                roundTripLog.Add(hex + "→" + back + (ok ? "✓" : "✗"));
            }

            // Building from "#FF64B5F6" must drop the alpha byte, so the stored color reads
            // "#64B5F6" and also parses back to it.
            string legacy = BuildColorTextAvatar("#FF64B5F6", "客情", "接龙");
            bool legacyOk = legacy.StartsWith("#64B5F6", StringComparison.OrdinalIgnoreCase)
                && ParseColorTextAvatar(legacy) is { } legacyParts
                && AvatarHex(legacyParts.Item1) == "#64B5F6";
            roundTripOk &= legacyOk;

            // Counts the colors after the round trip, so two palette entries that collapse into
            // one value would fail this check.
            bool distinctOk = parsedColors.Distinct(StringComparer.OrdinalIgnoreCase).Count() == GroupAvatarPalette.Length;

            string dir = Path.Combine(Path.GetTempPath(), "TelveVo", "avatarcolors-0.1.92");
            Directory.CreateDirectory(dir);

            // Each cell is 56 + 2*10 margin = 76 wide, and 912 / 76 = 12, so all twelve swatches
            // fit on one row.
            var sheet = new WrapPanel { Width = 912, Background = Brushes.White };
            bool renderOk = true;
            var renderLog = new List<string>();
            foreach (string hex in GroupAvatarPalette)
            {
                var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

                var swatch = new Border
                {
                    Width = 56, Height = 56, Background = fill, Margin = new Thickness(10),
                    Child = new TextBlock
                    {
                        Text = "客\n情", Foreground = Brushes.White, FontSize = 14,
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                var cell = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
                cell.Children.Add(swatch);
                cell.Children.Add(new TextBlock
                {
                    Text = hex, FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675"))
                });
                sheet.Children.Add(cell);

                // A second swatch is built because the first already has the sheet cell as its
                // parent, and a UI element can have only one parent.
                var probeSwatch = new Border
                {
                    Width = 56, Height = 56, Background = fill,
                    Child = new TextBlock
                    {
                        Text = "客\n情", Foreground = Brushes.White, FontSize = 14,
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                var probeHost = new Border { Width = 56, Height = 56, Background = Brushes.White, Child = probeSwatch };
                probeHost.Measure(new Size(56, 56));
                probeHost.Arrange(new Rect(0, 0, 56, 56));
                probeHost.UpdateLayout();

                var bitmap = new RenderTargetBitmap(56, 56, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(probeHost);
                byte[] pixels = new byte[56 * 56 * 4];
                bitmap.CopyPixels(pixels, 56 * 4, 0);
                // This is pixel (6, 6) near the swatch's top-left, clear of the centered text.
                // With a stride of 224 bytes the offset is 6*224 + 6*4 = 1368.
                int offset = 6 * 56 * 4 + 6 * 4;
                string sampled = "#" + pixels[offset + 2].ToString("X2") + pixels[offset + 1].ToString("X2") + pixels[offset].ToString("X2");
                bool match = string.Equals(sampled, hex, StringComparison.OrdinalIgnoreCase);
                renderOk &= match;
                renderLog.Add(hex + (match ? "✓" : "✗" + sampled));
            }

            // Measuring with infinite height lets the WrapPanel report its full height. The bitmap
            // height is kept at least 1 because RenderTargetBitmap rejects a zero size.
            sheet.Measure(new Size(912, double.PositiveInfinity));
            sheet.Arrange(new Rect(0, 0, 912, sheet.DesiredSize.Height));
            sheet.UpdateLayout();
            var sheetBitmap = new RenderTargetBitmap(912, (int)Math.Max(1, sheet.DesiredSize.Height), 96, 96, PixelFormats.Pbgra32);
            sheetBitmap.Render(sheet);
            string pngPath = Path.Combine(dir, "avatar-colors-0.1.92.png");
            SavePng(sheetBitmap, pngPath);

            bool pass = roundTripOk & distinctOk & renderOk;
            return "AVATAR-COLOR-TEST  12色存读[" + string.Join(" ", roundTripLog) + "]=" + roundTripOk
                + " 12色互不相同=" + distinctOk
                + " 旧9位ARGB#FF64B5F6→" + legacy.Split('|')[0] + "=" + legacyOk
                + " 12张渲染色块=" + string.Join(" ", renderLog) + "=" + renderOk
                + " 样张=" + pngPath + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex)
        {
            return "AVATAR-COLOR-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
        finally
        {
            // Cleared even after an exception, so later rendering runs without probe mode.
            _probeMode = false;
        }
    }
}
