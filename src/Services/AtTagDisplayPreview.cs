/*
 * Runs a self-check when the process is started with --attag-preview. It renders one sample
 * message that holds an <at> tag through MainWindow's test hooks, first with the flag off and then
 * on. It then drives a real MainWindow to its reply strip and reads text from a built
 * search-result row. Each check adds a PASS/FAIL line to a shared report and increments a failure
 * counter held by the local Check function. Results go to a UTF-8 text report, stdout and a
 * side-by-side PNG, and the process exit code is 0 only when no check failed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

/// <summary>0.1.109（员工侧）验收预览：--attag-preview。
/// 对比「搜索结果行 / 回复引用条」在改前、改后是否把 `&lt;at user_id="…"&gt;名字&lt;/at&gt;` 原文露给用户：
/// 改前/改后的文字经 MainWindow 的 SearchRowTextForTest / ReplyPreviewTextForTest 取得；
/// 再用 BuildSearchResultRowForTest 建的**同款真布局控件**（ListBoxItem + TextBlock）取文字核实，最后写报告与对照 PNG。</summary>
public static class AtTagDisplayPreview
{
    /// <summary>
    /// Returns false when the flag is absent, so normal startup continues. Otherwise it ends the
    /// process through Environment.Exit, so neither return true is reached in practice.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--attag-preview")) return false;
        string outDir = ArgValue(args, "--out");
        // ArgValue returns "" when --out is absent or is the last argument, so both cases fall
        // back to an attag-preview folder under the temp path.
        if (string.IsNullOrWhiteSpace(outDir)) outDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "attag-preview");
        System.IO.Directory.CreateDirectory(outDir);
        var report = new System.Text.StringBuilder();
        int fails = 0;

        // Captures report and fails, so every check shares one counter. The optional extra text
        // follows an arrow on the same report line.
        void Check(bool cond, string label, string? extra = null)
        {
            if (!cond) fails++;
            report.AppendLine("[" + (cond ? "PASS" : "FAIL") + "] " + label + (extra == null ? "" : "　→ " + extra));
        }

        try
        {
            report.AppendLine("=== 0.1.109 搜索结果行 / 回复引用条 <at> 归一化 自检 ===");
            report.AppendLine("时间：" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // The content starts with an at tag wrapping a name. The S2/R2/R4 checks expect that
            // name to come out as "@" plus the name.
            var sample = new MessageDto
            {
                Id = 9720, ConversationId = 9, SenderUserId = 20, SenderName = "示例店-阿青", Kind = MessageKind.Text,
                Content = "<at user_id=\"ou_51d8bbbbccccdddd\">阿禾</at> 今日待导片 6 位客户（待套版 4 / 已套版 2）",
                CreatedAt = System.DateTime.Now,
            };
            // With false, S1 and R1 pass only when the raw tag is still present. This proves the
            // flag actually changes the output rather than both paths being identical.
            string oldSearch = MainWindow.SearchRowTextForTest(sample, false);
            string oldReply = MainWindow.ReplyPreviewTextForTest(sample, false);
            Check(oldSearch.Contains("<at "), "S1 改前（0.1.108 表达式）：搜索结果行会露出 <at …> 原文", Snip(oldSearch));
            Check(oldReply.Contains("<at "), "R1 改前（0.1.108 表达式）：回复引用条会露出 <at …> 原文", Snip(oldReply));

            string newSearch = MainWindow.SearchRowTextForTest(sample, true);
            string newReply = MainWindow.ReplyPreviewTextForTest(sample, true);
            Check(!newSearch.Contains("<at ") && newSearch.Contains("@阿禾"), "S2 改后：搜索结果行显示 @阿禾、无标签原文", Snip(newSearch));
            Check(!newReply.Contains("<at ") && newReply.Contains("@阿禾"), "R2 改后：回复引用条显示 @阿禾、无标签原文", Snip(newReply));

            // R3/R4：产品路径——真 MainWindow 设 ReplyTo(at 消息) 后真 ReplyStrip
            var win = new MainWindow(true);
            // Goes through the window's own reply path, then reads back visibility and the strip
            // text that the product shows.
            win.SetReplyToForTest(sample);
            Check(win.ReplyStripVisible, "R3 产品路径：ReplyStrip 已显示", null);
            Check(!win.ReplyPreviewTextActual.Contains("<at ") && win.ReplyPreviewTextActual.Contains("@阿禾"),
                "R4 产品路径：引用条正文=@阿禾", Snip(win.ReplyPreviewTextActual));

            // S3：建**同款**真布局（搜索结果行 Item）→放进 ListBoxItem 测文字
            var item = win.BuildSearchResultRowForTest(sample, "阿禾");
            // Measures at 700 wide with unbounded height, then arranges at a height of at least
            // 40. The row is therefore laid out as in a 700-pixel list before its text is
            // collected.
            item.Measure(new Size(700, double.PositiveInfinity));
            item.Arrange(new Rect(0, 0, 700, Math.Max(40, item.DesiredSize.Height)));
            item.UpdateLayout();
            string itemText = CollectText(item);
            // Only the bare name is required here, so the row passes whether or not it prefixes an
            // @.
            Check(!itemText.Contains("<at ") && itemText.Contains("阿禾"), "S3 产品路径：搜索结果行控件树里没有 <at 原文、显示阿禾", Snip(itemText));

            string png = System.IO.Path.Combine(outDir, "attag-before-after.png");
            // The same ListBoxItem that was measured is added to the image panel, so the picture
            // shows the control the S3 check read.
            RenderComparison(png, oldSearch, newSearch, item, oldReply, newReply);
            // A file of 2000 bytes or less counts as a failure, not just a missing file.
            Check(System.IO.File.Exists(png) && new System.IO.FileInfo(png).Length > 2000, "P1 对照 PNG 已生成", png);
            string reportPath = System.IO.Path.Combine(outDir, "attag-preview-0.1.109.txt");
            // The PNG is rendered before this write, so the P1 result is already in the report
            // text.
            System.IO.File.WriteAllText(reportPath, report.ToString(), new System.Text.UTF8Encoding(true));
            // 写文件之后、Exit 之前，把 report 正文也打到 stdout。
            try { System.Console.WriteLine(report.ToString()); } catch { }
            // The verdict is written last, both to stdout and appended to the file, so it is
            // always the final report line.
            string verdict = fails == 0 ? "ATTAG-PREVIEW => PASS" : "ATTAG-PREVIEW => FAIL(" + fails + ")";
            try { System.Console.WriteLine(verdict); } catch { }
            System.IO.File.AppendAllText(reportPath, verdict + Environment.NewLine, new System.Text.UTF8Encoding(true));
            Environment.Exit(fails == 0 ? 0 : 1);
            return true;
        }
        catch (Exception ex)
        {
            // A crash before the report is written leaves only this stderr line and exit code 1.
            try { System.Console.Error.WriteLine("attag preview crashed: " + ex); } catch { }
            Environment.Exit(1);
            return true;
        }
    }

    /// <summary>
    /// Stacks two sections, each a two-column grid with the flag-off text in grey on the left. The
    /// search section's right column holds the real row control, while the reply section uses a
    /// plain TextBlock of newReply.
    /// </summary>
    private static void RenderComparison(string pngPath, string oldSearch, string newSearch,
                                         ListBoxItem actualRow, string oldReply, string newReply)
    {
        var root = new StackPanel { Width = 760, Background = Brushes.White, Margin = new Thickness(16) };
        root.Children.Add(Title("0.1.109　搜索结果行 / 回复引用条：<at …> 归一化 改前/改后对照", 16));

        root.Children.Add(Title("① 搜索结果行", 14));
        var searchRow = new Grid();
        searchRow.ColumnDefinitions.Add(new ColumnDefinition());
        searchRow.ColumnDefinitions.Add(new ColumnDefinition());
        var sOld = new Border { Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = "改前（0.1.108）：\n" + oldSearch, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brushes.DimGray } };
        var sStack = new StackPanel();
        sStack.Children.Add(new TextBlock { Text = "改后（0.1.109，产品真控件）：", FontSize = 13, Foreground = Brushes.Green });
        sStack.Children.Add(actualRow);
        var sNew = new Border { Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10), BorderBrush = Brushes.Green, BorderThickness = new Thickness(1), Child = sStack };
        Grid.SetColumn(sOld, 0); Grid.SetColumn(sNew, 1);
        searchRow.Children.Add(sOld); searchRow.Children.Add(sNew);
        root.Children.Add(searchRow);

        root.Children.Add(Title("② 回复引用条", 14));
        var replyRow = new Grid();
        replyRow.ColumnDefinitions.Add(new ColumnDefinition());
        replyRow.ColumnDefinitions.Add(new ColumnDefinition());
        var rOld = new Border { Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = "改前（0.1.108）：\n" + oldReply, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brushes.DimGray } };
        var rNew = new Border { Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10), BorderBrush = Brushes.Green, BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = "改后（0.1.109）：\n" + newReply, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brushes.Green } };
        Grid.SetColumn(rOld, 0); Grid.SetColumn(rNew, 1);
        replyRow.Children.Add(rOld); replyRow.Children.Add(rNew);
        root.Children.Add(replyRow);

        int width = 760;
        root.Measure(new Size(width, double.PositiveInfinity));
        // Height is at least 200 even if the panel measures shorter.
        double h = Math.Max(200, root.DesiredSize.Height);
        root.Arrange(new Rect(0, 0, width, h));
        root.UpdateLayout();
        // At 96 DPI one layout unit is one pixel. For example, a panel 760×300 gives a 792×332
        // image with a 16-pixel white border, and a fractional height is truncated by the int
        // cast.
        var target = new RenderTargetBitmap(width + 32, (int)h + 32, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var ctx = dv.RenderOpen())
        {
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, target.Width, target.Height));
            // The panel is never shown in a window, so the VisualBrush paints it from the
            // Measure/Arrange pass above. Without that pass there would be nothing laid out to
            // draw.
            ctx.DrawRectangle(new VisualBrush(root), null, new Rect(16, 16, width, h));
        }
        target.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(target));
        // The using declaration disposes the stream at method end, after Save has written to it.
        using var fs = System.IO.File.Create(pngPath);
        enc.Save(fs);
    }

    private static TextBlock Title(string text, double size = 16) => new()
    {
        Text = text, FontSize = size, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 6), Foreground = Brushes.Black
    };

    /// <summary>
    /// Strings over 70 characters keep their first 70 plus an ellipsis. For example, an
    /// 80-character string becomes 71 characters.
    /// </summary>
    private static string Snip(string s) => s.Length > 70 ? s.Substring(0, 70) + "…" : s;

    /// <summary>拼控件树文字：TextBlock.Text + 其中各 Run.Text。</summary>
    private static string CollectText(DependencyObject root)
    {
        var sb = new System.Text.StringBuilder();
        // Any exception during the walk is swallowed, and whatever text was gathered up to that
        // point is returned.
        try { Walk(root, sb); } catch { }
        return sb.ToString();
    }
    /// <summary>
    /// For each TextBlock it appends Text, then each Run's text, then a newline, so the same words
    /// can appear twice. The Contains checks tolerate that. Logical children that are plain strings
    /// are neither TextBlock nor DependencyObject, so they add nothing.
    /// </summary>
    private static void Walk(object? node, System.Text.StringBuilder sb)
    {
        if (node == null) return;
        if (node is System.Windows.Controls.TextBlock tb)
        {
            if (!string.IsNullOrEmpty(tb.Text)) sb.Append(tb.Text);
            foreach (var inline in tb.Inlines)
                if (inline is System.Windows.Documents.Run run) sb.Append(run.Text);
            sb.Append('\n');
        }
        if (node is DependencyObject d)
            try { foreach (var c in LogicalTreeHelper.GetChildren(d)) Walk(c, sb); } catch { }
    }
    /// <summary>
    /// Matches whole arguments only, ignoring case.
    /// </summary>
    private static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    private static string ArgValue(string[] a, string name)
    {
        // Stops one short of the end so a flag always has a following value. The first match wins.
        for (int i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
