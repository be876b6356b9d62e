/*
 * Runs a command-line self-check of bubble colours. When its flag is present, it renders four
 * sample messages under a light and a dark theme, saves each as a PNG, and compares each bubble's
 * background and body colour with BubblePalette.For. It then checks text contrast for every
 * palette and confirms that changing the other-sender colours leaves a bubble's measured size
 * unchanged. Before building windows it sets a test identity, a fold flag and the theme on shared
 * app state, because bubble building reads them. Results go to selfcheck.txt and the console, and
 * the process exits with 0 if every check passed, otherwise 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

/// <summary>
/// 聊天气泡颜色用户可调（0.1.103）的自检入口。
///
/// 默认色只是 UiSettings 里各项颜色的回退；BubblePalette.For() 按
/// dark × mine/bot/other 六种场景给出底、边、正文、名字、时间、"AI 助手"标记、
/// 引用块底/字/竖线等颜色；气泡的布局（对齐、圆角、内边距）不受颜色设置影响。
///
/// 自检：TelveVo.exe --bubblecolor-preview [--out 目录]，输出目录里有：
///   - 截图（白天/暗夜 × 本人/他人/AI 助手/引用）
///   - selfcheck.txt：每个气泡的颜色核对、各配色的对比度、"只换颜色不改布局"的尺寸对比
/// 这个入口是测试用的，正常启动不会碰它。
/// </summary>
public static class BubbleColorPreview
{
    private const int MeId = 900100;            // 随便凑的占位 id，不是真人账号

    /// <summary>
    /// When the flag is present, the method ends the process through Environment.Exit, whether the
    /// checks succeed or an exception occurs.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--bubblecolor-preview")) return false;       // 没带参数 → 继续正常启动程序
        var outDir = ArgValue(args, "--out");
        // Counts every failed check across all three phases; the verdict is PASS only at zero.
        int failures = 0;
        try
        {
            if (string.IsNullOrWhiteSpace(outDir))
                outDir = @"D:\示例\verify\bubblecolor-0.1.103\out";
            Directory.CreateDirectory(outDir);
            var report = new StringBuilder();

            // 本人身份：自己发的气泡才是本人场景
            App.Api.SetMeForTest(new UserDto { Id = MeId, Username = "me", DisplayName = "我" });
            // 把折叠状态钉死，否则两种配色的截图会因为折叠状态不一样而对不上号
            MainWindow.CardFoldAllExpandedForTest = true;

            // The tag names the output file and the report entry. Only the first message uses
            // MeId, so CheckBubble classifies it as "mine"; the quote sample is classified as
            // "other" and differs only in carrying reply fields.
            var msgs = new (string tag, MessageDto msg)[]
            {
                ("mine",  MakeMsg(1, MeId, "我", false, "这是我发的消息：**加粗**、@小燕 都在里面。", false)),
                ("other", MakeMsg(2, 76,   "阿文", false, "这是对方发的消息：**加粗**、@小燕 都在里面。", false)),
                ("bot",   MakeMsg(3, 159, "演示-助手", true, "机器人发的消息：方案 PDF 已生成，请查收。", false)),
                ("quote", MakeMsg(4, 76,  "阿文", false, "收到，我下午回访。", true)),
            };

            // ── 第一段：渲染每条气泡、落截图、核对颜色
            foreach (var dark in new[] { false, true })
            {
                // The theme is set before the window is constructed, and each theme gets a new
                // window.
                App.Ui.Theme = dark ? "ink" : "sunny";
                // 每种配色新建一扇窗口渲染
                var host = new MainWindow(true);
                foreach (var (tag, msg) in msgs)
                {
                    var bubble = host.BuildBubbleForTest(msg);
                    var frame = Wrap(bubble, dark);                 // 外壳留一圈底，气泡自己那个圆角一眼看得出来
                    var file = Path.Combine(outDir, $"bubble-{tag}-{(dark ? "dark" : "light")}.png");
                    RenderPng(frame, file);
                    report.AppendLine($"[IMG] {file}");

                    // One failure is counted per bubble, whether the background or the body colour
                    // mismatched.
                    var (ok, why) = CheckBubble(bubble, msg, dark);
                    failures += ok ? 0 : 1;
                    report.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {tag}/{(dark ? "dark" : "light")} {why}");
                }
            }

            // ── 第二段：配色对比度（可读性）
            static int ContrastChk(StringBuilder r, string tag, Color fg, Color bg, double min)
            {
                // Returns 1 on failure so the caller can add it to the count. Body text must reach
                // 4.5:1 and every other text colour 3.0:1, always measured against the bubble
                // background.
                var cr = BubblePalette.Contrast(fg, bg);
                var ok = cr >= min;
                r.AppendLine($"[{(ok ? "PASS" : "FAIL")}] 对比度 {tag}: {cr:0.00}:1（要求 ≥{min:0.0}:1）");
                return ok ? 0 : 1;
            }
            foreach (var dark in new[] { false, true })
                foreach (var k in new[] { "mine", "other", "bot" })
                {
                    // "other" passes false for both flags. Three kinds × two themes × six checks
                    // gives 36 contrast checks.
                    var p = BubblePalette.For(k == "mine", k == "bot", dark);
                    failures += ContrastChk(report, $"{k}/{(dark ? "dark" : "light")} 正文", p.Body, p.Bg, 4.5);
                    failures += ContrastChk(report, $"{k}/{(dark ? "dark" : "light")} @我", p.AtMe, p.Bg, 3.0);
                    failures += ContrastChk(report, $"{k}/{(dark ? "dark" : "light")} @别人", p.AtOther, p.Bg, 3.0);
                    failures += ContrastChk(report, $"{k}/{(dark ? "dark" : "light")} 链接", p.Link, p.Bg, 3.0);
                    failures += ContrastChk(report, $"{k}/{(dark ? "dark" : "light")} 引用", p.QuoteFg, p.Bg, 3.0);
                    failures += ContrastChk(report, $"{k}/{(dark ? "dark" : "light")} 名字", p.Name, p.Bg, 3.0);
                }

            // ── 第三段："只换底色和字色、不变布局"
            //    换色前后各建一扇窗、各测一次同一条气泡在 836 宽视口里的尺寸，两者应一致
            App.Ui.Theme = "sunny";
            // Built under the light theme, because the overrides below change only the light-theme
            // keys for other senders.
            var hostNow = new MainWindow(true);
            var sample = msgs[1].msg;
            var before = Measure(hostNow.BuildBubbleForTest(sample));
            // A new window is built after the override, so the after-measurement reads the changed
            // settings.
            App.Ui.BubbleOtherBg = "#F0F1F3";                               // 换一套完全不同的底色
            App.Ui.BubbleOtherText = "#22303C";
            var after = Measure(new MainWindow(true).BuildBubbleForTest(sample));
            // Setting these back to null makes For fall back to the defaults for any code that
            // runs later.
            App.Ui.BubbleOtherBg = null; App.Ui.BubbleOtherText = null;     // 别污染下游自检

            // Uses a 0.5 DIP tolerance: for example, widths of 400.2 and 400.6 still count as
            // equal.
            var same = Math.Abs(before.W - after.W) < 0.5 && Math.Abs(before.H - after.H) < 0.5;
            failures += same ? 0 : 1;
            report.AppendLine($"[{(same ? "PASS" : "FAIL")}] 只换颜色不改布局：默认 {before.W:0.#}x{before.H:0.#} vs 旧灰底 {after.W:0.#}x{after.H:0.#}");

            // Written as UTF-8 with a byte-order mark, unlike the console output.
            File.WriteAllText(Path.Combine(outDir, "selfcheck.txt"), report.ToString(), new UTF8Encoding(true));
            Console.WriteLine(report.ToString());
            var verdict = failures == 0 ? "BUBBLECOLOR-TEST => PASS" : $"BUBBLECOLOR-TEST => FAIL({failures})";
            Console.WriteLine(verdict);
            Environment.Exit(failures == 0 ? 0 : 1);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("bubblecolor preview failed: " + e.GetType().Name + " " + e.Message);
            Environment.Exit(1);
        }
        return true;
    }

    /// <summary>
    /// Every sample uses one fixed conversation id and a 10:00 timestamp today. Reply samples get a
    /// reply id, name and summary; other samples get id 0 and nulls.
    /// </summary>
    private static MessageDto MakeMsg(long id, int senderId, string senderName, bool bot, string text, bool reply)
        => new()
        {
            Id = id, ConversationId = 999904, SenderUserId = senderId, SenderName = senderName,
            SenderIsBot = bot, Kind = MessageKind.Text, Content = text,
            CreatedAt = DateTime.Today.AddHours(10), ReplyToId = reply ? 123 : 0,
            ReplyToName = reply ? "小燕" : null,
            ReplyToSummary = reply ? "上次沟通：客户想加拍两套，已确认。" : null,
        };

    private static Border Wrap(UIElement bubble, bool dark)
    {
        // An 18-unit padding in a 760-wide frame with a theme-matched background leaves a margin
        // around the bubble's rounded corners.
        var host = new Border { Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#1B222B" : "#FFFFFF")), Padding = new Thickness(18), Width = 760 };
        host.Child = bubble;
        return host;
    }

    // 在 760 宽里排版，等渲染优先级的调度跑完后再画进位图、存成 PNG。
    private static void RenderPng(UIElement host, string path)
    {
        host.Measure(new Size(760, double.PositiveInfinity));
        // Height is rounded up and kept at least 60 pixels: a desired height of 143.2 gives a
        // 144-pixel bitmap.
        var h = Math.Max(60, Math.Ceiling(host.DesiredSize.Height));
        host.Arrange(new Rect(0, 0, 760, h));
        host.UpdateLayout();
        // The empty delegate at Render priority returns only after queued work of higher priority
        // has run, so bindings and layout settle before capture.
        host.Dispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.Render);
        // At 96 DPI, one bitmap pixel equals one layout unit, so the 760 width matches the
        // arranged size.
        var rtb = new RenderTargetBitmap(760, (int)h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(host);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        png.Save(fs);
    }

    // 气泡的颜色与期望用 For 的返回值去比——
    // 不在这里再抄一份期望表（两份表一旦不一致还检查不出来）。
    private static (bool ok, string why) CheckBubble(UIElement el, MessageDto msg, bool dark)
    {
        // Takes the first Border in depth-first order whose AutomationId is "MsgBubble". A
        // background that is not a solid brush reads as Transparent, so the comparison fails.
        var bubble = FindByAutomationId<Border>(el, "MsgBubble");
        if (bubble is null) return (false, "找不到 MsgBubble");

        var bg = (bubble.Background as SolidColorBrush)?.Color ?? Colors.Transparent;
        // Mirrors the sample setup: sender MeId is "mine", otherwise the bot flag decides.
        var kind = msg.SenderUserId == MeId ? "mine" : (msg.SenderIsBot ? "bot" : "other");
        var p = BubblePalette.For(kind == "mine", kind == "bot", dark);

        // 底色和正文色都要落到各自那套
        var okBg = Close(bg, p.Bg);
        var okBody = true; string bodyWhy = "";
        // If no RichTextBox exists, the body check passes and only the background decides the
        // result.
        var body = FindAll<RichTextBox>(bubble).FirstOrDefault();      // 纯文本气泡：RichTextBox = 正文区
        if (body is not null)
        {
            var fg = (body.Foreground as SolidColorBrush)?.Color ?? Colors.Transparent;
            okBody = Close(fg, p.Body);
            bodyWhy = " 正文=" + HexOf(fg) + " 期望=" + HexOf(p.Body);
        }
        return (okBg && okBody, $"底={HexOf(bg)} 期望={HexOf(p.Bg)}{bodyWhy}");
    }

    // 把被测元素放进 836 宽的视口里排版，返回它的实际尺寸。
    private static (double W, double H) Measure(UIElement el)
    {
        // Returns DesiredSize after layout in an 836-wide host with unbounded height.
        var host = new Border { Child = el, Width = 836 };
        host.Measure(new Size(836, double.PositiveInfinity));
        host.Arrange(new Rect(0, 0, 836, host.DesiredSize.Height));
        host.UpdateLayout();
        return (host.DesiredSize.Width, host.DesiredSize.Height);
    }

    private static readonly System.Windows.Media.ColorConverter Cc = new();
    private static string HexOf(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    /// <summary>
    /// Compares red, green and blue exactly and ignores alpha.
    /// </summary>
    private static bool Close(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B;

    private static T? FindByAutomationId<T>(DependencyObject root, string id) where T : DependencyObject
    {
        foreach (var d in FindAll<T>(root))
            if (AutomationProperties.GetAutomationId(d) == id) return d;
        return null;
    }

    /// <summary>
    /// Walks the visual tree depth-first, parent before children, and includes nested matches. Only
    /// elements already in the visual tree are found, which is why callers run layout first.
    /// </summary>
    private static List<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        var result = new List<T>();
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) result.Add(t);
            result.AddRange(FindAll<T>(child));
        }
        return result;
    }
    private static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Stops one element early, so a flag in last position has no value and yields "", which sends
    /// the caller to its default output directory.
    /// </summary>
    private static string ArgValue(string[] a, string name)
    {
        for (var i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
