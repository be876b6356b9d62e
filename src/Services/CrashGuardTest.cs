/*
 * Runs a command-line regression check that walking upward from a Run inside a rendered card does
 * not throw. It parses a sample card JSON, lays it out 760 pixels wide and finds the first Run. It
 * confirms that VisualTreeHelper.GetParent on that Run still throws, then exercises MainWindow's
 * ParentOf, wheel probe, visual probe and highlight routine on the same Run and on a built message
 * bubble. Each failed check adds one to fails. The report goes to a UTF-8 file in the output
 * folder and to the console, and the process exits with 0 only when fails is 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client.Services
{
    // 0.1.96 回归：卡片里的 Run 不是 Visual，按视觉树爬会抛 InvalidOperationException。
    // 命令行钩子：
    //   TelveVo.Client.exe --crash-guard-test --out <dir>
    // 输出：crash-guard-0.1.96.txt  +  退出码（0=PASS）。
    public static class CrashGuardTest
    {
        /// <summary>
        /// Returns false when the flag is absent. Otherwise it ends through Environment.Exit, and
        /// any unexpected exception exits with code 1 without writing the report.
        /// </summary>
        public static bool HandleCommandLine(string[] args)
        {
            if (!HasArg(args, "--crash-guard-test")) return false;
            string outDir = ArgValue(args, "--out");
            // Without --out, a fixed default folder is used.
            if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\未名云·枢\verify\crashguard096\out";

            try
            {
                try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                // 构造一个只用于自检的窗口，必须显式挂上工厂。
                MainWindow.CardHostFactory = () => new MainWindow(true);
                // Forced to false so the outcome does not depend on whatever value the flag held
                // before this run.
                MainWindow.LegacyRichTextCards = false;
                Directory.CreateDirectory(outDir);
                var report = new StringBuilder();
                int fails = 0;
                report.AppendLine("=== CRASH-GUARD 0.1.96 ===");

                // 1) 用样张的正文，走【产品真实路径】：解析 => 建卡片 => 真的渲染进视觉树
                string json = "{\"title\":\"崩溃防线样张\",\"elements\":[" +
                              "{\"type\":\"text\",\"text\":\"普通文字 加粗**这一段**也有\"}," +
                              "{\"type\":\"table\",\"columns\":[\"项目\",\"内容\"],\"rows\":[[\"姓名\",\"小满\"]]}" +
                              "]}";
                var card = MainWindow.ParseCardForTest(json);
                // A null parse exits with code 1 at once, before any report is written.
                if (card == null) { Console.WriteLine("卡片解析失败"); Environment.Exit(1); }

                var view = MainWindow.BuildCardStandalone(card, null);
                // Measuring with unbounded height and then arranging at the desired height gives
                // the card a real layout, so its visual tree exists before the Run search.
                view.Measure(new Size(760, double.PositiveInfinity));
                view.Arrange(new Rect(0, 0, 760, view.DesiredSize.Height));
                view.UpdateLayout();

                // 找一个【真正的 Run】
                var run = FirstRun(view);
                if (run == null)
                {
                    report.AppendLine("[FAIL] 卡片里没找到 Run（样张画法变了？）");
                    fails++;
                }
                else
                {
                    report.AppendLine("[INFO] 找到卡片里的 Run：\"" + run.Text + "\"");

                    // 2) 复现：旧写法按视觉树爬必定抛 InvalidOperationException
                    string threw = "";
                    try { VisualTreeHelper.GetParent(run); }
                    catch (Exception ex) { threw = ex.GetType().Name + ": " + ex.Message; }
                    // Matches the message in both Chinese and English, so either framework
                    // language passes. If nothing was thrown, threw is empty and the check fails.
                    bool rep = threw.Contains("不是 Visual") || threw.Contains("not a Visual");
                    if (!rep) fails++;
                    report.AppendLine($"[{(rep ? "PASS" : "FAIL")}] 复现旧写法异常：{(threw.Length == 0 ? "（没抛！说明复现路径变了）" : threw)}");

                    // 3) 修复后：同一个 Run 必须能走到 TextBlock，且不抛
                    DependencyObject found = null;
                    string lt = "";
                    try { found = MainWindow.ParentOf(run); }
                    catch (Exception ex) { lt = ex.GetType().Name + ": " + ex.Message; }
                    // Passes only when the walk lands on a TextBlock and nothing was thrown.
                    bool fixedOk = found is TextBlock && lt.Length == 0;
                    if (!fixedOk) fails++;
                    report.AppendLine($"[{(fixedOk ? "PASS" : "FAIL")}] 新写法 ParentOf(run) => {(found?.GetType().Name ?? "null")}{(lt.Length > 0 ? " 异常=" + lt : "")}");

                    // 4) 滚轮路径自己吃一遍 Run，不能再抛
                    string wheelProbe = MainWindow.WheelProbeForTest(run);
                    // Any probe result not starting with "OK" (ordinal compare) fails.
                    bool wheelOk = wheelProbe.StartsWith("OK", StringComparison.Ordinal);
                    if (!wheelOk) fails++;
                    report.AppendLine($"[{(wheelOk ? "PASS" : "FAIL")}] 滚轮路径探针 WheelProbeForTest(run) => {wheelProbe}");

                    // 5) 一路爬到顶，不再触发 InvalidOperationException
                    DependencyObject cur = run; int depth = 0;
                    while (cur != null && depth++ < 128) cur = MainWindow.ParentOf(cur);
                    report.AppendLine($"[INFO] ParentOf 连爬 {depth} 层到顶（没抛）");
                }

                // 6) 视觉树安全入口喂 Run；7) 高亮递归喂真卡片气泡和 Run
                if (run != null)
                {
                    // Defaults to (0, null) so a throw still leaves a printable tuple. A pass
                    // needs no throw, zero children and no first child.
                    var vp = (0, (object)null);
                    bool visOk = true; string visThrow = "";
                    try { vp = MainWindow.VisualProbeForTest(run); }
                    catch (Exception ex) { visOk = false; visThrow = ex.GetType().Name + ": " + ex.Message; }
                    if (!visOk || vp.Item1 != 0 || vp.Item2 != null) fails++;
                    report.AppendLine($"[{(visOk && vp.Item1 == 0 && vp.Item2 == null ? "PASS" : "FAIL")}] 视觉树安全入口喂 Run：子节点={vp.Item1} 第一个子={vp.Item2?.GetType().Name ?? "null"} {visThrow}");

                    // Wraps the same JSON in a card message with width 836, so highlighting runs
                    // through a real bubble rather than the bare card view.
                    var host = MainWindow.BuildBubblesForTest(new() { new MessageDto {
                        Id = 88001, Kind = MessageKind.Card, Content = json, SenderName = "自检",
                        SenderUserId = 1, CreatedAt = DateTime.Now } }, 836, null);
                    bool hlHost = true; string hlHostThrow = ""; int hlHostN = -1;
                    // Only the absence of an exception is checked here; the marked count is
                    // reported but not judged.
                    try { hlHostN = MainWindow.HighlightForTest(host, new[] { "文字", "项目" }); }
                    catch (Exception ex) { hlHost = false; hlHostThrow = ex.GetType().Name + ": " + ex.Message; }
                    if (!hlHost) fails++;
                    report.AppendLine($"[{(hlHost ? "PASS" : "FAIL")}] 高亮递归喂真卡片气泡：marked={hlHostN} {hlHostThrow}");

                    bool hlRun = true; string hlRunThrow = ""; int hlN = -1;
                    try { hlN = MainWindow.HighlightForTest(run, new[] { "文字" }); }
                    catch (Exception ex) { hlRun = false; hlRunThrow = ex.GetType().Name + ": " + ex.Message; }
                    if (!hlRun) fails++;
                    report.AppendLine($"[{(hlRun ? "PASS" : "FAIL")}] 高亮递归直接喂 Run：marked={hlN} {hlRunThrow}");
                }

                // 8) 其它爬树路径喂同一个 Run，都不能抛
                foreach (var path in new[] {
                    ("Run", (DependencyObject)run),
                })
                {
                    var item = path.Item1; var startNode = path.Item2;
                    if (startNode == null) continue;
                    bool ok = true; string th = "";
                    try
                    {
                        // Two capped walks from the same node, at 64 and 16 steps; a throw in
                        // either marks the entry failed.
                        DependencyObject dd2 = startNode; int hop = 0;
                        while (dd2 != null && hop++ < 64) dd2 = MainWindow.ParentOf(dd2);

                        dd2 = startNode; hop = 0;
                        while (dd2 != null && hop++ < 16) dd2 = MainWindow.ParentOf(dd2);
                    }
                    catch (Exception ex) { ok = false; th = ex.GetType().Name + ": " + ex.Message; }
                    if (!ok) fails++;
                    report.AppendLine($"[{(ok ? "PASS" : "FAIL")}] 其它爬树路径喂 {item} 不抛 {(th.Length > 0 ? th : "")}");
                }

                // The report file is written before the console output and the exit, so it exists
                // even when the run fails.
                File.WriteAllText(Path.Combine(outDir, "crash-guard-0.1.96.txt"), report.ToString(), new UTF8Encoding(true));
                Console.WriteLine(report.ToString());
                Console.WriteLine(fails == 0 ? "CRASH-GUARD-TEST => PASS" : $"CRASH-GUARD-TEST => FAIL({fails})");
                Environment.Exit(fails == 0 ? 0 : 1);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("crash guard test failed: " + ex.GetType().Name + " " + ex.Message);
                Environment.Exit(1);
            }
            return true;
        }

        // 视觉树上第一个真正的 Run
        private static Run FirstRun(DependencyObject root)
        {
            if (root is TextBlock tb)
            {
                foreach (var inl in tb.Inlines)
                {
                    if (inl is Run r) return r;
                    if (inl is Span sp) { var fr = FindInInlines(sp.Inlines); if (fr != null) return fr; }
                }
            }
            // Recursion follows the visual tree only, so Runs inside elements other than TextBlock
            // are not found.
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var fr = FirstRun(VisualTreeHelper.GetChild(root, i));
                if (fr != null) return fr;
            }
            return null;
        }
        /// <summary>
        /// Walks Span nesting to any depth and returns the first Run in inline order, or null when
        /// there is none.
        /// </summary>
        private static Run FindInInlines(System.Windows.Documents.InlineCollection inl)
        {
            foreach (var x in inl)
            {
                if (x is Run r) return r;
                if (x is Span s) { var fr = FindInInlines(s.Inlines); if (fr != null) return fr; }
            }
            return null;
        }

        /// <summary>
        /// These are the same argument helpers as the clipboard self test: whole-word
        /// case-insensitive match, and the value after the first match, or empty.
        /// </summary>
        private static bool HasArg(string[] a, string n) => a.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
        private static string ArgValue(string[] a, string n) { for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], n, StringComparison.OrdinalIgnoreCase)) return a[i + 1]; return ""; }
    }
}
