/*
 * Times wheel scrolling from the command line. For each of two conversation payloads and each step
 * size, it builds the message list twice: once with the legacy rich-text cards and once with the
 * newer rendering. Each build is scrolled through ten simulated notches. The same notches are then
 * timed over a plain-text list as a baseline, and that baseline average is subtracted from both.
 * At the 120px step, the old net cost must be at least twice the new one. The report goes to a
 * text file and the console, and the process exits with 1 on any missing payload or failed ratio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Shared;
namespace TelveVo.Client.Services;

/// <summary>
/// 0.1.95 验收（可选）：--wheel-scroll-test
/// 验收的是滚动每格的**时间代价**，不是逐帧位图。
/// 每条 payload、每个步长分别测旧画法（RichTextBox 卡片）与新画法，再减去空载基准（纯文本行），
/// 120px 档要求新画法的净耗时比旧画法快 ≥2.0x。
/// </summary>
public static class WheelScrollTest
{
    /// <summary>
    /// The viewport size is shared by both measurements and by the RenderTargetBitmap, so every
    /// notch renders the same 900x700 pixel area.
    /// </summary>
    private const double ViewW = 900;
    private const double ViewH = 700;

    /// <summary>
    /// Returns false when the flag is absent so other startup handling can continue. Once the flag
    /// is present, the process ends through Environment.Exit, on success or on an exception.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--wheel-scroll-test")) return false;
        string? outDir = ArgValue(args, "--out"), payloadDir = ArgValue(args, "--payload"), phase = ArgValue(args, "--phase");
        // Phase only labels the report header and the output file name, wheel-<phase>.txt.
        if (string.IsNullOrWhiteSpace(phase)) phase = "after";
        if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\未名云·枢\verify\wheelscroll095\out";
        if (string.IsNullOrWhiteSpace(payloadDir)) payloadDir = @"D:\未名云·枢\verify\convperf-20261019";
        try
        {
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            MainWindow.LegacyRichTextCards = ArgValue(args, "--legacy") == "1";
            MainWindow.CardHostFactory = () => new MainWindow(true);  // 本验收用真实布局
            Directory.CreateDirectory(outDir);
            var sb = new StringBuilder();
            sb.AppendLine("=== WHEEL " + phase + " ===");
            // Counts both absent payloads and failed 120px ratios; any nonzero value turns the
            // final verdict into FAIL and the exit code into 1.
            int missing = 0;
            foreach (var conv in new long[] { 107, 3 })
            {
                var path = Path.Combine(payloadDir, $"payload-conv{conv}.json");
                if (!File.Exists(path)) { sb.AppendLine("[FAIL] 缺 payload " + path); missing++; continue; }
                var msgs = LoadMessages(path);
                foreach (var step in Steps)
                {
                    // Old and new runs share the same payload and step and differ only in the
                    // LegacyRichTextCards value in effect during each call. The value is left
                    // false after the loop.
                    MainWindow.LegacyRichTextCards = true;
                    var oldR = MeasureScroll(msgs, step);
                    MainWindow.LegacyRichTextCards = false;
                    var newR = MeasureScroll(msgs, step);
                    var bare = MeasureScrollPlain(step);    // 空载基准：不造功能卡，纯 ScrollViewer 每格开销
                    // A run with no recorded notches averages 0, for example when the first notch
                    // finds nothing left to scroll.
                    double Avg(ScrollResult r) => r.PerFrameMs.Count > 0 ? r.PerFrameMs.Average() : 0;
                    double oldAvg = Avg(oldR), newAvg = Avg(newR), bareAvg = Avg(bare);
                    // Net costs are clamped at zero. Example: old 30ms, new 12ms, baseline 4ms
                    // gives net 26 and 8, so the boost is 3.25x.
                    double oldNet = Math.Max(0, oldAvg - bareAvg), newNet = Math.Max(0, newAvg - bareAvg);
                    // A new net cost at or below 0.01ms would make the ratio unbounded, so 99 is
                    // reported instead, which passes the 2.0x check.
                    double boostNet = newNet <= 0.01 ? 99.0 : oldNet / newNet;
                    sb.AppendLine($"[SCROLL] conv={conv} 步长={step}px 格数={Notches} " +
                                  $"旧={oldAvg:0.#}ms/格(净{oldNet:0.#}) 新={newAvg:0.#}ms/格(净{newNet:0.#}) " +
                                  $"空载基准={bareAvg:0.#}ms 提速={boostNet:0.0}x 旧总={oldR.TotalMs}ms 新总={newR.TotalMs}ms");
                    // Only the 120px step is judged; the 48px line is printed for information.
                    if (step >= 120) { bool ok2 = boostNet >= 2.0; if (!ok2) missing++; sb.AppendLine($"[{(ok2 ? "PASS" : "FAIL")}] conv={conv} 120px：新画法比旧画法快 {boostNet:0.0}x（判据 ≥2.0x）"); }
                }
            }
            // The report file gets a UTF-8 BOM, while console output uses UTF-8 without one.
            File.WriteAllText(Path.Combine(outDir, "wheel-" + phase + ".txt"), sb.ToString(), new UTF8Encoding(true));
            Console.WriteLine(sb.ToString());
            Console.WriteLine(missing == 0 ? "WHEEL-TEST(" + phase + ") => PASS" : "WHEEL-TEST(" + phase + ") => FAIL(" + missing + ")");
            Environment.Exit(missing != 0 ? 1 : 0);
        }
        catch (Exception ex) { Console.Error.WriteLine("wheel test failed: " + ex.GetType().Name + " " + ex.Message); Environment.Exit(1); }
        return true;
    }

    /// <summary>
    /// Each run does at most 10 notches, so total travel is at most 480px or 1200px.
    /// </summary>
    private static readonly double[] Steps = { 48, 120 }; private const int Notches = 10;

    /// <summary>模拟一格滚轮：ScrollToVerticalOffset(off+step) + UpdateLayout + 渲一帧到 RenderTargetBitmap。
    /// 逐格耗时记入 PerFrameMs，总耗时为整段计时。第一轮只做预热，第二轮才计时。</summary>
    private sealed class ScrollResult { public long TotalMs; public double MaxMs; public int SlowFrames; public List<double> PerFrameMs = new(); }
    /// <summary>
    /// Two passes each build a fresh window and bubble list. The first pass only lays out and is
    /// skipped by continue as a warm-up; the second pass is timed and returned.
    /// </summary>
    private static ScrollResult MeasureScroll(List<MessageDto> msgs, double stepPx)
    {
        for (int rep = 0; rep < 2; rep++)
        {
            var win = new MainWindow(true);
            // Uses the same 860 width as the plain baseline rows, so both layouts are measured
            // against equal content width.
            var bubbles = MainWindow.BuildBubblesForTest(msgs, 860, win);
            var sv = new ScrollViewer { Width = ViewW, Height = ViewH, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = bubbles };
            // The viewer has no hosting window, so Measure and Arrange are called explicitly to
            // give it a size and a ScrollableHeight before scrolling starts.
            sv.Measure(new System.Windows.Size(ViewW, ViewH)); sv.Arrange(new System.Windows.Rect(0,0, ViewW, ViewH));
            sv.UpdateLayout(); sv.ScrollToVerticalOffset(0); sv.UpdateLayout();
            if (rep == 0) continue;
            var r = new ScrollResult();
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < Notches; i++)
            {
                // Each notch's time covers the offset change, the synchronous layout pass and the
                // offscreen render; the bitmap itself is thrown away.
                double t0 = sw.Elapsed.TotalMilliseconds;
                double newOff = sv.VerticalOffset + stepPx;
                // The target is clamped before the stop check, which looks at the current offset,
                // so one final partial notch to the bottom still runs. Example: height 1000,
                // offset 960, step 120 moves to 1000, and the next notch breaks.
                if (newOff > sv.ScrollableHeight) newOff = sv.ScrollableHeight;
                if (sv.VerticalOffset >= sv.ScrollableHeight - 0.5) break;
                sv.ScrollToVerticalOffset(newOff);
                sv.UpdateLayout();
                // Rendering into a fresh bitmap makes each notch include drawing cost, not just
                // layout.
                new RenderTargetBitmap((int)ViewW, (int)ViewH, 96, 96, PixelFormats.Pbgra32).Render(sv);
                double ms = sw.Elapsed.TotalMilliseconds - t0;
                // A frame slower than 16.7ms, about one 60Hz frame, counts as slow.
                r.PerFrameMs.Add(ms); if (ms > r.MaxMs) r.MaxMs = ms; if (ms > 16.7) r.SlowFrames++;
            }
            sw.Stop();
            r.TotalMs = (long)Math.Round(sw.Elapsed.TotalMilliseconds);
            return r;
        }
        return new ScrollResult();
    }

    /// <summary>空载基准：只含 60 行纯文本 TextBlock（无气泡卡、无图片），
    /// 在同一视口下以相同格数、相同步长滚动，测出与 MeasureScroll 相同的固定开销（布局/渲染），但不造卡片。</summary>
    private static ScrollResult MeasureScrollPlain(double stepPx)
    {
        // 纯文本行：不造卡片，也不含图片
        var PlainRows = new System.Windows.Controls.StackPanel { Width = 860 };
        // Sixty rows of 56px give about 3360px of content, leaving roughly 2660px to scroll. That
        // exceeds the 1200px that ten 120px notches need, so the baseline never stops early.
        for (int i = 0; i < 60; i++)
        {
            PlainRows.Children.Add(new System.Windows.Controls.TextBlock { Text = "第 " + i + " 行 基准文字", FontSize = 13.5, Height = 56, Foreground = System.Windows.Media.Brushes.Black });
        }
        var sv = new ScrollViewer { Width = ViewW, Height = ViewH, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = PlainRows };
        sv.Measure(new System.Windows.Size(ViewW, ViewH)); sv.Arrange(new System.Windows.Rect(0,0, ViewW, ViewH));
        sv.UpdateLayout(); sv.ScrollToVerticalOffset(0); sv.UpdateLayout();
        var r = new ScrollResult();
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < Notches; i++)
        {
            double t0 = sw.Elapsed.TotalMilliseconds;
            // The stop check comes before computing the target here, but the effect matches
            // MeasureScroll: stop once within half a pixel of the bottom.
            if (sv.VerticalOffset >= sv.ScrollableHeight - 0.5) break;
            double newOff = Math.Min(sv.VerticalOffset + stepPx, sv.ScrollableHeight);
            sv.ScrollToVerticalOffset(newOff);
            sv.UpdateLayout();
            new RenderTargetBitmap((int)ViewW, (int)ViewH, 96, 96, PixelFormats.Pbgra32).Render(sv);
            r.PerFrameMs.Add(sw.Elapsed.TotalMilliseconds - t0);
        }
        sw.Stop();
        r.TotalMs = (long)Math.Round(sw.Elapsed.TotalMilliseconds);
        // Max and slow-frame counts are derived after the timed loop, so this bookkeeping stays
        // out of the per-notch timings.
        foreach (var ms in r.PerFrameMs) { if (ms > r.MaxMs) r.MaxMs = ms; if (ms > 16.7) r.SlowFrames++; }
        return r;
    }

    /// <summary>
    /// Expects the root object to hold data.items as an array. A missing property throws, which the
    /// caller's catch turns into exit code 1. Elements that deserialize to null are skipped, and
    /// property names match case-insensitively.
    /// </summary>
    private static List<MessageDto> LoadMessages(string path)
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var items = doc.RootElement.GetProperty("data").GetProperty("items");
        var list = new List<MessageDto>();
        foreach (var it in items.EnumerateArray()) { var o = JsonSerializer.Deserialize<MessageDto>(it.GetRawText(), opts); if (o != null) list.Add(o); }
        return list;
    }

    /// <summary>
    /// The flag must equal an argument exactly, ignoring case.
    /// </summary>
    private static bool HasArg(string[] a, string n) => a.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
    private static string ArgValue(string[] a, string n)
    {
        // Stops one short of the end, so a flag given as the last argument with no value returns
        // an empty string, just like an absent flag, and the caller falls back to its default. The
        // first occurrence wins.
        for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], n, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
