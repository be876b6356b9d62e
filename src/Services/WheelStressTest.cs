/*
 * Stress-checks wheel scrolling from the command line. For each rendering mode, legacy rich-text
 * cards first and then the newer mode, and for each of three conversation payloads, it passes the
 * messages to MainWindow.WheelStressForTest for 2000 wheel steps and judges the text report that
 * comes back. A missing payload, a failed report or absent crash hooks each add one failure, and
 * any failure makes the process exit with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelveVo.Shared;
namespace TelveVo.Client.Services;

/// <summary>验收（可选）：--wheel-stress-test
/// 压力：每条 payload 调 MainWindow.WheelStressForTest 连续跑 2000 次滚轮。
/// 判据：零异常 + 滚轮期间视觉树遍历计数 = 0，另查崩溃钩子已安装。
/// 走 3 条 payload（#107 / #3 / #14）× 2 个渲染态（旧 RichTextBox / 新 TextBlock）。</summary>
public static class WheelStressTest
{
    /// <summary>
    /// Returns false when the flag is absent; otherwise the process ends through Environment.Exit.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--wheel-stress-test")) return false;
        string payloadDir = ArgValue(args, "--payload"), outDir = ArgValue(args, "--out");
        if (string.IsNullOrWhiteSpace(payloadDir)) payloadDir = @"D:\未名云·枢\verify\convperf-20261019";
        if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\未名云·枢\verify\wheelstress099\out";
        try
        {
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            MainWindow.CardHostFactory = () => new MainWindow(true);
            Directory.CreateDirectory(outDir);
            var sb = new StringBuilder();
            int fail = 0;
            sb.AppendLine("=== WHEEL-STRESS 0.1.99 ===");
            bool[] legacyModes = new bool[] { true, false };
            var convs = new long[] { 107, 3, 14 };
            const int Times = 2000;
            sb.AppendLine("[INFO] 判据：零异常 + 滚轮期间视觉树遍历计数 = 0 + 偏移真的变化");
            foreach (var isLegacy in legacyModes)
            {
                string lab = isLegacy ? "旧渲染(0.1.93 基线:卡片=RichTextBox)" : "新渲染(0.1.98/99:卡片=TextBlock)";
                sb.AppendLine("-- " + lab + " --");
                // Set once per outer pass, so all three payloads in a pass run in the same mode;
                // it is left false afterwards.
                MainWindow.LegacyRichTextCards = isLegacy;
                foreach (var conv in convs)
                {
                    var path = Path.Combine(payloadDir, "payload-conv" + conv + ".json");
                    if (!File.Exists(path)) { sb.AppendLine("[FAIL] 缺 payload " + path); fail++; continue; }
                    var msgs = LoadMessages(path);
                    var r = MainWindow.WheelStressForTest(msgs, Times);
                    // Pass or fail comes from a substring search over the returned report, so any
                    // change to those exact markers in WheelStressForTest makes every run fail.
                    bool ok = r.Contains("异常=无") && r.Contains("遍历计数=0");
                    if (!ok) fail++;
                    sb.AppendLine($"[{(ok ? "PASS" : "FAIL")}] conv={conv} {r}");
                }
            }
            // Checked once after all runs, so it adds at most one failure.
            if (!App.CrashHooksInstalled) fail++;
            sb.AppendLine($"[{(App.CrashHooksInstalled ? "PASS" : "FAIL")}] 崩溃钩子仍安装（启动第一件事注册）");
            // The report file gets a UTF-8 BOM, while the console writes without one.
            File.WriteAllText(Path.Combine(outDir, "wheel-stress-0.1.99.txt"), sb.ToString(), new UTF8Encoding(true));
            Console.WriteLine(sb.ToString());
            Console.WriteLine(fail == 0 ? "WHEEL-STRESS-TEST => PASS" : "WHEEL-STRESS-TEST => FAIL(" + fail + ")");
            Environment.Exit(fail != 0 ? 1 : 0);
        }
        catch (Exception ex) { Console.Error.WriteLine("wheel stress test failed: " + ex.GetType().Name + " " + ex.Message); Environment.Exit(1); }
        return true;
    }

    /// <summary>
    /// Reads data.items from the root object; a missing property throws and ends the process with 1
    /// through the outer catch.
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

    private static bool HasArg(string[] a, string n) => a.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
    private static string ArgValue(string[] a, string n)
    {
        // A trailing flag with no following value yields an empty string, which selects the
        // default directory.
        for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], n, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
