/*
 * Runs a command-line self test of copying an image to the clipboard, writes a PASS/FAIL report
 * and ends the process with exit code 0 only when no check failed. It saves the user's text,
 * renders a small PNG into the temp folder and puts plain text on the clipboard as a negative
 * control. It then writes the image three ways: FileDrop alone, bitmap alone, and the product's
 * combined packing. Formats are read back once, after the last write. Unless --keep-clipboard is
 * given, it restores the text and deletes the PNG.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelveVo.Client.Services
{
    // 图片复制到剪贴板的自检。
    // 自检直接回读剪贴板里的格式，不靠缓存状态猜。
    public static class ClipboardSelfTest
    {
        /// <summary>
        /// Returns false without side effects when the flag is absent, so normal startup can go on.
        /// Otherwise the run ends in Environment.Exit, with code 1 if any check failed.
        /// </summary>
        public static bool HandleCommandLine(string[] args)
        {
            if (!HasArg(args, "--clipboard-selftest")) return false;
            // Empty when --out is missing or is the last argument, in which case no report file is
            // written.
            string outPath = ArgValue(args, "--out");
            var sb = new StringBuilder();
            int pass = 0, fail = 0;
            // Every check, passed or failed, adds one line to the report and bumps exactly one of
            // the two counters.
            void Check(string name, bool ok, string detail)
            {
                if (ok) pass++; else fail++;
                sb.AppendLine((ok ? "[PASS] " : "[FAIL] ") + name + "   " + detail);
            }
            // Turns an exception from a step into a failed check whose detail is the exception
            // type and message, so one broken write does not stop the remaining checks.
            void TryStep(string name, Action act)
            {
                try { act(); Check(name, true, "ok"); }
                catch (Exception ex) { Check(name, false, ex.GetType().Name + ": " + ex.Message); }
            }
            try
            {
                sb.AppendLine("==== 未名云·枢 · 图片复制到剪贴板 自检 ====");
                sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // 自检会碰剪贴板。跑完必须把用户原来的文字放回去，否则测试把人的剪贴板弄丢了。
                string before = null;
                // Only text is saved. If reading fails or the clipboard holds no text, before
                // stays null, and a fixed note is written back instead.
                try { if (System.Windows.Forms.Clipboard.ContainsText()) before = System.Windows.Forms.Clipboard.GetText(); } catch { }

                string png = Path.Combine(Path.GetTempPath(),
                    "obderel-clip-selftest-" + Guid.NewGuid().ToString("N") + ".png");
                MakePng(png, 240, 160);
                // A size above 100 bytes is taken as a real encoded image rather than an empty or
                // truncated file.
                Check("1.1 测试图片真生成了", File.Exists(png) && new FileInfo(png).Length > 100,
                    "path=" + png + " bytes=" + (File.Exists(png) ? new FileInfo(png).Length : 0));

                // ---- 反向验：不先放图，直接回读，必须是“没有”。
                // 否则后面三条正向全绿也可能是上一次遗留的剪贴板内容在冒充。
                try { System.Windows.Forms.Clipboard.SetText("obderel-clip-selftest-negative-control"); } catch { }
                // Read back straight after the text-only write, so a passing control shows that
                // image formats are absent when only text was set.
                var neg = MessageClipboard.InspectImageClipboard();
                Check("4.1 负对照：只放文字时 FileDrop 必须【不在】", !neg.FileDrop, "hasFileDrop=" + neg.FileDrop);
                Check("4.2 负对照：只放文字时 Bitmap 必须【不在】", !neg.Bitmap, "hasBitmap=" + neg.Bitmap);

                // ---- 把几种写法都放一遍，再验同一组回读。
                TryStep("2.1 只放 FileDrop（WinForms）+ flush", () =>
                {
                    var d = new System.Windows.Forms.DataObject();
                    d.SetData(System.Windows.Forms.DataFormats.FileDrop, new[] { png });
                    System.Windows.Forms.Clipboard.SetDataObject(d, true);
                });
                TryStep("2.2 只放 Bitmap 位图（WinForms SetImage）+ flush", () =>
                {
                    var d = new System.Windows.Forms.DataObject();
                    using (var img = System.Drawing.Image.FromFile(png))
                    {
                        d.SetImage(img);
                        System.Windows.Forms.Clipboard.SetDataObject(d, true);
                    }
                });
                // This step runs last, so the read-back below reflects the product's packing; the
                // two earlier steps only have to not throw.
                TryStep("2.3 产品走这条：同一个 DataObject 放 FileDrop+Bitmap", () =>
                {
                    MessageClipboard.PackImageFile(png);
                });
                var pos = MessageClipboard.InspectImageClipboard();
                Check("3.1 剪贴板里有 FileDrop", pos.FileDrop, "detail=" + pos.Detail);
                // An empty FirstPath fails this check before File.Exists is consulted.
                Check("3.2 FileDrop 指向的文件真存在", pos.FirstPath.Length > 0 && File.Exists(pos.FirstPath),
                    "path=" + pos.FirstPath);
                Check("3.3 剪贴板里有 Bitmap", pos.Bitmap, "detail=" + pos.Detail);

                // 恢复原剪贴板
                if (!HasArg(args, "--keep-clipboard"))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(before)) System.Windows.Forms.Clipboard.SetText(before);
                        else System.Windows.Forms.Clipboard.SetText("（剪贴板自检跑过了）");
                    }
                    catch { }
                }
                if (!HasArg(args, "--keep-clipboard"))
                {
                    try { File.Delete(png); } catch { }
                }
            }
            catch (Exception ex)
            {
                fail++;
                sb.AppendLine("[FAIL] 自检过程抛异常：" + ex.GetType().Name + " " + ex.Message);
            }
            sb.AppendLine("=============================================================");
            sb.AppendLine("自检：PASS=" + pass + "  FAIL=" + fail);
            sb.AppendLine("VERDICT=" + (fail == 0 ? "PASS" : "FAIL"));
            try
            {
                // The report is written as UTF-8 with a BOM. Write errors are swallowed, so they
                // cannot change the exit code.
                if (!string.IsNullOrWhiteSpace(outPath))
                    File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
            Environment.Exit(fail == 0 ? 0 : 1);
            return true;
        }

        /// <summary>
        /// Draws a colored frame around a white inner panel with a text label at 96 DPI, then saves
        /// it as PNG. At 240x160 the panel is 200x120 starting at (20,20).
        /// </summary>
        private static void MakePng(string path, int w, int h)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4f, 0xc0, 0x8d)), null,
                    new Rect(0, 0, w, h));
                dc.DrawRectangle(Brushes.White, null, new Rect(20, 20, w - 40, h - 40));
                var ft = new FormattedText("OBDEREL CLIP TEST",
                    CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 22, Brushes.Black, 96);
                dc.DrawText(ft, new System.Windows.Point(28, 60));
            }
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case.
        /// </summary>
        private static bool HasArg(string[] a, string name) =>
            a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Returns the argument after the first match. Because the loop stops at Length-1, a flag
        /// in the last position yields an empty string.
        /// </summary>
        private static string ArgValue(string[] a, string name)
        {
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return "";
        }
    }
}
