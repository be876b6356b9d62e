/*
 * Runs a self-test of crash and group avatar logging when --crash-log-test is given, then ends the
 * process. It records a last action and a conversation id, has LogFiles.WriteCrash log a caught
 * fake exception into the output directory, and checks the file text. It then drives MainWindow's
 * test logger to check that repeated states don't grow the log and that oversized content rotates
 * it to ".1". Each check adds a PASS or FAIL line to a report that is saved and printed.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

namespace TelveVo.Client.Services;

/// <summary>
/// 0.1.97 自检：不起界面、不连服务器，构造一个假异常，验证：
/// ① 崩溃日志文件生成了且含异常类型与详细堆栈；
/// ② 含“最后动作”（死前管理员在干什么）；
/// ③ 含异常消息；④ 含版本号（换了新版才知道是哪份死的）；
/// ⑤ 群头像日志「按状态去重 + 控制大小」：相同状态重复刷新不再写入；内容变化才写；
///    超过 1MB 自动轮转成 ".1"。
/// </summary>
public static class CrashLogTest
{
    public static bool HandleCommandLine(string[] args)
    {
        // Returns false when the flag is absent, so the caller goes on with normal startup; the
        // match ignores case.
        if (!HasArg(args, "--crash-log-test")) return false;
        var outDir = ArgValue(args, "--out");
        if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\未名云·枢\verify\crashlog097\out";
        try
        {
            // UTF-8 without a BOM lets the Chinese report print; if switching fails, the test
            // still runs.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            Directory.CreateDirectory(outDir);
            var report = new StringBuilder();
            var fails = 0;
            // Each check counts toward fails, which later picks the exit code, and leaves one PASS
            // or FAIL line.
            void Need(bool cond, string label)
            {
                if (!cond) fails++;
                report.AppendLine($"[{(cond ? "PASS" : "FAIL")}] {label}");
            }

            report.AppendLine("=== CRASH-LOG 0.1.97 ===");

            // —— 当时“最后在干什么”管理员自己标记：这里放一句，看崩溃日志里会不会带上
            App.NoteAction("自检：故意抛一个异常");
            // 0x6B is 107, the number the session check below looks for in the crash file.
            App.LastConversationId = 0x6B;

            // —— 构造一个带多层堆栈的假异常
            Exception? caught;
            try { throw new InvalidOperationException("自检用的假异常：Run 不是 Visual 或 Visual3D。"); }
            catch (Exception ex) { caught = ex; }

            var path = LogFiles.WriteCrash("自检 DispatcherUnhandledException（假）", caught, null, outDir);
            // A missing file gives empty text, so every content check below fails instead of
            // throwing.
            var text = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
            Need(path.Length > 0 && File.Exists(path), "崩溃文件已生成：" + Path.GetFileName(path));
            Need(text.Contains("InvalidOperationException"), "含异常类型");
            Need(text.Contains("Run 不是 Visual"), "含异常消息");
            Need(text.Contains("   at "), "含完整堆栈（at …）");
            Need(text.Contains("最后动作") && text.Contains("自检：故意抛一个异常"), "含崩溃前最后动作");
            Need(text.Contains("当前会话  : 107"), "含当时会话 id");
            Need(text.Contains("0.1.111"), "含客户端版本号");
            Need(text.Contains("发生位置"), "含发生位置（界面线程/后台线程）");

            // —— 群头像日志：去重 + 大小控制（写到临时文件名，不污染真实的 group-avatar.log）
            var testName = "group-avatar-test.log";
            var p = Path.Combine(LogFiles.LogDir, testName);
            try { if (File.Exists(p)) File.Delete(p); } catch { }
            try { if (File.Exists(p + ".1")) File.Delete(p + ".1"); } catch { }
            // Old test files are removed and the memo is reset before the first write, so that
            // write is measured against a fresh log.
            MainWindow.ResetGroupAvatarLogMemoForTest();

            MainWindow.GroupAvatarLogForTest("conv=99997 title=自检群 members=3 usable=3 composed=ok", testName);
            // This is the same text as the first write, so the two calls below repeat an unchanged
            // state.
            var state = "conv=99997 title=自检群 members=3 usable=3 composed=ok";
            var sizeAfterFirst = File.Exists(p) ? new FileInfo(p).Length : 0L;
            // —— 相同状态重复刷新：不应该再写
            MainWindow.GroupAvatarLogForTest(state, testName);
            MainWindow.GroupAvatarLogForTest(state, testName);
            var sizeAfterRepeat = File.Exists(p) ? new FileInfo(p).Length : 0L;
            report.AppendLine($"[INFO] 首写后={sizeAfterFirst}B，同状态再写两次后={sizeAfterRepeat}B");
            Need(sizeAfterFirst > 0, "状态变化时会写一行");
            Need(sizeAfterRepeat == sizeAfterFirst, "同一状态重复刷新不再写盘（去重生效）");

            // —— 大小控制：塞几行超长的内容，逼过 1MB，确认轮转到 .1
            for (var i = 0; i < 3; i++)
                MainWindow.GroupAvatarLogForTest("conv=9999" + i + " title=轮转测试" + i + " " + new string('X', 400 * 1000), testName);
            // Three lines of 400,000 X characters add up to about 1.2 million bytes, past 1MB, so
            // a ".1" file must exist and the live file must be back under 1,000,000 bytes.
            var rotated = File.Exists(p + ".1");
            var liveSize = File.Exists(p) ? new FileInfo(p).Length : 0L;
            report.AppendLine($"[INFO] 轮转后：.1 存在={rotated}，当前文件={liveSize}B");
            Need(rotated, "超过 1MB 自动轮转成 .1（只留上一份）");
            Need(liveSize < 1000000L, "轮转后当前文件小于 1MB");

            // —— 收尾，别把自检文件留在客户端数据目录
            try { if (File.Exists(p)) File.Delete(p); if (File.Exists(p + ".1")) File.Delete(p + ".1"); } catch { }
            File.WriteAllText(Path.Combine(outDir, "crash-log-0.1.97.txt"), report.ToString(), new UTF8Encoding(true));
            Console.WriteLine(report.ToString());
            Console.WriteLine(fails == 0 ? "CRASH-LOG-TEST => PASS" : $"CRASH-LOG-TEST => FAIL({fails})");
            // Exits with 1 when any check failed and 0 otherwise; an unexpected exception above
            // also exits with 1.
            Environment.Exit(fails != 0 ? 1 : 0);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("crash log test failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
        }
        return true;
    }

    static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the item after the first case-insensitive match; the loop stops one short of the
    /// end, so a flag given last, as in ["--out"], yields "".
    /// </summary>
    static string ArgValue(string[] a, string name)
    {
        for (var i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
