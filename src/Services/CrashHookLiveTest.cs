/*
 * Runs a command-line check that the app's crash hook writes a crash log when an exception is
 * thrown on the UI thread. It records which crash-*.log names already exist, suppresses the crash
 * dialog, and sets a last action and conversation id. It then queues a throwing action on the
 * dispatcher and pumps messages for 400 ms. New log files are read, copied to the output folder,
 * searched for expected text and then deleted, and the process exits with 0 only if every check
 * passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace TelveVo.Client.Services
{
    // 0.1.98 专项回归：崩溃自动捕获 + 自动生成崩溃日志。
    //
    // 这条专项回归钉的是：
    //   1. 崩溃钩子真的装上了
    //   2. 往界面线程抛一个真异常 -> 钩子落到 crash-*.log，并把异常类型 / 堆栈 /
    //      崩溃前最后动作 / 会话 / 版本 全写进去
    //
    // SuppressCrashDialog=true 跳过弹窗。
    // 输出：crash-hook-live-0.1.98.txt + 复制出来的 crash-*.log，退出码 0=PASS。
    public static class CrashHookLiveTest
    {
        /// <summary>
        /// Returns false when the flag is absent. Otherwise it ends through Environment.Exit, and
        /// an unexpected exception exits with code 1 without a report.
        /// </summary>
        public static bool HandleCommandLine(string[] args)
        {
            if (!HasArg(args, "--crash-hook-live-test")) return false;
            string outDir = ArgValue(args, "--out");
            if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\未名云·枢\verify\crashhook098\out";

            try
            {
                try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                Directory.CreateDirectory(outDir);
                var report = new StringBuilder();
                int fails = 0;
                report.AppendLine("=== CRASH-HOOK-LIVE 0.1.98 ===");
                // Each call adds one report line; only false conditions increase fails.
                void Check(bool cond, string label)
                {
                    if (!cond) fails++;
                    report.AppendLine($"[{(cond ? "PASS" : "FAIL")}] {label}");
                }

                // 1) 钩子已经装上
                Check(App.CrashHooksInstalled, "钩子已安装（InstallCrashHooks 在 OnStartup 第一件事执行）");

                // 2) 记下崩溃目录里已有的 crash-*.log，便于事后只收新增文件
                string logDir = LogFiles.LogDir;
                // A case-insensitive set of existing names, so only files created during this run
                // are inspected and removed afterwards.
                var before = new System.Collections.Generic.HashSet<string>(
                    Directory.GetFiles(logDir, "crash-*.log").Select(f => Path.GetFileName(f) ?? ""),
                    StringComparer.OrdinalIgnoreCase);

                // 3) 抑制弹窗（自动化不能弹真窗口）
                App.SuppressCrashDialog = true;
                // This action text and the id 107 are exactly what the log-content checks further
                // down search for.
                App.NoteAction("自检：往界面线程抛一个真异常（验证钩子）");
                App.LastConversationId = 107;

                // 往界面线程的 Dispatcher 队列投一个真异常，走真实的钩子；
                // 再推一帧消息循环，400ms 后结束。
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    throw new InvalidOperationException("自检用的真异常：界面线程崩溃钩子端到端。");
                }));
                // PushFrame runs a nested message loop until the timer clears Continue. If the
                // hook takes longer than 400 ms to write, no new file is seen and the checks fail.
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                Dispatcher.PushFrame(frame);

                // 4) 钩子应当已经把 crash-*.log 写好
                var newFiles = Directory.GetFiles(logDir, "crash-*.log")
                    .Select(f => Path.GetFileName(f) ?? "")
                    .Where(n => !before.Contains(n))
                    .ToList();
                report.AppendLine("[INFO] 新增 crash 文件：" + (newFiles.Count == 0 ? "(无)" : string.Join(", ", newFiles)));
                Check(newFiles.Count > 0, "界面线程崩溃后真的生成了 crash-*.log");

                string body = "";
                if (newFiles.Count > 0)
                {
                    // Only the first new file is read and copied. With no new file, body stays
                    // empty and every content check below fails.
                    string full = Path.Combine(logDir, newFiles[0]);
                    body = File.ReadAllText(full, Encoding.UTF8);
                    // 复制一份进输出目录 - 自检证据
                    try { File.Copy(full, Path.Combine(outDir, newFiles[0]), true); } catch { }
                }

                Check(body.Contains("InvalidOperationException"), "崩溃日志含异常类型");
                Check(body.Contains("界面线程崩溃钩子端到端"), "崩溃日志含异常消息");
                // The three spaces before "at" match the stack-frame lines of Exception.ToString.
                Check(body.Contains("   at "), "崩溃日志含完整堆栈");
                Check(body.Contains("自检：往界面线程抛一个真异常"), "崩溃日志含崩溃前最后动作");
                Check(body.Contains("当前会话  : 107"), "崩溃日志含当时会话 id");
                Check(body.Contains("0.1.111"), "崩溃日志含版本号");

                // 5) 清理：把本轮自检写的 crash-*.log 删掉
                foreach (var f in newFiles)
                {
                    try { File.Delete(Path.Combine(logDir, f)); } catch { }
                }

                File.WriteAllText(Path.Combine(outDir, "crash-hook-live-0.1.98.txt"),
                    report.ToString(), new UTF8Encoding(true));
                Console.WriteLine(report.ToString());
                Console.WriteLine(fails == 0 ? "CRASH-HOOK-LIVE-TEST => PASS" : $"CRASH-HOOK-LIVE-TEST => FAIL({fails})");
                Environment.Exit(fails == 0 ? 0 : 1);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("crash hook live test failed: " + ex.GetType().Name + " " + ex.Message);
                Environment.Exit(1);
            }
            return true;
        }

        private static bool HasArg(string[] a, string n) => a.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
        private static string ArgValue(string[] a, string n) { for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], n, StringComparison.OrdinalIgnoreCase)) return a[i + 1]; return ""; }
    }
}
