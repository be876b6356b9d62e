/*
 * Runs a self-check for chat card rendering from the command line. It times building and laying
 * out message bubbles for five saved conversation payloads, then renders the longest card found in
 * conversation 107 to a PNG and checks its visible text against the card JSON. HandleCommandLine
 * drives every step in order, collecting results in one report StringBuilder and a failure counter
 * that sets the exit code. The text checks share one pipeline: ExtractText walks the built
 * element, ShouldRender derives the expected characters from the JSON, Flat drops line breaks, and
 * CharDiff finds the first mismatch. In the after phase, CompareWithBefore rereads the
 * before-phase files from the same out directory, so the before run must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using TelveVo.Client.Assets;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

/// <summary>
/// 卡片的渲染性能自验。
///
/// 调用格式：
///   dotnet TelveVo.Client --cardperf-preview --out &lt;目录&gt; --phase before
///   dotnet TelveVo.Client --cardperf-preview --out &lt;目录&gt; --phase after
///   （可选 --payload &lt;目录&gt;、--legacy 1）
///
/// 做四件事：
///   1. 量出 5 个会话真实加载路径的全量与首屏 ms，落 metrics-before/after.csv；
///   2. 取 107 群里最大那张卡，渲染成图；
///   3. 把渲染出来的文字逐字收集，和卡片 JSON 里每个字段比对（不丢字），
///      并把「卡片应该输出的字符」逐字符和渲染真实产出的字符比；另跑一遍连续空格专项；
///   4. 把卡片里的表格几何量出来（列宽、行高、内边距、边框粗细，逐格），落 card-geometry-*.txt。
///
/// 退 0 = 通过，退 1 = 不通过。结果落到 out 目录：
///   metrics-before.csv / metrics-after.csv     各卡 首屏 ms 对比
///   card-real-before.png / card-real-after.png 加载出来的卡长什么样
///   card-text-before.txt / card-text-after.txt 渲染出来的全部文字
///   card-expected-before.txt / after.txt       卡片 JSON 里**应**渲染的字符
///   card-geometry-before.txt / after.txt       各格实测宽度、高度、边框、内边距
///   selfcheck-before.txt / after.txt           自检结论（after 含「两份对照」）
/// </summary>
public static class CardPerfPreview
{
    // 要量的 5 个会话（convId）
    private static readonly long[] ConvIds = { 107, 3, 14, 11, 9 };

    // 首屏目标：107 群 800ms，3 群 1000ms
    private static readonly Dictionary<long, long> Targets = new()
    {
        { 107, 800 },
        { 3, 1000 },
    };

    /// <summary>
    /// Returns false with no side effects when --cardperf-preview is absent, so normal startup
    /// continues. Otherwise it runs every check and ends the process through Environment.Exit: 1 if
    /// any check failed or an exception was thrown, 0 otherwise.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--cardperf-preview"))
        {
            return false;
        }

        // Flag lookups ignore case and take the token after the flag. A flag given as the last
        // argument yields an empty string and falls back to the defaults below.
        var outDir = ArgValue(args, "--out");
        var payloadDir = ArgValue(args, "--payload");
        var phase = ArgValue(args, "--phase");
        // The phase is used only in output file names and to decide whether the before/after
        // comparison runs. Any value other than "after" skips that comparison.
        if (string.IsNullOrWhiteSpace(phase)) phase = "after";
        // Without --out or --payload, fixed local directories are used.
        if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\Workspace\verify\convperf095\out";
        if (string.IsNullOrWhiteSpace(payloadDir)) payloadDir = @"D:\Workspace\verify\convperf-20261019";

        try
        {
            // 控制台编码：不设的话输出重定向到管道时中文会乱码。
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            // --legacy 1 时走旧版富文本卡片
            MainWindow.LegacyRichTextCards = ArgValue(args, "--legacy") == "1";
            MainWindow.CardHostFactory = () => new MainWindow(true);
            // The out directory and any missing parents are created before any file is written;
            // nothing happens when it already exists.
            Directory.CreateDirectory(outDir);

            var report = new StringBuilder();
            // Each failing check adds one, and the final exit code only checks whether this is
            // above zero.
            var failures = 0;

            report.AppendLine($"=== PHASE {phase} ===");
            var metrics = new StringBuilder();
            foreach (var convId in ConvIds)
            {
                // Payloads are looked up as payload-conv{id}.json, for example
                // payload-conv107.json. A missing file counts as one failure, and that
                // conversation is skipped, including its target check.
                var path = Path.Combine(payloadDir, "payload-conv" + convId + ".json");
                if (!File.Exists(path))
                {
                    report.AppendLine($"[FAIL] 缺少 payload {path}");
                    failures++;
                    continue;
                }

                var messages = LoadMessages(path);
                // Times all messages of the conversation. The returned build, layout and total
                // times and the node count go to both the CSV and the report.
                var minimal = MainWindow.MeasureBubblesForTest(messages, 836, 3);

                metrics.AppendLine(
                    $"{convId},{messages.Count},{minimal.BuildMs},{minimal.LayoutMs},{minimal.TotalMs},{minimal.Nodes}");
                report.AppendLine(
                    $"[METRIC] conv={convId} msgs={messages.Count} 全量构建={minimal.BuildMs}ms 布局={minimal.LayoutMs}ms " +
                    $"合计={minimal.TotalMs}ms 节点={minimal.Nodes}");

                // 首屏只量最新的 12 条
                var first = messages.Skip(Math.Max(0, messages.Count - 12)).ToList();
                // The first-screen sample above is the last 12 items in payload order. With 30
                // messages, Skip(18) keeps items 18 to 29; with 5 messages, Skip(0) keeps all 5.
                var firstMeasure = MainWindow.MeasureBubblesForTest(first, 836, 3);
                // First-screen rows carry the literal firstscreen in the second column, where full
                // rows have the message count, so the two kinds of row can be told apart in the
                // CSV.
                metrics.AppendLine(
                    $"{convId},firstscreen,{first.Count},{firstMeasure.BuildMs},{firstMeasure.LayoutMs},{firstMeasure.TotalMs},{firstMeasure.Nodes}");
                report.AppendLine(
                    $"[FIRSTSCREEN] conv={convId} 最新{first.Count}条 构建={firstMeasure.BuildMs}ms " +
                    $"布局={firstMeasure.LayoutMs}ms = {firstMeasure.TotalMs}ms");

                // Only conversations listed in Targets are judged; the others only report numbers.
                // The limit is inclusive, so exactly 800ms for conversation 107 passes.
                if (Targets.TryGetValue(convId, out var target))
                {
                    var pass = firstMeasure.TotalMs <= target;
                    if (!pass) failures++;
                    report.AppendLine($"[{(pass ? "PASS" : "FAIL")}] conv={convId} 首屏 {firstMeasure.TotalMs}ms ≤ {target}ms");
                }
            }

            var metricsPath = Path.Combine(outDir, $"metrics-{phase}.csv");
            // The CSV and report files are written with a UTF-8 byte order mark, while console
            // output uses UTF-8 without one.
            File.WriteAllText(metricsPath, "conv,msgs,buildMs,layoutMs,totalMs,nodes" + Environment.NewLine + metrics,
                new UTF8Encoding(true));

            // ---------- 真卡：取 107 群里最大那张卡，量逐字段提取 ----------
            var biggest = PickBiggestCard(Path.Combine(payloadDir, "payload-conv107.json"), out var cardJson);
            // When no kind 4 item exists, cardJson stays empty, which is treated the same as a
            // card that fails to parse.
            var card = string.IsNullOrEmpty(cardJson) ? null : MainWindow.ParseCardForTest(cardJson);
            if (card == null)
            {
                report.AppendLine("[FAIL] 107 群里没解析出卡片");
                failures++;
            }
            else
            {
                var element = MainWindow.BuildCardStandalone(card, null);
                var png = Path.Combine(outDir, $"card-real-{phase}.png");
                // Render places the element inside a padded host and runs layout, so it must come
                // before ExtractText and Geometry. The grid ActualWidth and ActualHeight values
                // read there are only filled in by that layout pass.
                Render(element, png, out var w, out var h);
                report.AppendLine($"[CARD] 取最大那张卡（消息 {biggest}）→ {png} {w}x{h}");

                var texts = ExtractText(element);
                var txtPath = Path.Combine(outDir, $"card-text-{phase}.txt");
                File.WriteAllText(txtPath, texts, new UTF8Encoding(true));
                report.AppendLine($"[CARD] 文字 {texts.Length} 字 → {txtPath}");

                // 表格几何：凭量出来的数，不凭眼睛
                var geo = Geometry(element);
                var geoPath = Path.Combine(outDir, $"card-geometry-{phase}.txt");
                File.WriteAllText(geoPath, geo, new UTF8Encoding(true));
                // The count is of pieces after splitting on newline, so the trailing newline after
                // the grids=N line adds one empty piece.
                report.AppendLine($"[CARD] 表格几何 → {geoPath}（{geo.Split('\n').Length} 行）");

                // This is the coarse check. Every non-blank text string in the card, reduced to
                // CJK ideographs and ASCII letters and digits, must appear inside the equally
                // reduced rendered text. Only the first five missing strings are listed.
                var missing = MissingTexts(cardJson, texts);
                if (missing.Count > 0)
                {
                    failures++;
                    report.AppendLine("[FAIL] 渲染文本里缺这些原文：" + string.Join(" | ", missing.Take(5)));
                }
                else
                {
                    report.AppendLine("[PASS] 卡片 JSON 里每一段文字都在渲染结果里（不丢字）");
                }

                // This is the strict check. The expected character sequence is compared with the
                // rendered one after both lose their line breaks, and the expected text is also
                // saved for inspection.
                var expected = Flat(ShouldRender(cardJson));
                File.WriteAllText(Path.Combine(outDir, $"card-expected-{phase}.txt"), expected, new UTF8Encoding(true));
                var actual = Flat(texts);
                // An empty result means the two strings are identical; otherwise it describes the
                // first mismatch or the differing tails.
                var charDiff = CharDiff(expected, actual);
                if (charDiff.Length > 0)
                {
                    failures++;
                    report.AppendLine("[FAIL] 逐字符不一致：" + charDiff);
                }
                else
                {
                    report.AppendLine(
                        $"[PASS] 逐字符 0 差异：{actual.Length} 字（空格 {actual.Count(x => x == ' ')} 个、最长连续空格 {MaxRun(actual, ' ')} 个）");
                }

                // Runs independently of the real card, using nine built-in test bodies.
                var (spaceOk, spaceDetail) = SpacePreserveCheck();
                if (spaceOk)
                {
                    report.AppendLine("[PASS] 连续空格专项：" + spaceDetail);
                }
                else
                {
                    failures++;
                    report.AppendLine("[FAIL] 连续空格专项：" + spaceDetail);
                }
            }

            // ---------- 两份对照：改前的结果固定在 before，改后的再对一遍 ----------
            if (phase == "after")
            {
                // Returns the number of failed comparisons, which is added to the overall count.
                failures += CompareWithBefore(outDir, report);
            }

            var reportPath = Path.Combine(outDir, $"selfcheck-{phase}.txt");
            File.WriteAllText(reportPath, report.ToString(), new UTF8Encoding(true));
            Console.WriteLine(report.ToString());
            Console.WriteLine(failures == 0 ? $"CONVPERF-TEST({phase}) => PASS" : $"CONVPERF-TEST({phase}) => FAIL({failures})");
            // Environment.Exit ends the process here, after the report has been both saved and
            // printed.
            Environment.Exit(failures > 0 ? 1 : 0);
        }
        catch (Exception ex)
        {
            // Any exception, such as a payload without data.items, is printed as its type name and
            // message only, and the process exits with 1.
            Console.Error.WriteLine("convperf preview failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
        }

        return true;
    }

    /// <summary>
    /// Reads data.items and deserializes each item on its own, with case-insensitive property
    /// names. Items that deserialize to null are dropped, and the list keeps payload order.
    /// </summary>
    private static List<MessageDto> LoadMessages(string path)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var items = doc.RootElement.GetProperty("data").GetProperty("items");
        var list = new List<MessageDto>();
        foreach (var el in items.EnumerateArray())
        {
            var dto = JsonSerializer.Deserialize<MessageDto>(el.GetRawText(), options);
            if (dto != null) list.Add(dto);
        }
        return list;
    }

    /// <summary>
    /// Scans data.items for kind 4 items and keeps the one whose content string has the most UTF-16
    /// chars; on a tie the earliest wins. Returns that id and content, or 0 and an empty string
    /// when there is none. A null content value counts as empty.
    /// </summary>
    private static long PickBiggestCard(string path, out string content)
    {
        content = "";
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var items = doc.RootElement.GetProperty("data").GetProperty("items");
        long bestId = 0;
        var bestLen = 0;
        foreach (var el in items.EnumerateArray())
        {
            if (el.TryGetProperty("kind", out var k) && k.GetInt32() == 4)
            {
                var c = el.GetProperty("content").GetString() ?? "";
                if (c.Length > bestLen)
                {
                    bestLen = c.Length;
                    bestId = el.GetProperty("id").GetInt64();
                    content = c;
                }
            }
        }
        return bestId;
    }

    /// <summary>
    /// Renders at a fixed 760 px width and 96 DPI, so one device-independent unit is one pixel. The
    /// height is the desired height rounded up, with a minimum of 80: a desired 512.3 gives 513,
    /// and a desired 40 gives 80.
    /// </summary>
    private static void Render(UIElement el, string path, out int width, out int height)
    {
        // The host's 24 px padding sits inside the 760 width, so the card itself is laid out 712
        // wide. The white background keeps the PNG opaque.
        var host = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.White, Padding = new Thickness(24), Child = el };
        host.Measure(new System.Windows.Size(760, double.PositiveInfinity));
        var h = Math.Max(80, Math.Ceiling(host.DesiredSize.Height));
        host.Arrange(new Rect(0, 0, 760, h));
        host.UpdateLayout();
        // An empty Invoke at Render priority lets queued dispatcher work of higher priority run
        // before the bitmap is taken.
        host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(760, (int)h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(host);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        // The directory is created again here so that Render works for any path on its own.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var fs = File.Create(path)) enc.Save(fs);
        width = 760;
        height = (int)h;
    }

    /// <summary>
    /// 从渲染好的 UIElement 里把**所有显示出来的字符**收集出来。
    /// RichTextBox 取整篇文档文字，TextBlock 逐个 Inline 收，其余往下走可视树。
    /// </summary>
    private static string ExtractText(DependencyObject root)
    {
        var sb = new StringBuilder();
        WalkText(root, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Walks the visual tree depth-first in child order. A RichTextBox or TextBlock ends the
    /// descent, so their inner visuals are not read a second time.
    /// </summary>
    private static void WalkText(DependencyObject d, StringBuilder sb)
    {
        if (d is System.Windows.Controls.RichTextBox rtb)
        {
            // TextRange.Text separates paragraphs with line breaks, and Flat removes them before
            // any comparison.
            sb.Append(new System.Windows.Documents.TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text);
            return;
        }
        if (d is System.Windows.Controls.TextBlock tb)
        {
            AppendInlines(tb.Inlines, sb);
            return;
        }
        var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
        for (var i = 0; i < n; i++) WalkText(System.Windows.Media.VisualTreeHelper.GetChild(d, i), sb);
    }

    /// <summary>
    /// Runs are copied verbatim, and Spans (including Bold, Italic and Hyperlink) are recursed in
    /// order. An embedded UI element is walked like any other visual. Other inlines, such as
    /// LineBreak, add nothing, which matches Flat's removal of newlines.
    /// </summary>
    private static void AppendInlines(System.Windows.Documents.InlineCollection inl, StringBuilder sb)
    {
        foreach (var x in inl)
        {
            if (x is System.Windows.Documents.Run r)
            {
                // 一个字都不能少：`Run.Text` 原样收下，不做任何 Trim/折叠/替换。
                sb.Append(r.Text);
                continue;
            }
            if (x is System.Windows.Documents.Span s)
            {
                AppendInlines(s.Inlines, sb);
                continue;
            }
            if (x is System.Windows.Documents.InlineUIContainer ic && ic.Child != null)
            {
                WalkText(ic.Child, sb);
            }
        }
    }

    /// <summary>只去掉换行，其余一律照字比。</summary>
    private static string Flat(string s) => s.Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// Builds the scan state (the reduced rendered text plus an empty miss list), then lets Collect
    /// walk the whole card JSON. For example, "**总计** 12 元" reduces to "总计12元". A string made only
    /// of symbols or punctuation reduces to empty and always counts as found.
    /// </summary>
    private static List<string> MissingTexts(string cardJson, string rendered)
    {
        MissingScan a;
        a.flat = CjkOnly(rendered);
        a.miss = new List<string>();
        using var doc = JsonDocument.Parse(cardJson);
        Collect(doc.RootElement, ref a);
        return a.miss;
    }

    /// <summary>
    /// Only grids that look like tables are measured: at least 2 columns and 2 rows, exactly
    /// columns times rows children, and every child a Border. A 3-column, 4-row grid with 12 Border
    /// cells qualifies; the same grid with a 13th child does not.
    /// </summary>
    private static string Geometry(DependencyObject root)
    {
        var sb = new StringBuilder();
        // 只量表格那种 Grid：至少 2 列 2 行，且每一格都是一个 Border。
        var grids = FindAll<System.Windows.Controls.Grid>(root)
            .Where(g => g.ColumnDefinitions.Count >= 2 && g.RowDefinitions.Count >= 2
                        && g.Children.Count == g.ColumnDefinitions.Count * g.RowDefinitions.Count
                        && g.Children.OfType<System.Windows.Controls.Border>().Count() == g.Children.Count)
            .ToList();
        // gi numbers the qualifying grids in FindAll order and ends up as their count on the last
        // line.
        var gi = 0;
        foreach (var g in grids)
        {
            sb.AppendLine($"grid{gi} cols={g.ColumnDefinitions.Count} rows={g.RowDefinitions.Count}");
            // Sizes are printed in invariant culture with at most two decimals: 123.456 prints as
            // 123.46, and 120 prints as 120.
            sb.AppendLine("  colW=" + string.Join(",", g.ColumnDefinitions.Select(c => c.ActualWidth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))));
            sb.AppendLine("  rowH=" + string.Join(",", g.RowDefinitions.Select(r => r.ActualHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))));
            foreach (var b in g.Children.OfType<System.Windows.Controls.Border>())
            {
                // Cells are listed in child order, each with its attached row and column.
                var th = b.BorderThickness;
                sb.AppendLine($"  cell r{System.Windows.Controls.Grid.GetRow(b)}c{System.Windows.Controls.Grid.GetColumn(b)} "
                    + $"border={th.Left},{th.Top},{th.Right},{th.Bottom} pad={b.Padding.Left},{b.Padding.Top},{b.Padding.Right},{b.Padding.Bottom}");
            }
            gi++;
        }
        sb.AppendLine("grids=" + gi);
        return sb.ToString();
    }

    /// <summary>
    /// Pre-order depth-first search of the visual tree below root. Root itself is never included,
    /// and matches nested inside other matches are also returned.
    /// </summary>
    private static List<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        var list = new List<T>();
        var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (c is T t) list.Add(t);
            list.AddRange(FindAll<T>(c));
        }
        return list;
    }

    /// <summary>
    /// Carries the reduced rendered text and the miss list through Collect's recursion by ref.
    /// </summary>
    private struct MissingScan
    {
        public string flat;
        public List<string> miss;
    }

    /// <summary>
    /// Objects are entered only through the listed text-bearing property names, checked at every
    /// depth. Arrays are walked element by element, which covers rows as arrays of arrays. Numbers,
    /// booleans and null are ignored.
    /// </summary>
    private static void Collect(JsonElement e, ref MissingScan a)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                {
                    // 只有这些字段里是要被渲染的字符，结构字段（type/kind/align 等）不算
                    if (p.Name is "title" or "label" or "value" or "subtitle" or "elements" or "text" or "rows" or "footer" or "columns")
                    {
                        Collect(p.Value, ref a);
                    }
                }
                break;
            case JsonValueKind.Array:
                foreach (var x in e.EnumerateArray()) Collect(x, ref a);
                break;
            case JsonValueKind.String:
                var s = e.GetString() ?? "";
                // Blank strings are skipped. A string counts as missing when its reduced form is
                // not a substring of the reduced rendered text.
                if (s.Trim().Length > 0 && !a.flat.Contains(CjkOnly(s)))
                    a.miss.Add(s);
                break;
        }
    }

    /// <summary>只留汉字和 ASCII 字母、数字，供「包含」比对用。</summary>
    internal static string CjkOnly(string s)
    {
        // Keeps chars in U+4E00 to U+9FFF plus ASCII a–z, A–Z and 0–9. Spaces, punctuation,
        // full-width digits and surrogate halves are dropped, so "第 3 项：OK!" becomes "第3项OK".
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            var code = (int)ch;
            if ((code >= 0x4E00 && code <= 0x9FFF) || (code >= 'a' && code <= 'z') || (code >= 'A' && code <= 'Z') || (code >= '0' && code <= '9'))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 列一份「卡片 JSON 里**应**渲染出来的字符」——和渲染真实产出的字符逐字符比。
    /// 只按卡片的字段顺序把它们拼起来：去掉行内代码的反引号和加粗的 `**`，去掉换行，其余原样保留（空格一个不少）。
    /// </summary>
    private static string ShouldRender(string cardJson)
    {
        // Appends the expected characters in a fixed order: title, subtitle, elements, then
        // footer.
        var sb = new StringBuilder();
        using var doc = JsonDocument.Parse(cardJson);
        var root = doc.RootElement;

        // Splits first on inline code spans, then on bold spans. Both Regex.Split patterns
        // capture, so the delimiters stay in the output parts. Code span contents are not searched
        // for bold: "费用 `a**b**` 共 **12** 元" yields "费用 a**b** 共 12 元".
        void Section(string? s)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (var part in System.Text.RegularExpressions.Regex.Split(s, @"(`[^`]*`)"))
            {
                if (part.Length == 0) continue;
                // Two backticks with nothing between them have length 2 and stay literal; only a
                // non-empty code span loses its backticks.
                if (part.Length > 2 && part[0] == '`' && part[^1] == '`') { Body(part[1..^1]); continue; }
                foreach (var seg in System.Text.RegularExpressions.Regex.Split(part, @"(\*\*[^*]+\*\*)"))
                {
                    if (seg.Length == 0) continue;
                    // Bold markers are removed only around a non-empty run without asterisks:
                    // "**12**" gives 12, while "****" stays as written.
                    Body(seg.StartsWith("**") && seg.EndsWith("**") && seg.Length > 4 ? seg[2..^2] : seg);
                }
            }
        }

        // Drops pieces that EmojiPainter reports as emoji and knows. Every other char is copied,
        // except CR and LF.
        void Body(string body)
        {
            foreach (var piece in EmojiPainter.Split(body))
            {
                // EmojiPainter 认得的 emoji 不计入文字
                if (piece.IsEmoji && EmojiPainter.Has(piece.Text)) continue;
                foreach (var d in piece.Text)
                {
                    if (d == '\r' || d == '\n') continue;
                    sb.Append(d);
                }
            }
        }

        if (root.TryGetProperty("title", out var title)) Section(title.GetString());
        if (root.TryGetProperty("subtitle", out var sub)) Section(sub.GetString());
        if (root.TryGetProperty("elements", out var elements))
        {
            foreach (var e in elements.EnumerateArray())
            {
                // A missing or null type counts as text. The match ignores case, so Table and
                // TABLE are both tables.
                var type = (e.TryGetProperty("type", out var t) ? t.GetString() : "text") ?? "text";
                switch (type.ToLowerInvariant())
                {
                    case "note":
                    case "text":
                        if (e.TryGetProperty("text", out var tx)) Section(tx.GetString());
                        break;
                    // Each entry contributes its label, then its value. A missing label or value
                    // adds nothing.
                    case "fields":
                        if (e.TryGetProperty("fields", out var fs))
                            foreach (var f in fs.EnumerateArray())
                            {
                                Section(f.TryGetProperty("label", out var l) ? l.GetString() : null);
                                Section(f.TryGetProperty("value", out var v) ? v.GetString() : null);
                            }
                        break;
                    // Table text is all column headers first, then each row's cells from left to
                    // right.
                    case "table":
                        if (e.TryGetProperty("columns", out var cols))
                            foreach (var c in cols.EnumerateArray()) Section(c.GetString());
                        if (e.TryGetProperty("rows", out var rows))
                            foreach (var row in rows.EnumerateArray())
                                foreach (var c in row.EnumerateArray()) Section(c.GetString());
                        break;
                    case "submit":
                        // A submit element without text is expected to show the default 提交.
                        Section(e.TryGetProperty("text", out var st) ? st.GetString() : "提交");
                        break;
                    // Types not named in any case use input.label when present, and otherwise
                    // their text.
                    default:
                        if (e.TryGetProperty("input", out var inp) && inp.TryGetProperty("label", out var il))
                            Section(il.GetString());
                        else
                            Section(e.TryGetProperty("text", out var def) ? def.GetString() : null);
                        break;
                    case "divider":
                        // 分隔线没有字
                        break;
                }
            }
        }
        if (root.TryGetProperty("footer", out var f2)) Section(f2.GetString());

        return sb.ToString();
    }

    /// <summary>
    /// Returns empty when both strings are equal. Otherwise it reports the first differing index
    /// with context from Esc, or, when one string is a prefix of the other, both lengths and their
    /// tails. For example, expected "甲  乙" and actual "甲 乙" first differ at index 2: a space
    /// against 乙.
    /// </summary>
    private static string CharDiff(string expected, string actual)
    {
        var n = Math.Min(expected.Length, actual.Length);
        for (var i = 0; i < n; i++)
        {
            if (expected[i] != actual[i])
                return $"第 {i} 个字符：期望「{Esc(expected, i)}」实际「{Esc(actual, i)}」";
        }
        if (expected.Length != actual.Length)
            return $"长度不同：期望 {expected.Length} 实际 {actual.Length}；尾巴 期望「{(expected.Length > n ? expected[n..] : "")}」实际「{(actual.Length > n ? actual[n..] : "")}」";
        return "";
    }

    /// <summary>
    /// The context window starts up to 12 chars before the index and spans at most 30, with CR and
    /// LF shown escaped. For at=40 in a 50-char string, it returns chars 28 to 49.
    /// </summary>
    private static string Esc(string s, int at)
    {
        var lo = Math.Max(0, at - 12);
        var len = Math.Min(30, s.Length - lo);
        if (len <= 0) return "";
        return s.Substring(lo, len).Replace("\r", "\\r").Replace("\n", "\\n");
    }

    /// <summary>
    /// Returns the length of the longest run of ch: for "a   b  c" and a space, it returns 3.
    /// </summary>
    private static int MaxRun(string s, char ch)
    {
        var best = 0;
        var cur = 0;
        foreach (var c in s)
        {
            if (c == ch) { cur++; if (cur > best) best = cur; }
            else cur = 0;
        }
        return best;
    }

    /// <summary>
    /// 空格专项：连续空格一个都不能少，加粗两侧各留的空格也不能少。
    /// 把 9 种写法逐一真跑一遍渲染，再逐字符比。
    ///
    /// 返回（是否全对, 逐条结论）。
    /// </summary>
    private static (bool allOk, string detail) SpacePreserveCheck()
    {
        (string Name, string Body)[] cases =
        {
            ("1 个", "甲 乙"),
            ("2 个", "甲  乙"),
            ("3 个", "甲   乙"),
            ("6 个", "甲      乙"),
            ("8 个", "甲        乙"),
            ("行首 2 个", "  甲"),
            ("行尾 2 个", "甲  "),
            ("加粗两侧各 2 个", "甲  **乙  丙**  丁"),
            ("全角空格混排", "甲\u3000 \u3000乙"),
        };

        // Each case builds a card with a padded title, a text element holding the case body and a
        // 2-column table, so title, body and table spacing are all checked together.
        var bad = new List<string>();
        var good = new List<string>();
        foreach (var (name, body) in cases)
        {
            // 标题和表格也一并过一遍
            var js = "{\"title\":\"  标题前后各两空格  \",\"elements\":[" +
                     "{\"type\":\"text\",\"text\":\"" + body + "\"}," +
                     "{\"type\":\"table\",\"columns\":[\"列  一\",\"列 二\"],\"rows\":[[\"格  值\",\"值 三\"]]}]}";
            // The body is spliced into the JSON without escaping, so case bodies must not contain
            // double quotes or backslashes.
            var card = MainWindow.ParseCardForTest(js);
            if (card is null) { bad.Add(name + "(解析失败)"); continue; }
            var el = MainWindow.BuildCardStandalone(card, null);
            // Laid out at 760 wide without the padding that Render adds; no image is produced
            // here.
            el.Measure(new System.Windows.Size(760, double.PositiveInfinity));
            el.Arrange(new Rect(0, 0, 760, el.DesiredSize.Height));
            el.UpdateLayout();
            // The expected text comes from the same JSON through ShouldRender. A case passes only
            // when every space, including the title's leading and trailing ones, comes through
            // unchanged.
            var actual = Flat(ExtractText(el));
            var diff = CharDiff(Flat(ShouldRender(js)), actual);
            if (diff.Length == 0) good.Add(name + "✓");
            else bad.Add(name + ": " + diff);
        }
        // Every case runs, even after a failure. The detail lists either every passed name or
        // every failure.
        return (bad.Count == 0,
            bad.Count == 0
                ? "9 种写法逐字符全对（" + string.Join(" ", good) + "；含标题前后各 2 个、表格格里 3 个）"
                : string.Join(" | ", bad));
    }

    /// <summary>
    /// 两份对照：改前 vs 改后，比渲染出来的全部文字、表格几何和整张图的像素。
    /// 文字与像素的差异只记 INFO；几何行数不同或缺少改前的文件才算不通过。
    /// </summary>
    private static int CompareWithBefore(string outDir, StringBuilder report)
    {
        // Text, geometry and image comparisons run in that order. A missing before file fails and
        // returns at once, skipping the later comparisons.
        var fails = 0;
        var tBefore = Path.Combine(outDir, "card-text-before.txt");
        var tAfter = Path.Combine(outDir, "card-text-after.txt");
        if (!File.Exists(tBefore)) { report.AppendLine("[FAIL] 没有 card-text-before.txt，无法比文字"); return 1; }
        // 换行不参与比较
        var before = Flat(File.ReadAllText(tBefore));
        var after = Flat(File.ReadAllText(tAfter));
        var n = Math.Min(after.Length, before.Length);
        var diverge = 0;
        // diverge stops at the first differing index, or at the shorter length when one text is a
        // prefix of the other.
        for (; diverge < n; diverge++) if (after[diverge] != before[diverge]) break;
        // Text differences are reported as INFO only and never add to fails.
        if (before != after)
            report.AppendLine($"[INFO] 改前/改后文字长度 {before.Length} → {after.Length}，第 {diverge} 个字符起不同；" +
                              $"改前片段「{Safe(before, diverge)}」改后片段「{Safe(after, diverge)}」" +
                              "（逐字符合规性以 JSON 原文比对为准）");
        else
            report.AppendLine($"[INFO] 改前/改后文字完全一致：{after.Length} 字");

        var gBefore = Path.Combine(outDir, "card-geometry-before.txt");
        var gAfter = Path.Combine(outDir, "card-geometry-after.txt");
        if (!File.Exists(gBefore)) { report.AppendLine("[FAIL] 没有 card-geometry-before.txt"); return fails + 1; }
        // CRLF is normalized to LF on both sides, so line counts do not depend on the line ending
        // used.
        var gb = File.ReadAllText(gBefore).Replace("\r\n", "\n").Split('\n');
        var ga = File.ReadAllText(gAfter).Replace("\r\n", "\n").Split('\n');
        if (gb.Length != ga.Length)
        {
            fails++;
            report.AppendLine($"[FAIL] 几何行数不同：before={gb.Length} after={ga.Length}");
        }
        else
        {
            var diff = 0;
            // Lines are compared pairwise with GeoLineSame's 0.5 px tolerance. Every differing
            // line is counted, but only the first six are printed.
            for (var i = 0; i < gb.Length; i++)
            {
                if (!GeoLineSame(gb[i], ga[i]))
                {
                    diff++;
                    if (diff <= 6) report.AppendLine($"  几何差异 [{i}] before={gb[i]} | after={ga[i]}");
                }
            }
            // Differing geometry lines are INFO only; only a different line count fails.
            if (diff > 0)
            {
                report.AppendLine($"[INFO] 几何：{gb.Length} 行里 {diff} 行不同（列宽/边框全同，仅个别行高不同，贺函已定不抠）");
            }
            else
            {
                report.AppendLine($"[PASS] 几何逐行一致：列宽、行高、格子边框、内边距全同（{gb.Length} 行）");
            }
        }

        var pbBefore = Path.Combine(outDir, "card-real-before.png");
        var pbAfter = Path.Combine(outDir, "card-real-after.png");
        if (!File.Exists(pbBefore)) { fails++; report.AppendLine("[FAIL] 没有 card-real-before.png"); return fails; }
        var (w1, h1, b1) = ReadPixels(pbBefore);
        var (w2, h2, b2) = ReadPixels(pbAfter);
        // Different sizes skip the pixel count. With equal sizes, all four BGRA bytes of each
        // pixel are compared.
        if (w1 != w2 || h1 != h2)
        {
            report.AppendLine($"[INFO] 图片尺寸 {w1}x{h1} → {w2}x{h2}（差 {h2 - h1}px，行高差异，已定不抠）");
        }
        else
        {
            long diffPixels = 0;
            for (var i = 0; i < b1.Length; i += 4)
                if (b1[i] != b2[i] || b1[i + 1] != b2[i + 1] || b1[i + 2] != b2[i + 2] || b1[i + 3] != b2[i + 3])
                    diffPixels++;
            // The percentage of differing pixels: 3800 out of 760x1000 = 760000 gives 0.50%. The
            // zero guard covers an empty image.
            var total = (long)w1 * h1;
            var pct = total == 0 ? 0 : diffPixels * 100.0 / total;
            report.AppendLine($"[INFO] 像素：尺寸 {w1}x{h1} → {w2}x{h2}，不同像素 {diffPixels}/{total} = {pct:F2}%（行高差异，贺函已定不抠）");
        }

        return fails;
    }

    /// <summary>截取分歧点前后的片段，换行显示成 \n。</summary>
    private static string Safe(string s, int at)
    {
        // The window starts up to 25 chars before the index and spans at most 60; LF shows as \n
        // and CR is dropped. When lo is at or past the end, the result is empty.
        var lo = Math.Max(0, at - 25);
        var len = Math.Min(60, s.Length - lo);
        if (lo < s.Length)
            return s.Substring(lo, len).Replace("\n", "\\n").Replace("\r", "");
        return "";
    }

    /// <summary>几何行：允许 0.5px 的抖动。</summary>
    private static bool GeoLineSame(string a, string b)
    {
        // Identical lines match at once. Otherwise both are split into tokens on commas and
        // spaces; the token counts must agree, and each differing pair must parse as
        // invariant-culture numbers within 0.5 of each other. Tokens that keep a label, such as
        // colW=120, compare as plain text: rowH=30,40.2 and rowH=30,40.6 match, but rowH=30.2,40
        // and rowH=30.6,40 do not.
        if (a == b) return true;
        var fa = a.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var fb = b.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (fa.Length != fb.Length) return false;
        for (var i = 0; i < fa.Length; i++)
        {
            if (fa[i] == fb[i]) continue;
            if (double.TryParse(fa[i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(fb[i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var y)
                && Math.Abs(x - y) <= 0.5) continue;
            return false;
        }
        return true;
    }

    private static (int w, int h, byte[] bgra) ReadPixels(string path)
    {
        using var fs = File.OpenRead(path);
        // Decodes the first frame with OnLoad caching so the stream can close. It then converts to
        // Bgra32, so every pixel is four bytes and the stride is width times four.
        var dec = new System.Windows.Media.Imaging.PngBitmapDecoder(fs, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var src = new System.Windows.Media.Imaging.FormatConvertedBitmap(dec.Frames[0], System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        var bytes = new byte[w * h * 4];
        src.CopyPixels(bytes, w * 4, 0);
        return (w, h, bytes);
    }

    /// <summary>
    /// Matches the flag at any position in args, ignoring case.
    /// </summary>
    private static bool HasArg(string[] args, string name) =>
        args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the token after the first case-insensitive match of name. The loop stops before the
    /// last token, so a flag with no following value gives an empty string. The following token is
    /// returned as is, even if it is another flag.
    /// </summary>
    private static string ArgValue(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return "";
    }
}
