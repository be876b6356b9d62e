/*
 * Runs a command-line self-check that builds two sample cards through MainWindow, one with table
 * column widths and one without, renders each to a PNG, and inspects the built visual trees. The
 * checks cover column proportions, header font size and cell borders, and whether `**` markup
 * became bold runs. Every check appends PASS/FAIL lines to a shared log and returns its failure
 * count, which is summed into the process exit code. Rendering must happen before the tree
 * searches, because layout is what builds the visual children they walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

// 0.1.94 表格/加粗 自检 · 证据模式
// 用法：TelveVo.exe --cardtable-preview --out <目录>
public static class CardTablePreview
{
    /// <summary>
    /// Returns false when the flag is absent, so normal startup can continue. When the flag is
    /// present, the process ends through Environment.Exit with code 0 on success and 1 on failure
    /// or exception.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--cardtable-preview")) return false;
        // Yields an empty string when `--out` is missing or is the last argument, which then
        // triggers the fallback directory below.
        var outDir = ArgValue(args, "--out");
        try
        {
            // 在真实的主窗口上构建这一块卡片
            MainWindow.CardHostFactory = () => new MainWindow(true);
            if (string.IsNullOrWhiteSpace(outDir))
                outDir = @"D:\示例工作区\verify\cardtable094-20261018\out";
            Directory.CreateDirectory(outDir);
            var log = new System.Text.StringBuilder();
            // Each Check method returns how many of its assertions failed, so this is a count of
            // failed assertions, not of failed tables.
            int fails = 0;

            // ① 新代码：带列宽的卡片 —— 这才是 0.1.94 智能体应该发出来的东西
            var newEl = MainWindow.BuildCardStandalone(BuildCard(withWidths: true), null);
            var newImg = Path.Combine(outDir, "card-with-widths-0.1.94.png");
            Render(newEl, newImg, out var nw, out var nh);
            log.AppendLine($"[NEW] png={newImg} size={nw}x{nh}");
            // Called after Render, so the card has been measured and arranged and its visual tree
            // exists. Grids come back in depth-first order, which puts the two-column table first.
            var newGrids = TableGrids(newEl);
            log.AppendLine($"[INFO] NEW 表格 Grid={newGrids.Count}（" +
                           string.Join(",", newGrids.Select(g => $"{g.ColumnDefinitions.Count}列x{g.RowDefinitions.Count}行")) + "）");

            if (newGrids.Count >= 2)
            {
                // A 25:75 split on a two-column table is the proof that the supplied widths were
                // applied.
                fails += CheckWidths(log, "NEW-2列", newGrids[0], new[] { 25.0, 75.0 });
                fails += CheckWidths(log, "NEW-4列", newGrids[1], new[] { 25.0, 25.0, 25.0, 25.0 });
            }
            else { log.AppendLine("[FAIL] 没找到两个表格 Grid，实际=" + newGrids.Count); fails++; }
            // Only the first table is checked for header size and borders. FirstOrDefault passes
            // null when no grid was found, which counts as one failure.
            fails += CheckHeaderAndLines(log, "NEW", newGrids.FirstOrDefault());
            fails += CheckBold(log, "NEW", newEl);

            // ② 对照：不带列宽（等价于“智能体没传列宽”）
            var oldEl = MainWindow.BuildCardStandalone(BuildCard(withWidths: false), null);
            var oldImg = Path.Combine(outDir, "card-old-no-widths-0.1.94.png");
            Render(oldEl, oldImg, out var ow, out var oh);
            log.AppendLine($"[OLD] png={oldImg} size={ow}x{oh}");
            var oldGrids = TableGrids(oldEl);
            if (oldGrids.Count >= 2)
            {
                // Without widths the two columns are expected to split evenly, 50:50, in contrast
                // to the 25:75 case above.
                fails += CheckWidths(log, "OLD-2列", oldGrids[0], new[] { 50.0, 50.0 });
                fails += CheckWidths(log, "OLD-4列", oldGrids[1], new[] { 25.0, 25.0, 25.0, 25.0 });
            }
            else { log.AppendLine("[FAIL] 老卡没找到两个表格 Grid，实际=" + oldGrids.Count); fails++; }
            fails += CheckHeaderAndLines(log, "OLD", oldGrids.FirstOrDefault());
            fails += CheckBold(log, "OLD", oldEl);

            // UTF8Encoding(true) writes a byte-order mark, so the Chinese log text is recognised
            // as UTF-8 by editors.
            File.WriteAllText(Path.Combine(outDir, "selfcheck.txt"), log.ToString(), new System.Text.UTF8Encoding(true));
            Console.WriteLine(log.ToString());
            Console.WriteLine(fails == 0 ? "CARDTABLE-TEST => PASS" : "CARDTABLE-TEST => FAIL(" + fails + ")");
            Environment.Exit(fails == 0 ? 0 : 1);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including one from rendering or file access, is reported on stderr
            // and ends the process with code 1.
            Console.Error.WriteLine("cardtable preview failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
            return true;
        }
    }

    /// <summary>
    /// Both variants carry identical content and differ only in Widths. The `**` in Subtitle and in
    /// the text element feed CheckBold, which expects them to be turned into bold runs.
    /// </summary>
    static CardPayload BuildCard(bool withWidths) => new()
    {
        Title = "超期服务方案 · 表格样张（0.1.94）",
        Subtitle = "**核心目的**：验证加粗与表格列宽",
        Elements = new List<CardElement>
        {
            new() {
                Type = "table",
                Columns = new List<string> { "项目", "内容" },
                Rows = new List<List<string>>
                {
                    new() { "客户", "乐乐（11个月男宝）" },
                    new() { "套系", "儿童摄影 A 套系" },
                },
                Widths = withWidths ? new List<double> { 25, 75 } : null,
            },
            new() {
                Type = "table",
                Columns = new List<string> { "环节", "时长", "负责人", "状态" },
                Rows = new List<List<string>>
                {
                    new() { "进店前", "10分钟", "晴晴", "待开始" },
                    new() { "到店", "5分钟", "引导师", "待开始" },
                },
                Widths = withWidths ? new List<double> { 25, 25, 25, 25 } : null,
            },
            new() { Type = "text", Text = "**核心目的**：让家长在下次到店前看到方案；**不要推销**。" },
            new() { Type = "note", Text = "注：这是自检样张，不是真实客户数据。" },
        },
    };

    // ───────────────── 渲染 ─────────────────
    static void Render(UIElement el, string path, out int width, out int height)
    {
        var host = new Border { Background = Brushes.White, Padding = new Thickness(24), Child = el };
        const double cardW = 760;
        // Width is fixed at 760 and height is unbounded, so the desired height reflects the full
        // card content.
        host.Measure(new Size(cardW, double.PositiveInfinity));
        // The height is rounded up and never below 80; for example, a desired height of 412.3
        // gives a bitmap 413 pixels tall.
        var h = Math.Max(80, Math.Ceiling(host.DesiredSize.Height));
        host.Arrange(new Rect(0, 0, cardW, h));
        host.UpdateLayout();
        // An empty invoke at Render priority lets pending render-priority work run before the
        // bitmap is captured.
        host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches the layout
        // size.
        var bmp = new RenderTargetBitmap((int)cardW, (int)h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(host);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fs = File.Create(path);
        enc.Save(fs);
        width = (int)cardW; height = (int)h;
    }

    // ───────────────── 自检：列宽是否真的按比例撑开 ─────────────────
    static int CheckWidths(System.Text.StringBuilder log, string tag, Grid g, double[] expectedRatios)
    {
        int bad = 0;
        var cols = g.ColumnDefinitions;
        // A column-count mismatch logs once and counts as a single failure, without comparing
        // widths.
        if (cols.Count != expectedRatios.Length)
        { log.AppendLine($"[FAIL] {tag} 列数={cols.Count} 期望={expectedRatios.Length}"); return 1; }

        var actual = cols.Select(c => c.ActualWidth).ToArray();
        // 总宽除以“份数求和”得到 1 份的宽度，再乘以每列的份数
        var sum = actual.Sum();
        // Expected widths are the measured total split by ratio: a total of 712 with ratios 25 and
        // 75 gives 178 and 534.
        var expectedW = expectedRatios.Select(x => sum * x / expectedRatios.Sum()).ToArray();
        for (int i = 0; i < actual.Length; i++)
        {
            // A column passes when it is within 2 pixels of its expected width, which absorbs
            // layout rounding.
            var ok = Math.Abs(actual[i] - expectedW[i]) <= 2.0; // 容差 2 像素
            if (!ok) bad++;
            log.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {tag} col{i}: width={actual[i]:0.#}px 期望={expectedW[i]:0.#}px ratio={expectedRatios[i]}");
        }
        return bad;
    }

    // ───────────────── 自检：表头加粗 / 字号 / 竖线 ─────────────────
    static int CheckHeaderAndLines(System.Text.StringBuilder log, string tag, Grid grid)
    {
        int bad = 0;
        if (grid == null) { log.AppendLine($"[FAIL] {tag} 找不到表头 Grid"); return 1; }
        // Finds the top-left header cell by its attached Grid row and column, not by its position
        // in Children.
        var first = grid.Children.OfType<Border>().FirstOrDefault(b => Grid.GetRow(b) == 0 && Grid.GetColumn(b) == 0);
        var fs = first == null ? 0 : FirstTextSize(first);
        // If the cell or its text is missing, the size is 0 and this check fails.
        var sizeOk = Math.Abs(fs - 15.5) < 0.01;
        if (!sizeOk) bad++;
        log.AppendLine($"[{(sizeOk ? "PASS" : "FAIL")}] {tag} 表头字号={fs}（期望 15.5）");

        int cols = grid.ColumnDefinitions.Count;
        int missingRight = 0, missingBottomHead = 0, lastHasRight = 0;
        // Only row-0 header cells are examined. Every non-last column needs a right border of at
        // least 1, every header cell needs a bottom border, and the last column must have no right
        // border.
        foreach (var b in grid.Children.OfType<Border>().Where(b => Grid.GetRow(b) == 0))
        {
            var c = Grid.GetColumn(b);
            var th = b.BorderThickness;
            if (th.Bottom < 1) missingBottomHead++;
            if (c < cols - 1 && th.Right < 1) missingRight++;
            if (c == cols - 1 && th.Right > 0) lastHasRight++;
        }
        if (missingRight > 0) bad++;   // 非末列必须有竖线
        if (missingBottomHead > 0) bad++;
        if (lastHasRight > 0) bad++;   // 末列不能再加右边（会和边界叠成双线）
        log.AppendLine($"[{(missingRight == 0 && missingBottomHead == 0 && lastHasRight == 0 ? "PASS" : "FAIL")}] {tag} 竖线：非末列右线缺={missingRight} 下边线缺={missingBottomHead} 末列多右线={lastHasRight}");
        return bad;
    }

    // ───────────────── 自检：加粗 ─────────────────
    static int CheckBold(System.Text.StringBuilder log, string tag, UIElement cardEl)
    {
        int bad = 0;
        var all = AllTexts(cardEl);
        // Any rendered text still containing `**` means the markup was shown literally instead of
        // being parsed.
        var starCount = all.Count(t => t.Contains("**"));
        // Passes only if some run both has Bold weight and contains the target phrase, so bold
        // text elsewhere does not count.
        var anyBold = AllRuns(cardEl).Any(x => x.Weight == FontWeights.Bold && x.Text.Contains("核心目的"));
        if (starCount > 0) bad++;
        if (!anyBold) bad++;
        log.AppendLine($"[{(starCount == 0 ? "PASS" : "FAIL")}] {tag} 没有残留星号（** 计数={starCount}）");
        log.AppendLine($"[{(anyBold ? "PASS" : "FAIL")}] {tag} 找到加粗的『核心目的』Run={anyBold}");
        // Logs the rendered sentence itself so the log can be compared against the PNG.
        log.AppendLine($"       {tag} 渲染文本：{all.FirstOrDefault(t => t.Contains("核心目的"))}");
        return bad;
    }

    static double FirstTextSize(DependencyObject root)
    {
        // Prefers the first TextBlock found depth-first, falls back to a RichTextBox, and returns
        // 0 when neither exists.
        var tbs = FindAll<TextBlock>(root).FirstOrDefault();
        if (tbs != null) return tbs.FontSize;
        var rtb = FindAll<RichTextBox>(root).FirstOrDefault();
        return rtb?.FontSize ?? 0;
    }

    // 文本块的读写方式不一样：RichTextBox 和 TextBlock 分开取
    static List<string> AllTexts(DependencyObject root)
    {
        // RichTextBox texts come first, then TextBlock texts, so the first match in CheckBold
        // favours rich text.
        var list = FindAll<RichTextBox>(root).Select(TextOf).ToList();
        list.AddRange(FindAll<TextBlock>(root).Select(TextOfTb));
        return list;
    }

    static List<RunHit> AllRuns(DependencyObject root)
    {
        var list = new List<RunHit>();
        foreach (var t in FindAll<RichTextBox>(root))
            list.AddRange(RunsOf(t).Select(x => new RunHit { Text = x.Text, Weight = x.FontWeight }));
        foreach (var tb in FindAll<TextBlock>(root))
            list.AddRange(RunsOfTb(tb.Inlines).Select(x => new RunHit { Text = x.Text, Weight = x.FontWeight }));
        return list;
    }

    sealed class RunHit { public string Text = ""; public FontWeight Weight; }

    static string TextOfTb(TextBlock tb)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var r in RunsOfTb(tb.Inlines)) sb.Append(r.Text);
        return sb.ToString();
    }

    static IEnumerable<Run> RunsOfTb(InlineCollection inl)
    {
        foreach (var i in inl)
        {
            // Recurses through Span subclasses such as Bold to reach nested Runs. Other inline
            // types, such as line breaks, contribute nothing.
            if (i is Run r) yield return r;
            else if (i is Span s) foreach (var x in RunsOfTb(s.Inlines)) yield return x;
        }
    }

    static string TextOf(RichTextBox t)
    {
        var range = new TextRange(t.Document.ContentStart, t.Document.ContentEnd);
        // Line breaks are stripped so multi-paragraph content compares as one continuous string.
        return range.Text.Replace("\r", "").Replace("\n", "");
    }

    static IEnumerable<Run> RunsOf(RichTextBox t)
    {
        foreach (var b in t.Document.Blocks)
            foreach (var r in RunsInBlock(b)) yield return r;
    }
    static IEnumerable<Run> RunsInBlock(Block b)
    {
        // Walks paragraphs, sections and list items. Other block types, such as tables, yield no
        // runs.
        if (b is Paragraph p) { foreach (var i in p.Inlines) foreach (var r in RunsInInline(i)) yield return r; }
        else if (b is Section s) { foreach (var x in s.Blocks) foreach (var r in RunsInBlock(x)) yield return r; }
        else if (b is System.Windows.Documents.List l) { foreach (var li in l.ListItems) foreach (var x in li.Blocks) foreach (var r in RunsInBlock(x)) yield return r; }
    }
    static IEnumerable<Run> RunsInInline(Inline inl)
    {
        if (inl is Run r) yield return r;
        else if (inl is Span s) foreach (var i in s.Inlines) foreach (var x in RunsInInline(i)) yield return x;
    }

    /// <summary>
    /// Treats as a table any Grid of at least 2×2 whose children are all Borders, one per cell. For
    /// example, a header plus two rows across two columns makes 3 rows and 6 Borders.
    /// </summary>
    static List<Grid> TableGrids(UIElement cardEl) =>
        FindAll<Grid>(cardEl)
            .Where(g => g.ColumnDefinitions.Count >= 2 && g.RowDefinitions.Count >= 2
                        && g.Children.Count == g.ColumnDefinitions.Count * g.RowDefinitions.Count
                        && g.Children.Count >= 4
                        && g.Children.OfType<Border>().Count() == g.Children.Count)
            .ToList();

    /// <summary>
    /// Pre-order visual-tree walk that excludes the root itself and includes matches nested inside
    /// other matches.
    /// </summary>
    static List<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        var list = new List<T>();
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var ch = VisualTreeHelper.GetChild(root, i);
            if (ch is T t) list.Add(t);
            list.AddRange(FindAll<T>(ch));
        }
        return list;
    }

    static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    static string ArgValue(string[] a, string name)
    {
        // Stops before the last element so `a[i + 1]` always exists. Name matching is
        // case-insensitive, as in HasArg.
        for (int i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
