/*
 * A hidden command-line self-check for the multiselect card: it builds sample cards through
 * MainWindow, lays them out off-screen and inspects their checkboxes, then calls
 * ComputeStatusForSlot directly to check the missing, empty and filled results. Each assertion
 * goes through Chk, which adds a PASS or FAIL line to one shared StringBuilder and adds to a
 * failure count. Two cards are also saved as PNG files for a person to look at. The report is
 * written to selfcheck.txt and to the console, and the process then exits with code 0 only when
 * nothing failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Shared;

namespace TelveVo.Client.Services
{
    /// <summary>
    /// 卡片 · 允许多选（multiselect）预览自检。由隐藏启动参数 --cardmultiselect-preview 触发。
    ///
    /// 它直接用 MainWindow.BuildCardStandalone / ComputeStatusForSlot 渲染，
    /// 把不同选项数与上限下的控件树渲染成 PNG 供人工核对；下面的断言落到 selfcheck.txt。
    /// </summary>
    public static class CardMultiSelectPreview
    {
        /// <summary>
        /// Matched case-insensitively by HasArg, so any capitalisation of the flag triggers the
        /// preview.
        /// </summary>
        private const string Flag = "--cardmultiselect-preview";

        // ── 测试卡组选项 ──
        private static readonly string[] AGroup =
        {
            "小清新", "潮童风", "运动风", "小绅士·小淑女", "职业主题",
            "东方古风", "主题创意", "自然外景", "高定场景",
        };
        private static readonly string[] CGroup = { "保留童真", "突出五官", "增加可爱感", "强化主题角色", "打造高级感" };
        private static readonly string[] DGroup =
        {
            "宝宝表情自然", "突出宝宝主角感", "增强亲子互动",
            "家庭氛围温暖", "整体色彩协调", "打造艺术质感",
        };

        /// <summary>
        /// Returns false when the flag is absent, so normal startup goes on. Otherwise it runs
        /// every check and ends the process itself, with exit code 0 on success and 1 on any failed
        /// check or exception.
        /// </summary>
        public static bool HandleCommandLine(string[] args)
        {
            if (!HasArg(args, Flag)) return false;
            var outDir = ArgValue(args, "--out");
            try
            {
                // Installed before any card is built, so the card-building calls below use a
                // MainWindow(true) host.
                MainWindow.CardHostFactory = () => new MainWindow(true);
                // Without a usable --out value the report and images go to a fixed default
                // directory, which is created if it is missing.
                if (string.IsNullOrWhiteSpace(outDir))
                    outDir = @"D:\demo\verify\multiselect-0.1.107\out";
                Directory.CreateDirectory(outDir);

                var probe = new StringBuilder();
                // Counts failed checks; Chk returns 1 for each failure.
                int f = 0;

                // ── ① multiselect 卡（9 选项）· 不设上限 ──
                UIElement cardA = MainWindow.BuildCardStandalone(
                    MakeCard("💄 化妆客情 · 测试",
                        new CardInput { Key = "babyStyle", Label = "2、宝宝妆容风格", InputType = "multiselect",
                                        Options = AGroup.ToList(), Value = "小清新、运动风", Source = "auto" },
                        maxSelected: 0),
                    null);
                Prepare(cardA);
                var allA = FindAll<CheckBox>(cardA);
                f += Chk(probe, "9 选项 ⇒ 9 个勾选框", allA.Count == 9);
                // FindAll walks the tree depth-first in child order, so this compares the
                // on-screen order of the boxes with the option list.
                f += Chk(probe, "选项文字逐个一致", allA.Select(b => b.Content?.ToString()).SequenceEqual(AGroup));
                // The Count > 2 test comes before the indexing, so a short list fails the check
                // instead of throwing. Indexes 0 and 2 are the two prefilled options.
                f += Chk(probe, "预填「小清新、运动风」⇒ 勾中 2 个",
                    allA.Count(b => b.IsChecked == true) == 2 &&
                    allA.Count > 2 && allA[0].IsChecked == true && allA[2].IsChecked == true);
                f += Chk(probe, "9 选项 ⇒ 两列布局（父级是 Grid）",
                    allA.All(b => b.Parent is Grid));
                RenderPng(cardA, Path.Combine(outDir, "multiselect-9-options.png"));

                // ── ② 上限 3 示例：选满后未选项全部置灰 ──
                UIElement cardC = MainWindow.BuildCardStandalone(
                    MakeCard("💄 化妆客情 · 上限示例",
                        new CardInput { Key = "focus", Label = "4、画面重点", InputType = "multiselect",
                                        Options = DGroup.ToList(), Source = "auto" },
                        maxSelected: 3),
                    null);
                // The card must be laid out before FindAll can see the template-generated
                // CheckBoxes in the visual tree.
                Prepare(cardC);
                var allC = FindAll<CheckBox>(cardC);
                f += Chk(probe, "上限卡渲染 6 个勾选框", allC.Count == 6);
                // If fewer than three boxes were rendered, this indexing throws and the catch
                // exits with code 1.
                for (int i = 0; i < 3; i++) allC[i].IsChecked = true;     // 选满上限
                f += Chk(probe, "选满 3 项 ⇒ 其余未选项全部置灰",
                    allC.Skip(3).All(b => !b.IsEnabled) && allC.Take(3).All(b => b.IsEnabled));
                f += Chk(probe, "标签行有「最多选 3 项」提示",
                    FindAll<TextBlock>(cardC).Any(t => (t.Text ?? "").Contains("最多选 3 项")));
                allC[0].IsChecked = false;                                 // 取消一项 ⇒ 置灰立刻解除
                f += Chk(probe, "取消一项 ⇒ 未选项立刻恢复可点", allC.All(b => b.IsEnabled));
                RenderPng(cardC, Path.Combine(outDir, "multiselect-max3.png"));

                // ── ③ 攒结果：没碰 ⇒ missing；碰了 ⇒ empty；勾了 ⇒ 按 options 顺序拼顿号串 ──
                MainWindow.CardHostFactory();
                // Built from fresh, unrendered checkboxes, so this tests status computation apart
                // from any card layout.
                var slot = new MainWindow.FillSlot
                {
                    Key = "babyStyle", Label = "2、宝宝妆容风格",
                    InputType = "multiselect", Source = "auto", Checks = MakeChecks(AGroup.ToList()),
                };
                MainWindow.ComputeStatusForSlot(slot, out var d1, out var s1, out var v1);
                f += Chk(probe, "没碰过 ⇒ status=missing、source=auto、值空", d1 == "missing" && s1 == "auto" && v1 == "");

                slot.Touched = true;
                MainWindow.ComputeStatusForSlot(slot, out var d2, out var s2, out var v2);
                f += Chk(probe, "碰过但没勾 ⇒ status=empty、source=human、值空", d2 == "empty" && s2 == "human" && v2 == "");

                // 乱序勾选再核
                slot.Checks[2].IsChecked = true;        // 运动风
                slot.Checks[0].IsChecked = true;        // 小清新
                MainWindow.ComputeStatusForSlot(slot, out var d3, out var s3, out var v3);
                f += Chk(probe, "勾选值按 options 顺序拼顿号串", v3 == "小清新、运动风");
                f += Chk(probe, "勾了就 status=filled、source=human", d3 == "filled" && s3 == "human");
                // Catches a value that was serialised as an array or object instead of a plain
                // joined string.
                f += Chk(probe, "值是 string（不是数组/JSON）", !v3.Contains('[') && !v3.Contains('{'));

                probe.AppendLine($"[INFO] missing={d1}|{s1}|{v1}");
                probe.AppendLine($"[INFO] empty={d2}|{s2}|{v2}");
                probe.AppendLine($"[INFO] filled={d3}|{s3}|{v3}");

                // UTF8Encoding(true) writes a byte-order mark, so editors that guess the encoding
                // show the Chinese text correctly.
                File.WriteAllText(Path.Combine(outDir, "selfcheck.txt"), probe.ToString(), new UTF8Encoding(true));
                Console.WriteLine(probe.ToString());
                Console.WriteLine(f == 0 ? "CARDMULTISELECT-TEST => PASS" : $"CARDMULTISELECT-TEST => FAIL({f})");
                Environment.Exit(f == 0 ? 0 : 1);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cardmultiselect preview failed: " + ex);
                Environment.Exit(1);
            }
            return true;
        }

        /// <summary>
        /// Copies the given input into a fresh CardInput and sets MaxSelected on it; card A passes
        /// 0. The Options list is copied with ToList, so the card does not share a list with the
        /// caller.
        /// </summary>
        private static CardPayload MakeCard(string title, CardInput input, int maxSelected) =>
            new CardPayload
            {
                Title = title,
                Elements = new List<CardElement>
                {
                    new CardElement { Type = "multiselect", Text = input.Label,
                                      Input = new CardInput
                                      {
                                          Key = input.Key, Label = input.Label, InputType = "multiselect",
                                          Options = input.Options.ToList(), Value = input.Value,
                                          Source = input.Source, MaxSelected = maxSelected,
                                      } },
                    // 夹一段单行 input，证明 multiselect 和 input 互不串扰
                    new CardElement { Type = "input", Text = "3、宝宝妆发",
                                      Input = new CardInput { Key = "hairKey", Label = "3、宝宝妆发", InputType = "text" } },
                    new CardElement { Type = "submit", Text = "提交给机器人", SubmitId = "cardtest" },
                },
            };

        /// <summary>
        /// Each box starts unchecked and is never added to a visual tree; ComputeStatusForSlot
        /// reads only their IsChecked values.
        /// </summary>
        private static List<CheckBox> MakeChecks(List<string> options)
        {
            var list = new List<CheckBox>();
            foreach (var o in options)
                list.Add(new CheckBox { Content = o, IsChecked = false });
            return list;
        }

        /// <summary>
        /// Returns 0 on pass and 1 on fail, so the caller can add the results up into the failure
        /// count.
        /// </summary>
        private static int Chk(StringBuilder r, string name, bool ok)
        {
            r.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {name}");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// 量一次再摆一次。DesiredSize 是内容撑出来的自然高度，必须在摆前量。
        /// </summary>
        private static void Prepare(UIElement el, double width = 760)
        {
            el.Measure(new Size(width, double.PositiveInfinity));
            // Rounded up and kept to at least 60. For example, a desired height of 431.2 gives an
            // arranged height of 432, and an empty card still gets 60.
            var h = Math.Max(60, Math.Ceiling(el.DesiredSize.Height));
            el.Arrange(new Rect(0, 0, width, h));
            el.UpdateLayout();
        }

        /// <summary>控件必须先量好摆好才能渲染。</summary>
        private static void RenderPng(UIElement el, string path, double width = 760)
        {
            // The white border gives the PNG an opaque background. Its 20-unit padding comes out
            // of the 760 width, which leaves 720 for the card.
            var host = new Border { Background = Brushes.White, Padding = new Thickness(20), Child = el };
            host.Measure(new Size(width, double.PositiveInfinity));
            var h = Math.Max(60, Math.Ceiling(host.DesiredSize.Height));
            host.Arrange(new Rect(0, 0, width, h));
            host.UpdateLayout();
            // An empty call at Render priority waits until the dispatcher has run the work queued
            // at higher priority, so the bitmap captures the finished layout.
            host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // At 96 DPI one device-independent unit is one pixel; h is already whole, so the cast
            // does not lose any height.
            var rtb = new RenderTargetBitmap((int)width, (int)h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(host);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var fs = File.Create(path);
            enc.Save(fs);
        }

        /// <summary>
        /// Searches the visual tree depth-first, in child order, and never includes root itself.
        /// Matches nested inside a match are also collected.
        /// </summary>
        private static List<T> FindAll<T>(DependencyObject root) where T : DependencyObject
        {
            var list = new List<T>();
            var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (c is T t) list.Add(t);
                list.AddRange(FindAll<T>(c));
            }
            return list;
        }

        private static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        private static string ArgValue(string[] a, string name)
        {
            // Stops one before the end, so a trailing "--out" with no value after it returns the
            // empty string.
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return "";
        }
    }
}
