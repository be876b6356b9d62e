/*
 * Self-test probes for the screenshot overlay, the screenshot editor, the theme menu swatches and
 * the hidden scrollbars. Each probe builds its own input, either offscreen drawings or a forced
 * layout of the live window. It checks the result by reading pixels or properties and returns one
 * report line ending in "=> PASS" or "=> FAIL", with the measured values in between. Any exception
 * is caught and turned into a FAIL line. The editor probe writes sample PNGs to a temp folder
 * through SavePng, and the tree-walking probes rely on the VisualChildCount, VisualChildAt and
 * ParentOf helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using TelveVo.Client.Services;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Size = System.Windows.Size;
using ColorConverter = System.Windows.Media.ColorConverter;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>探针：截屏遮罩自测——整屏截图尺寸要等于虚拟屏；合成测试图的裁剪尺寸与颜色要对；
    /// 越界裁剪要夹到图内；Esc 取消不应产生图。</summary>
    internal string ProbeScreenshotOverlay()
    {
        // Any exception from capture, cropping or building the overlay ends the probe as a FAIL
        // line carrying the exception type and message instead of propagating.
        try
        {
            // The check compares pixels with this rectangle, so a capture that differs from it in
            // either dimension fails the probe.
            var rc = System.Windows.Forms.SystemInformation.VirtualScreen;
            var shot = ScreenshotOverlay.CaptureVirtualScreen();
            bool fullCapture = shot.PixelWidth == rc.Width && shot.PixelHeight == rc.Height;

            // 合成一张带两片颜色的测试图，验证"裁剪=所见即所得"和边界处理
            var synth = ScreenshotOverlay.MakeTestBitmap(
                800, 600, Colors.White, new Int32Rect(100, 100, 200, 150), Colors.Red);
            // The crop rectangle is exactly the red block, so all of the 200×150 result should be
            // red.
            var crop = ScreenshotOverlay.Crop(synth, 100, 100, 200, 150);
            bool cropOk = crop != null && crop.PixelWidth == 200 && crop.PixelHeight == 150;
            bool colorOk = false;
            if (crop != null)
            {
                // Four bytes hold one pixel, and CopyPixels is called with a stride of 4 because
                // only a 1×1 area is copied.
                var px = new byte[4];
                // (200,175) 应当仍是红色（合成图里红块从 (100,100) 起）
                crop.CopyPixels(new Int32Rect(100, 75, 1, 1), px, 4, 0);
                // Bytes come back as blue, green, red, alpha, so px[2] is red. Point (100,75) in
                // the crop is (200,175) in the synthetic image, which lies inside the red block
                // spanning x 100–299 and y 100–249.
                colorOk = px[2] > 200 && px[1] < 60 && px[0] < 60;
            }
            // The request runs past the 800×600 image, so clamping leaves 800−790 = 10 columns and
            // 600−590 = 10 rows.
            var edge = ScreenshotOverlay.Crop(synth, 790, 590, 100, 100); // 右下角越界，应夹到 10×10
            bool edgeOk = edge != null && edge.PixelWidth == 10 && edge.PixelHeight == 10;

            // The overlay is built on the synthetic bitmap rather than a real capture, so the
            // cancel check does not depend on what is on screen.
            var ov = new ScreenshotOverlay(synth);
            ov.CancelForTest();
            bool cancelled = ov.Cancelled && ov.Result == null; // 取消不应产生图
            // Close is wrapped so that a window which was never shown, or is already closed,
            // cannot turn a passing probe into a FAIL.
            try { ov.Close(); } catch { }

            // Every check must hold for PASS. The report still prints each value so a FAIL shows
            // which part broke; the system-tool field at the end is a fixed literal, not a
            // measurement.
            bool pass = fullCapture && cropOk && colorOk && edgeOk && cancelled;
            return "SCREENSHOT-OVERLAY-TEST" +
                   "  全屏=" + shot.PixelWidth + "x" + shot.PixelHeight +
                   "(虚拟屏=" + rc.Width + "x" + rc.Height + ")" +
                   " 裁剪=" + (crop?.PixelWidth ?? 0) + "x" + (crop?.PixelHeight ?? 0) +
                   " 颜色对=" + colorOk + " 越界夹边=" + (edge == null ? "n/a" : edge.PixelWidth + "x" + edge.PixelHeight) +
                   " Esc取消=" + cancelled + " 调系统截图工具=否" +
                   (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "SCREENSHOT-OVERLAY-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }

    /// <summary>探针：截图编辑器自测。纯屏外素材（DrawingVisual → RenderTargetBitmap），逐项读像素验证：
    /// 画笔/箭头/矩形/椭圆落点变红；文字有墨点、可再选中、可拖动、可改字号与文字；
    /// 马赛克把相邻不同色的条纹糊成同色，撤销后恢复；清空；导出按选区裁剪；
    /// 编辑器窗口选区外压暗、工具栏底色、默认字号与两个出口。样张存到临时目录。</summary>
    internal string ProbeScreenshotEditor()
    {
        // Reads one pixel as BGRA bytes and rebuilds a Color from them. A point outside the bitmap
        // makes CopyPixels throw, which ends in the outer catch as FAIL.
        Color PixelAt(BitmapSource src, int x, int y)
        {
            var px = new byte[4];
            src.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
            return Color.FromArgb(px[3], px[2], px[1], px[0]);
        }
        // These loose thresholds tolerate antialiased stroke edges. The red used below,
        // 0xE5/0x3E/0x3E (229, 62, 62), passes them.
        bool IsRed(Color c) => c.R > 180 && c.G < 120 && c.B < 120;
        // Tolerance is under 8 per channel. The stripe colours 0x44 (68) and white (255) differ
        // far more than that, so adjacent stripe columns are never Near.
        bool Near(Color a, Color b)
            => Math.Abs(a.R - b.R) < 8 && Math.Abs(a.G - b.G) < 8 && Math.Abs(a.B - b.B) < 8;
        try
        {
            // 样张落在临时目录，方便人工查看
            string dir = Path.Combine(Path.GetTempPath(), "TelveVo", "editor-samples");
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it.
            Directory.CreateDirectory(dir);
            // W and H size the drawing, the bitmap and the first editor's selection, so all three
            // line up.
            const int W = 480, H = 300;
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, W, H));                       // 白底
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), null,
                    new Rect(20, 40, 300, 40));                                                     // 灰消息带
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)), null,
                    new Rect(60, 100, 340, 36));                                                    // 深一点的灰条
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xE8)), null,
                    new Rect(20, 150, 240, 36));                                                    // 浅绿条
                // 深灰/白相间的竖条纹：相邻两列本来不同色，留给马赛克去糊
                for (int x = 300; x < 400; x += 2) dc.DrawRectangle(
                    new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)), null,
                    new Rect(x, 180, 1, 80));
            }
            // At 96 DPI one drawing unit is one pixel, so the coordinates used in the drawing are
            // the same ones PixelAt reads. Pbgra32 matches the blue-green-red-alpha order PixelAt
            // expects.
            var kit = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            kit.Render(vis);
            // The bitmap is frozen so the same source can go to both editors and the window, and
            // can be read again later as the untouched original in the mosaic comparison.
            kit.Freeze();
            var src = kit;

            var red = Color.FromRgb(0xE5, 0x3E, 0x3E);
            // The selection covers the whole image, so exported pixel coordinates equal source
            // coordinates, which every read below assumes.
            var ed = new ScreenshotEditorCore(src, new Rect(0, 0, W, H));
            // (60,60) is the middle vertex of the 4-wide polyline, so it is covered by both
            // segments.
            ed.AddPen(new[] { new Point(30, 30), new Point(60, 60), new Point(90, 30) }, red, 4);
            // The shaft runs along y = 60 from x 120 to 200, and 160 is its midpoint.
            ed.AddArrow(new Point(120, 60), new Point(200, 60), red, 4);
            // Export renders the base image with every shape added so far, so later exports still
            // contain the pen and the arrow.
            var o1 = ed.Export();
            bool penRed = IsRed(PixelAt(o1, 60, 60));      // 三段折线的正中腰
            bool arrowRed = IsRed(PixelAt(o1, 160, 60));   // 箭头主干上
            SavePng(o1, Path.Combine(dir, "1-画笔+箭头.png"));

            ed.AddRect(new Rect(40, 120, 120, 60), red, 4);
            ed.AddEllipse(new Rect(200, 120, 100, 60), red, 4);
            var o2 = ed.Export();
            // The left edge is at x = 40 and sampled at y = 120 + 60 / 2 = 150. Three neighbouring
            // columns are tried so the 4-wide stroke is found whether it is centred on the edge or
            // drawn inside it.
            bool rectEdge = IsRed(PixelAt(o2, 41, 150)) || IsRed(PixelAt(o2, 42, 150)) || IsRed(PixelAt(o2, 43, 150));
            // Samples the ellipse's leftmost point, x = 200 and y = 120 + 60 / 2 = 150.
            bool ellipseEdge = IsRed(PixelAt(o2, 200, 150)) || IsRed(PixelAt(o2, 201, 150)) || IsRed(PixelAt(o2, 202, 150));
            SavePng(o2, Path.Combine(dir, "2-矩形+椭圆.png"));

            // The returned text object is the handle used below for hit testing, moving, resizing
            // and editing.
            var txt = ed.AddText(new Point(40, 220), "测试：这里要改成下周三", red, 24);
            var o3 = ed.Export();
            // This counts reddish pixels in the box x 40–299 by y 218–251 around the text anchor.
            // The thresholds are looser than IsRed so antialiased glyph edges count; more than 20
            // is needed.
            int ink = 0;
            for (int x = 40; x < 300; x++)
                for (int y = 218; y < 252; y++)
                {
                    var c = PixelAt(o3, x, y);
                    if (c.R > 150 && c.G < 140 && c.B < 140) ink++;
                }
            SavePng(o3, Path.Combine(dir, "3-文字标注.png"));
            // Bounds are taken from the text object itself and do not require an export.
            var txtBox = ScreenshotEditorCore.TextBounds(txt);
            // A hit at the box centre with a tolerance of 6 must return this same text object.
            var hitDefault = ed.HitTestText(new Point(txtBox.X + txtBox.Width / 2, txtBox.Y + txtBox.Height / 2), 6) == txt;
            // The move is 40 right and 12 down. The check compares bound deltas within 2 and then
            // hits the new centre again.
            ed.MoveText(txt, 40, 12);
            var movedBox = ScreenshotEditorCore.TextBounds(txt);
            bool moved = Math.Abs(movedBox.X - txtBox.X - 40) < 2 && Math.Abs(movedBox.Y - txtBox.Y - 12) < 2
                         && ed.HitTestText(new Point(movedBox.X + movedBox.Width / 2, movedBox.Y + movedBox.Height / 2), 6) == txt;
            // Height is recorded at size 24. Raising the size to 40 must grow it by more than 4.
            double oldH = movedBox.Height;
            ScreenshotEditorCore.SetTextSize(txt, 40);
            var bigBox = ScreenshotEditorCore.TextBounds(txt);
            bool resized = bigBox.Height > oldH + 4;
            // The new string is shorter. Measured at size 40, it must still be narrower than the
            // old one at 24 and wider than 10, which rules out an empty box.
            txt.Text = "改过的字";
            var textChanged = ScreenshotEditorCore.TextBounds(txt);
            bool textChangedOk = textChanged.Width > 10 && textChanged.Width < movedBox.Width;

            // The mosaic covers the stripes at x 300–399 and y 180–259 with a cell size of 12.
            // Columns 300 and 301 fall in the same cell (300–311), so they should come out one
            // colour.
            ed.AddMosaic(new Rect(300, 180, 100, 80), 12);
            var o4 = ed.Export();
            // 马赛克前相邻两列本来不同色，马赛克后应糊成同色
            var twinLA = PixelAt(src, 300, 200);
            var twinLB = PixelAt(src, 301, 200);
            var twinMA = PixelAt(o4, 300, 200);
            var twinMB = PixelAt(o4, 301, 200);
            // Both halves are needed: the source columns must really differ, and the mosaic must
            // make them match.
            bool mosaic = !Near(twinLA, twinLB) && Near(twinMA, twinMB);
            SavePng(o4, Path.Combine(dir, "4-马赛克.png"));

            // 撤销 = 模型撤销，糊掉的条纹恢复
            bool undone = ed.Undo();
            var o5 = ed.Export();
            // With the mosaic gone, the export shows the two stripe columns apart again.
            bool unmosaic = !Near(PixelAt(o5, 300, 200), PixelAt(o5, 301, 200));
            // 清空
            ed.Clear();
            bool cleared = ed.Count == 0;

            // 带选区的模型：底图保留整屏，导出按选区裁剪
            var ed2 = new ScreenshotEditorCore(src, new Rect(20, 20, 300, 200));
            var o6 = ed2.Export();
            // The base image must keep the full source size, and the selection must keep the
            // requested size within 1.
            bool fullImageSource = ed2.BaseImage.PixelWidth == W && ed2.BaseImage.PixelHeight == H
                                   && Math.Abs(ed2.Selection.Width - 300) < 1 && Math.Abs(ed2.Selection.Height - 200) < 1;
            bool croppedExport = o6.PixelWidth == 300 && o6.PixelHeight == 200; // 按选区裁剪
            // 编辑器窗口：选区外压暗、工具栏底色、界面渲染
            var ew = new ScreenshotEditorWindow(src, new Rect(60, 40, 240, 160));
            ew.AddDemoForTest();
            var dim = ew.DimCheck(out var dimMsg);
            var toolbarLook = ew.ToolbarLook();
            // The toolbar colour string is compared case-insensitively with a fixed ARGB hex
            // value.
            bool toolbarOpaque = toolbarLook.Equals("#FFFAF7F2", StringComparison.OrdinalIgnoreCase);
            var uiBmp = ew.RenderUiForTest();
            // The render may return null; in that case no sample is written, and the null fails
            // the probe through the final check.
            if (uiBmp != null) SavePng(uiBmp, Path.Combine(dir, "5-编辑器界面.png"));
            try { ew.Close(); } catch { }
            // 编辑器默认字号 28
            double smallH = ScreenshotEditorCore.MakeFormattedText("测试字号", 22, red).Height;
            bool bigger = ScreenshotEditorCore.MakeFormattedText("测试字号", 28, red).Height > smallH + 3
                          && Math.Abs(ew.TextSizeForTest - 28) < 0.1;
            // 两个出口各自成立：完成与直接发送都带图，且动作不同
            var fin = ew.FinishForTest(ShotEditorAction.Complete);
            var fin2 = ew.FinishForTest(ShotEditorAction.SendNow);
            bool finishes = fin.Action == ShotEditorAction.Complete && fin.Image != null
                            && fin2.Action == ShotEditorAction.SendNow && fin2.Image != null
                            && fin.Action != fin2.Action;
            // All sub-checks must hold, including more than 20 ink pixels for the text.
            bool ok = penRed && arrowRed && rectEdge && ellipseEdge && ink > 20 &&
                      mosaic && undone && unmosaic && cleared &&
                      hitDefault && moved && resized && textChangedOk &&
                      fullImageSource && croppedExport &&
                      dim && toolbarOpaque && uiBmp != null &&
                      bigger &&                              // 默认字号要大
                      finishes;                              // 两出口一个管完成一个管发送
            return "SCREENSHOT-EDITOR-TEST" +
                   "  画笔=" + penRed + " 箭头=" + arrowRed + " 矩形=" + rectEdge + " 椭圆=" + ellipseEdge +
                   " 文字墨点=" + ink + " 马赛克糊掉=" + mosaic + " 撤销=" + undone + " 撤销后条纹恢复=" + unmosaic +
                   " | 文字可再选中=" + hitDefault + " 可拖动=" + moved + " 可改字号=" + resized + " 可改字=" + textChangedOk +
                   " | 保留整屏=" + fullImageSource + " 导出按选区裁=" + croppedExport +
                   " | 选区外有灰=" + dim + " 工具栏底色=" + toolbarLook +
                   " | 默认字号大=" + bigger + " 完成=放回框/直接发送=另算=" + finishes + " 裁剪重选清空=" + cleared + " 样张=" + dir +
                   (ok ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "SCREENSHOT-EDITOR-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }

    /// <summary>
    /// Writes a bitmap as PNG. Any failure, such as a bad path or a locked file, is swallowed so
    /// that saving samples never changes a probe's result.
    /// </summary>
    private static void SavePng(BitmapSource bmp, string path)
    {
        try
        {
            // File.Create overwrites an existing file with the same name, so reruns replace
            // earlier samples.
            using (var fs = File.Create(path))
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                enc.Save(fs);
            }
        }
        catch { }
    }

    /// <summary>探针：主题菜单每一项单独渲染成位图，数色块区域里主题底色的像素、
    /// 看色块四边是否同色，并检查当前主题项是否加粗。</summary>
    internal string ProbeThemeSwatches()
    {
        try
        {
            // A fresh menu is built, and each item is measured and rendered on its own rather than
            // inside an open popup.
            var menu = BuildThemeMenu();
            var accentSrc = (System.Windows.Application.Current.Resources["Accent"] as SolidColorBrush)?.Color.ToString();
            // FindResource throws when the key is absent, which ends in the outer catch as FAIL.
            // The null check only covers a resource that is not a Style.
            var itemStyle = FindResource("ChatMenuItem") as Style;
            var detail = new List<string>();
            int okBg = 0, okLook = 0;
            bool selBold = false;
            foreach (var obj in menu.Items)
            {
                // Entries that are not MenuItems, such as separators, are skipped and not counted.
                if (obj is not System.Windows.Controls.MenuItem mi) continue;
                string header = mi.Header?.ToString() ?? "";
                // The current theme's header starts with a check mark, which is stripped before
                // matching by name. Unmatched items are noted and skipped, so they never count
                // toward the totals compared with the theme count.
                var theme = UiSettings.Themes.FirstOrDefault(t => header.Replace("✓ ", "") == t.Name);
                if (theme == null)
                {
                    detail.Add(header + "=找不到主题");
                    continue;
                }
                if (itemStyle != null) mi.Style = itemStyle;
                // The template is applied first so measuring with unbounded space gives the item's
                // natural size. Math.Max keeps each bitmap dimension at least 1.
                mi.ApplyTemplate();
                mi.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                int w = Math.Max(1, (int)Math.Ceiling(mi.DesiredSize.Width));
                int h = Math.Max(1, (int)Math.Ceiling(mi.DesiredSize.Height));
                mi.Arrange(new Rect(0, 0, w, h));
                mi.UpdateLayout();
                var rt = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rt.Render(mi);
                var buf = new byte[w * h * 4];
                // The stride is w*4 because each Pbgra32 pixel is 4 bytes.
                rt.CopyPixels(buf, w * 4, 0);
                // An unparsable colour string throws here and ends the whole probe as FAIL.
                var want = (Color)ColorConverter.ConvertFromString(theme.SideBg);

                // Index into the BGRA buffer: with w = 100, pixel (3,2) starts at (2*100+3)*4 =
                // 812.
                Color PixAt(int x, int y)
                {
                    int i = (y * w + x) * 4;
                    return Color.FromRgb(buf[i + 2], buf[i + 1], buf[i]);
                }
                bool IsWant(Color c)
                    => Math.Abs(c.R - want.R) < 12 && Math.Abs(c.G - want.G) < 12 && Math.Abs(c.B - want.B) < 12;

                // 色块区域：默认取左侧一块，找得到色块就用它的实际位置（各缩 1px 避开边缘）
                int hits = 0;
                // This is the fallback region, 20×16 at x = 16 and vertically centred, used when
                // no swatch element is found.
                int rx = 16, ry = h / 2 - 8, rw = 20, rh = 16;
                try
                {
                    System.Windows.Controls.Border? swatch = null;
                    // Depth-first search for the first Border whose automation id starts with
                    // ThemeSwatch_; once found, the loops stop.
                    void FindSwatch(System.Windows.DependencyObject el)
                    {
                        int cnt = VisualChildCount(el);
                        for (int i = 0; i < cnt && swatch == null; i++)
                        {
                            var ch = VisualChildAt(el, i);
                            if (ch is System.Windows.Controls.Border b &&
                                (System.Windows.Automation.AutomationProperties.GetAutomationId(b) ?? "").StartsWith("ThemeSwatch_"))
                            {
                                swatch = b;
                                return;
                            }
                            FindSwatch(ch);
                        }
                    }
                    FindSwatch(mi);
                    if (swatch != null)
                    {
                        // The swatch origin is taken relative to the item. The region is shrunk 1
                        // pixel on each side, so width and height lose 2, with a minimum of 2.
                        var at = swatch.TransformToAncestor(mi).Transform(new Point(0, 0));
                        rx = (int)Math.Round(at.X) + 1;
                        ry = (int)Math.Round(at.Y) + 1;
                        rw = Math.Max(2, (int)Math.Round(swatch.ActualWidth) - 2);
                        rh = Math.Max(2, (int)Math.Round(swatch.ActualHeight) - 2);
                    }
                }
                catch { }

                // This builds a histogram of exact colours keyed as 0xRRGGBB; for example, r 0x12,
                // g 0x34, b 0x56 gives 0x123456.
                var counts = new Dictionary<int, int>();
                // Both loops are clamped to the bitmap, so a region sticking out of the item is
                // only partly scanned.
                for (int y = Math.Max(0, ry); y < Math.Min(h, ry + rh); y++)
                    for (int x = Math.Max(0, rx); x < Math.Min(w, rx + rw); x++)
                    {
                        int i = (y * w + x) * 4;
                        byte bb = buf[i], gg = buf[i + 1], rr = buf[i + 2];
                        int key = rr << 16 | gg << 8 | bb;
                        counts[key] = counts.TryGetValue(key, out var cur) ? cur + 1 : 1;
                        if (Math.Abs(rr - want.R) < 12 && Math.Abs(gg - want.G) < 12 && Math.Abs(bb - want.B) < 12) hits++;
                    }
                // The most frequent colour is picked, and ties keep the first one seen. An empty
                // region leaves key 0 with a count of 0.
                int topKey = 0, topCount = 0;
                foreach (var kv in counts)
                {
                    if (kv.Value > topCount)
                    {
                        topCount = kv.Value;
                        topKey = kv.Key;
                    }
                }
                string mainColor = "#" + topKey.ToString("X6");
                // More than 20 pixels within 12 per channel of the theme colour count as the
                // background being rendered.
                if (hits > 20) okBg++;
                detail.Add(header.Replace("✓ ", "") + " 命中" + hits + " 主色" + mainColor + "x" + topCount);

                string look = "n/a";
                try
                {
                    // Each edge is probed 2 pixels inside the region; for example, rx = 17 and rw
                    // = 18 give left x = 19 and right x = 32. PixAt is not clamped, so an
                    // out-of-range point throws and the result becomes EX.
                    int cx = rx + rw / 2, cy = ry + rh / 2;
                    bool left = IsWant(PixAt(rx + 2, cy));
                    bool right = IsWant(PixAt(rx + rw - 3, cy));
                    bool top = IsWant(PixAt(cx, ry + 2));
                    bool bottom = IsWant(PixAt(cx, ry + rh - 3));
                    look = left && right && top && bottom
                        ? "四边同色"
                        : "左" + left + "右" + right + "上" + top + "下" + bottom;
                    if (left && right && top && bottom) okLook++;
                }
                catch { look = "EX"; }
                detail.Add(header.Replace("✓ ", "") + " " + look);
                // Only the header with the check mark is checked. If no item has one, selBold
                // stays false and the probe fails.
                if (header.StartsWith("✓")) selBold = mi.FontWeight == FontWeights.Bold;
            }
            // n counts every theme, so a theme missing from the menu or failing either check makes
            // pass false.
            int n = UiSettings.Themes.Count;
            bool pass = okBg == n && okLook == n && selBold;
            return "THEME-SWATCH-TEST" +
                   "  渲染出底色=" + okBg + "/" + n +
                   " 色块四边同色=" + okLook + "/" + n +
                   " 选中项加粗=" + selBold +
                   " 明细[" + string.Join(" | ", detail) + "]" +
                   (pass ? " => PASS" : " => FAIL");
        }
        catch (System.Exception ex) {
            return "THEME-SWATCH-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
    }

    /// <summary>探针：把会话列表塞满撑出滚动条，收集可视树里所有竖向滚动条，
    /// 检查它们平时是否透明，以及列表那根在画面上有没有滑块色像素。</summary>
    internal string ProbeScrollHidden()
    {
        try
        {
            // 把列表硬撑出滚动条
            var stuffed = new List<ConversationDto>();
            var now = DateTime.Now;
            for (int i = 0; i < 40; i++)
                stuffed.Add(new ConversationDto
                {
                    Id = 9900 + i, Title = $"塞满列表用会话 {i}", Kind = ConversationKind.Group,
                    LastMessageAt = now.AddMinutes(-i),
                    LastMessage = new MessageDto { Id = i + 1, ConversationId = 9900 + i,
                        SenderName = "测试", Kind = MessageKind.Text, Content = "用来把列表撑出滚动条",
                        CreatedAt = now.AddMinutes(-i) }
                });
            // The stuffed list goes through the same row renderer the window uses.
            RenderConvRows(stuffed);
            var fe = Content as System.Windows.FrameworkElement;
            if (fe != null)
            {
                // Layout is forced at a fixed 1200×760 so the scrollbars exist even if the window
                // is not shown. The render below uses the same size.
                fe.Measure(new Size(1200, 760));
                fe.Arrange(new Rect(0, 0, 1200, 760));
                fe.UpdateLayout();
            }
            LstConv.UpdateLayout();

            // 把可视树下面所有竖向 ScrollBar 收集起来
            var bars = new List<System.Windows.Controls.Primitives.ScrollBar>();
            // Recursively collects every vertical ScrollBar under the given element.
            void Walk(System.Windows.DependencyObject el)
            {
                int c = VisualChildCount(el);
                for (int i = 0; i < c; i++)
                {
                    var ch = VisualChildAt(el, i);
                    if (ch is System.Windows.Controls.Primitives.ScrollBar sb
                        && sb.Orientation == System.Windows.Controls.Orientation.Vertical)
                        bars.Add(sb);
                    Walk(ch);
                }
            }
            if (Content is System.Windows.DependencyObject root) Walk(root);

            // The implicit style is keyed by type. Reference equality shows whether each bar
            // actually uses it.
            var style = System.Windows.Application.Current.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] as Style;
            var detail = new List<string>();
            System.Windows.Controls.Primitives.ScrollBar? lstBar = null;
            foreach (var sb in bars)
            {
                double op = Math.Round(sb.Opacity, 2);
                bool implicitStyled = style != null && ReferenceEquals(sb.Style, style);
                detail.Add($"op={op} over={sb.IsMouseOver} 隐式={implicitStyled} " +
                           $"w={Math.Round(sb.ActualWidth)} vis={sb.Visibility}");
                // "列表的那根"：该滚动条祖先里有没有 LstConv，走父链
                System.Windows.DependencyObject? p = ParentOf(sb);
                // The parent chain is walked looking for LstConv. If several bars sit under it,
                // the last one in walk order is kept.
                while (p != null)
                {
                    if (ReferenceEquals(p, LstConv)) { lstBar = sb; break; }
                    p = ParentOf(p);
                }
            }

            // "透明了没"不只问 Opacity，还要看画面：数列表滚动条区域里滑块色的像素
            var thumb = (System.Windows.Application.Current.Resources["ScrollThumb"] as SolidColorBrush)?.Color
                        ?? Color.FromRgb(213, 206, 194);
            // These sizes match the forced layout size above.
            int vdw = 1200, vdh = 760;
            BitmapSource? vd = null;
            // If rendering fails, vd stays null, th stays "n/a" and thClear stays false, so the
            // probe reports FAIL.
            try { var rt = new RenderTargetBitmap(vdw, vdh, 96, 96, PixelFormats.Pbgra32);
                  rt.Render(this); rt.Freeze(); vd = rt; } catch { vd = null; }
            string th = "n/a";
            bool thClear = false;
            if (vd != null && lstBar != null)
            {
                try
                {
                    // The bar's origin is converted into the content element's coordinates, or the
                    // window's when there is no content element, to locate it in the render.
                    var p = lstBar.TranslatePoint(new System.Windows.Point(0, 0), fe ?? this);
                    int x0 = (int)Math.Round(p.X), y0 = (int)Math.Round(p.Y);
                    int aw = (int)Math.Round(lstBar.ActualWidth), ah = (int)Math.Round(lstBar.ActualHeight);
                    var bytes = new byte[vdw * vdh * 4];
                    vd.CopyPixels(bytes, vdw * 4, 0);
                    int cnt = 0;
                    // The scan is clamped to the bitmap and counts pixels within 10 per channel of
                    // the thumb colour. Any count above zero fails.
                    for (int y = Math.Max(0, y0); y < Math.Min(vdh, y0 + ah); y++)
                    for (int x = Math.Max(0, x0); x < Math.Min(vdw, x0 + aw); x++)
                    {
                        int i = (y * vdw + x) * 4;
                        byte bb = bytes[i], gg = bytes[i + 1], rr = bytes[i + 2];
                        if (Math.Abs(rr - thumb.R) < 10 && Math.Abs(gg - thumb.G) < 10 && Math.Abs(bb - thumb.B) < 10) cnt++;
                    }
                    th = "滑块色像素=" + cnt + " 区域=" + aw + "x" + ah;
                    thClear = cnt == 0;
                }
                catch (System.Exception ex) { th = "EX " + ex.Message; }
            }

            // Any bar with opacity above 0.05 fails, and finding no bars at all also fails because
            // Count must be above 0.
            bool anyOpaque = bars.Any(b => b.Opacity > 0.05);
            bool pass = bars.Count > 0 && !anyOpaque && thClear;
            // Only the first six bar details are included to keep the report line short.
            return "SCROLLBAR-HIDDEN-TEST" +
                   "  滚动条数=" + bars.Count +
                   " 有任何一个不透明=" + anyOpaque +
                   " 列表滚动条像素=" + th +
                   " 列表[vis=" + LstConv.Visibility + " w=" + Math.Round(LstConv.ActualWidth) +
                   " h=" + Math.Round(LstConv.ActualHeight) + " 行数=" + _rows.Count + " 收起=" + _sideCollapsed + "]" +
                   " 明细[" + string.Join(" | ", detail.Take(6)) + "]" +
                   (pass ? " => PASS" : " => FAIL");
        }
        catch (System.Exception ex) { return "SCROLLBAR-HIDDEN-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }
}
