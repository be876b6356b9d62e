/*
 * Runs a command-line self-check for cards that name a required submitter, then ends the process.
 * HandleCommandLine returns false unless the preview flag is present. Otherwise it calls
 * MainWindow.CardSubmitGate on sample cards and builds cards and submit receipts through
 * MainWindow. It reads their button state and rich-text content and renders PNGs into the output
 * directory. Each check appends a PASS or FAIL line to one StringBuilder and adds to a running
 * failure total, which sets the exit code after the report is saved as selfcheck.txt and echoed to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client.Services
{
    /// <summary>
    /// 「这卡指定给会话里的谁提交」预览/自检钩子。
    /// 卡上带 submitterUserId / submitterUsername 时，BuildCard 据此把「提交」挡住；
    /// 提交回执头牌写「张三 已代 荣荣 提交」「阿文 已提交」。跑一遍 + 出图 + PASS/FAIL。
    /// 不带 --cardsubmit-preview 时直接返回 false。
    /// </summary>
    public static class CardSubmitPreview
    {
        public static bool HandleCommandLine(string[] args)
        {
            // The flag match ignores case; without the flag the caller gets false and nothing else
            // here runs.
            if (!HasArg(args, "--cardsubmit-preview")) return false;
            var outDir = ArgValue(args, "--out");

            try
            {
                // Set before any receipt is built, so the later CardHostFactory() calls get a
                // MainWindow constructed with true.
                MainWindow.CardHostFactory = () => new MainWindow(true);
                // A missing or blank --out value falls back to a fixed default directory.
                if (string.IsNullOrWhiteSpace(outDir))
                    outDir = @"D:\示例工作区\verify\cardsubmit-0.1.100\out";
                Directory.CreateDirectory(outDir);

                var r = new StringBuilder();
                // Counts failed checks: Chk returns 1 on failure, so after two failures fail is 2
                // and the summary reads FAIL(2).
                int fail = 0;

                // ---- 门控纯函数（Item1 true=拦住，Item2 拦住原因，Item3 代交对象）----
                // 老卡（无 submitter）⇒ 放行
                fail += Chk(r, "老卡（无 submitter）放行", !MainWindow.CardSubmitGate(NoSubmitter(), 7, "阿文").Item1);
                // 按 submitterUserId 或 submitterUsername 比对
                fail += Chk(r, "submitterUserId 命中放行", !MainWindow.CardSubmitGate(ById(42), 42, "阿文").Item1);
                // A card assigned to user 42, viewed by user 7, is expected to be blocked with a
                // reason that mentions 42.
                var bId = MainWindow.CardSubmitGate(ById(42), 7, "阿文");
                fail += Chk(r, "submitterUserId 不符拦住", bId.Item1 && bId.Item2!.Contains("42"));
                fail += Chk(r, "submitterUsername 命中放行", !MainWindow.CardSubmitGate(ByName("阿文"), 7, "阿文").Item1);
                var bName = MainWindow.CardSubmitGate(ByName("阿文"), 7, "阿龙");
                fail += Chk(r, "submitterUsername 不符拦住", bName.Item1 && bName.Item2!.Contains("阿文"));
                // 两个都写：只对一个 ⇒ 拦住；都对 ⇒ 放行
                fail += Chk(r, "两个都写、只对一半 ⇒ 拦住", MainWindow.CardSubmitGate(Both(42, "阿文"), 42, "阿龙").Item1);
                fail += Chk(r, "两个都写、都对 ⇒ 放行", !MainWindow.CardSubmitGate(Both(42, "阿文"), 42, "阿文").Item1);
                // ---- 管理员代交分支 ----
                // 普通客服看他人的卡 ⇒ 拦住且带出「指定给了」；店管理员看他人的卡 ⇒ 放行且带出被代交人名字
                var proxy = MainWindow.CardSubmitGate(ByName("荣荣"), 3, "张三", isStoreAdmin: true);
                fail += Chk(r, "店管理员看别人的卡 ⇒ 放行且带出代交对象「荣荣」", !proxy.Item1 && proxy.Item3 == "荣荣");
                var manual = MainWindow.CardSubmitGate(ByName("荣荣"), 3, "张三", isStoreAdmin: false);
                fail += Chk(r, "普通客服看别人的卡 ⇒ 拦住", manual.Item1 && manual.Item2!.Contains("荣荣"));

                // ---- 代交回执轮廓（头牌写「张三 已代 荣荣 提交」）----
                var proxyReceipt = MainWindow.CardHostFactory().BuildSubmitReceipt(SampleSubmitProxy(), "张三", DateTime.Now);
                // TextOf flattens each RichTextBox to one line, so joining with newlines gives one
                // line per box; the Split below relies on this to echo each box as a prefixed
                // report line.
                var proxyReceiptText = string.Join("\n", FindAll<RichTextBox>(proxyReceipt).Select(TextOf));
                fail += Chk(r, "代交回执写「张三 已代 荣荣 提交」", proxyReceiptText.Contains("张三 已代 荣荣 提交"));
                // Receipts render at 520 wide instead of the 760 default.
                RenderPng(proxyReceipt, Path.Combine(outDir, "submit-receipt-proxy.png"), 520);
                foreach (var l in proxyReceiptText.Split('\n')) r.AppendLine("  PROXY-RECEIPT| " + l);

                // 把带 submitter 的卡直接建出来，找提交按钮查 IsEnabled / 提示并出图
                var blockedTree = MainWindow.BuildCardStandalone(FormCard(ById(999)), null);
                var blockedBtn = FindAll<Button>(blockedTree).FirstOrDefault();
                var blockedOk = blockedBtn != null && !blockedBtn.IsEnabled
                                && ((blockedBtn.ToolTip?.ToString() ?? "").Contains("指定给"));
                fail += Chk(r, "指定他人 ⇒ 提交按钮置灰＋提示", blockedOk);
                RenderPng(blockedTree, Path.Combine(outDir, "card-submitter-blocked.png"));

                // FormCard(null) leaves both submitter fields null, which is the old-card shape
                // whose button must stay enabled.
                var oldTree = MainWindow.BuildCardStandalone(FormCard(null), null);
                var oldBtn = FindAll<Button>(oldTree).FirstOrDefault();
                var oldOk = oldBtn != null && oldBtn.IsEnabled; // 老卡行为不变：按钮仍可点
                fail += Chk(r, "老卡（无 submitter）⇒ 按钮仍可点（行为不变）", oldOk);
                RenderPng(oldTree, Path.Combine(outDir, "card-old-no-submitter.png"));

                // ---- 提交回执轮廓（最后一项「下次回访」未填）----
                var receipt = MainWindow.CardHostFactory().BuildSubmitReceipt(SampleSubmit(), "阿文", DateTime.Now);
                var receiptText = string.Join("\n", FindAll<RichTextBox>(receipt).Select(TextOf));
                // The expected fragments are the header, each filled label, and values or value
                // prefixes, such as the start of the longer 沟通内容 text.
                var wantFilled = new[] { "阿文 已提交", "沟通日期", "10-18", "通话时长", "5分钟",
                                         "沟通内容", "客户想加拍", "备注", "已确认" };
                foreach (var w in wantFilled) fail += Chk(r, $"结果气泡含「{w}」", receiptText.Contains(w));
                // Braces in the text would mean the fields came out as raw JSON instead of label
                // and value rows.
                fail += Chk(r, "结果气泡里没有 JSON 花括号", !receiptText.Contains("{") && !receiptText.Contains("}"));
                // The last sample field has a null value and status missing, so a placeholder is
                // expected for it.
                fail += Chk(r, "空值格显示（空）", receiptText.Contains("（空）"));
                RenderPng(receipt, Path.Combine(outDir, "submit-receipt.png"), 520);
                foreach (var l in receiptText.Split('\n')) r.AppendLine("  RECEIPT| " + l);

                var selfcheckPath = Path.Combine(outDir, "selfcheck.txt");
                // UTF8Encoding(true) writes a byte-order mark ahead of the Chinese report text.
                File.WriteAllText(selfcheckPath, r.ToString(), new UTF8Encoding(true));
                Console.WriteLine(r.ToString());
                Console.WriteLine(fail == 0 ? "CARDSUBMIT-TEST => PASS" : $"CARDSUBMIT-TEST => FAIL({fail})");
                // Exits with 1 if any check failed and 0 otherwise, so a completed run does not
                // return to the caller.
                Environment.Exit(fail != 0 ? 1 : 0);
            }
            catch (Exception ex)
            {
                // An exception from any step, including building or rendering, prints its type and
                // message and exits with 1 without writing the report file.
                Console.Error.WriteLine("cardsubmit preview failed: " + ex.GetType().Name + " " + ex.Message);
                Environment.Exit(1);
            }
            return true;
        }

        // ---------------- 样例 ----------------

        /// <summary>不带 submitter 的老卡。</summary>
        private static CardPayload NoSubmitter()
            => FormCard(null);

        /// <summary>
        /// The temporary payload only carries the submitter values; FormCard copies those two
        /// fields onto a fresh form card.
        /// </summary>
        private static CardPayload ById(int userId)
            => FormCard(new CardPayload { SubmitterUserId = userId });

        private static CardPayload ByName(string username)
            => FormCard(new CardPayload { SubmitterUsername = username });

        private static CardPayload Both(int userId, string username)
            => FormCard(new CardPayload { SubmitterUserId = userId, SubmitterUsername = username });

        /// <summary>
        /// Each sample card has one date input and one submit element with id fb; with null, both
        /// submitter fields stay null.
        /// </summary>
        private static CardPayload FormCard(CardPayload? with)
            => new CardPayload
            {
                Title = "摄影师反馈（指定提交人）",
                SubmitterUserId = with?.SubmitterUserId,
                SubmitterUsername = with?.SubmitterUsername,
                Elements = new List<CardElement>
                {
                    new CardElement { Type = "input", Text = "沟通日期",
                        Input = new CardInput { Key = "date", Label = "沟通日期", InputType = "text" } },
                    new CardElement { Type = "submit", Text = "提交反馈", SubmitId = "fb" }
                }
            };

        /// <summary>
        /// Fields f4 to f7 are filled, and f8 is missing with a null value, which drives the
        /// placeholder check.
        /// </summary>
        private static CardSubmitDto SampleSubmit() => new CardSubmitDto
        {
            CardMessageId = 1,
            SubmitId = "fb",
            SubmittedByUserId = 76,
            SubmittedAt = DateTime.Now,
            Fields = new List<CardFieldValue>
            {
                new CardFieldValue { Key = "f4", Label = "沟通日期", Value = "10-18", Status = "filled" },
                new CardFieldValue { Key = "f5", Label = "通话时长", Value = "5分钟", Status = "filled" },
                new CardFieldValue { Key = "f6", Label = "沟通内容", Value = "客户想加拍两套", Status = "filled" },
                new CardFieldValue { Key = "f7", Label = "备注", Value = "已确认", Status = "filled" },
                new CardFieldValue { Key = "f8", Label = "下次回访", Value = null, Status = "missing" }
            }
        };

        private static CardSubmitDto SampleSubmitProxy()
        {
            var s = SampleSubmit();
            // Setting OnBehalfOfName is the only change from the plain sample, so the proxy
            // receipt differs only through it and the submitter name passed in.
            s.OnBehalfOfName = "荣荣";
            return s;
        }

        // ---------------- 输出工具 ----------------

        private static int Chk(StringBuilder r, string name, bool ok)
        {
            r.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {name}");
            return ok ? 0 : 1;
        }

        /// <summary>把一个离屏的 WPF 元素量好尺寸、排好版、画到 PNG。</summary>
        private static void RenderPng(UIElement element, string path, double width = 760)
        {
            var holder = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(20),
                Child = element
            };
            // Width is fixed and height unbounded, so the content picks its own height. Ceiling
            // rounds it up with a floor of 60, so a desired 233.4 gives 234.
            holder.Measure(new Size(width, double.PositiveInfinity));
            var height = System.Math.Max(60, System.Math.Ceiling(holder.DesiredSize.Height));
            holder.Arrange(new Rect(0, 0, width, height));
            holder.UpdateLayout();
            // Invoking an empty action at Render priority lets pending work at that priority run
            // before the bitmap is captured.
            holder.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            // At 96 DPI one device-independent unit is one pixel, so the image is exactly width by
            // height pixels.
            var bmp = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(holder);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var fs = File.Create(path)) encoder.Save(fs);
        }

        /// <summary>
        /// Removing CR and LF makes every paragraph in one box run together into a single line.
        /// </summary>
        private static string TextOf(RichTextBox t)
            => new TextRange(t.Document.ContentStart, t.Document.ContentEnd).Text.Replace("\r", "").Replace("\n", "");

        /// <summary>
        /// Walks the visual tree depth-first and adds matches in pre-order, including matches
        /// nested inside other matches; the root itself is never tested.
        /// </summary>
        private static List<T> FindAll<T>(DependencyObject root) where T : DependencyObject
        {
            var list = new List<T>();
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T hit) list.Add(hit);
                list.AddRange(FindAll<T>(child));
            }
            return list;
        }

        private static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));

        private static string ArgValue(string[] a, string name)
        {
            // Stops one short of the end, so a trailing flag with no value yields an empty string
            // rather than an index error.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return "";
        }
    }
}
