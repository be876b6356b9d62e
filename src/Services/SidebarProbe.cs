/*
 * Dispatches developer self-test switches from the command line. HandleCommandLine first checks
 * for the clipboard-holding switch and handles it alone; otherwise it collects every recognised
 * test flag plus an optional --out path in one pass. Each enabled test then runs in a fixed order,
 * most by constructing a fresh MainWindow(true) and calling one of its Probe methods, while the
 * instance-lock check runs locally in InstanceLockSelfTest. Result lines are joined into one
 * report written to the --out file, if given, and to the console. A true return means a switch was
 * handled; false means none matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TelveVo.Client.Services;

/// <summary>
/// 开发者探针：按命令行开关在 headless 模式下构造真实 MainWindow 跑自测，
/// 结果汇总后写到 `--out` 指定的文件并输出到控制台。
/// </summary>
public static class SidebarProbe
{
    /// <summary>
    /// `--instance-lock-test`：验证单实例锁语义——已知的开发者自测命令行参数放行、无参数/未知
    /// 参数要抢锁、自测本身不打开窗口、single-instance.log 可写。
    /// </summary>
    private static string InstanceLockSelfTest()
    {
        try
        {
            // App.IsHeadlessToolArgs is expected to accept the two known test switches and reject
            // both an unknown switch and an empty argument list; the pass condition below inverts
            // the last two results.
            bool knowsCollapse = App.IsHeadlessToolArgs(new[] { "--sidebar-collapse-test", "--out", "C:\\temp\\x.txt" });
            bool knowsCopy = App.IsHeadlessToolArgs(new[] { "--screenshot-editor-test", "--out", "C:\\temp\\y.txt" });
            bool knowsUnknown = App.IsHeadlessToolArgs(new[] { "--dev-whatever", "--out", "C:\\temp\\z.txt" });
            bool knowsNone = App.IsHeadlessToolArgs(Array.Empty<string>());

            // Counts visible windows of the running WPF application; with no Application.Current
            // the count becomes -1, which fails the zero-window check just as any visible window
            // would.
            int windowsAfter = System.Windows.Application.Current?.Windows
                .OfType<System.Windows.Window>().Count(w => w.IsVisible) ?? -1;

            // Writes a marker line tagged with this process id through App.LogInstance; the block
            // below reads the log back to confirm the marker can be found.
            App.LogInstance("SELFTEST instance-lock 进程 pid=" + Environment.ProcessId);
            bool logWritable = false;
            try
            {
                // The path is built here under LocalApplicationData\TelveVo\logs, so the check
                // succeeds only if the marker text is found in this particular file.
                string p = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TelveVo", "logs", "single-instance.log");
                // Any IO or access exception is swallowed and leaves logWritable false, so an
                // unreadable log shows up as a FAIL result rather than an error line.
                logWritable = File.Exists(p) && File.ReadAllText(p).Contains("SELFTEST instance-lock");
            }
            catch { }

            // All six conditions must hold: both known switches accepted, unknown and empty
            // rejected, zero visible windows, and the marker found.
            bool pass = knowsCollapse && knowsCopy && !knowsUnknown && !knowsNone
                        && windowsAfter == 0 && logWritable;
            // Each sub-result is printed as True/False, so a FAIL can be traced to the condition
            // that broke.
            return "INSTANCE-LOCK-TEST"
                + "  已知自测参数放行=" + knowsCollapse + "/" + knowsCopy
                + " 不认识的参数要抢锁=" + (!knowsUnknown)
                + " 无参数要抢锁=" + (!knowsNone)
                + " 本进程窗口数=" + windowsAfter
                + " 日志可写=" + logWritable
                + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex)
        {
            // Because the method catches its own exceptions, a failure here yields a FAIL line and
            // does not abort the probes that run after it in HandleCommandLine.
            return "INSTANCE-LOCK-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
    }

    /// <summary>命中任一开关就执行对应自测并返回 true；否则返回 false。</summary>
    public static bool HandleCommandLine(string[] args)
    {
        // `--hold-clipboard-ms`：供截图测试使用——进程自己显式持有剪切板指定毫秒后释放。
        for (int hi = 0; hi < args.Length; hi++)
            if ((args[hi] ?? "").Trim().Equals("--hold-clipboard-ms", StringComparison.OrdinalIgnoreCase))
            {
                // Default hold time. If no argument follows, 8000 stays; if the next argument
                // fails to parse, TryParse sets ms to 0 and the check below restores 8000, as it
                // does for negative values, e.g. "--hold-clipboard-ms abc" holds for 8000 ms.
                int ms = 8000;
                if (hi + 1 < args.Length) int.TryParse(args[hi + 1], out ms);
                if (ms <= 0) ms = 8000;
                // A hidden popup window gives OpenClipboard an owner handle; the clipboard stays
                // held by this process for the whole sleep.
                var hw = ClipboardFast.CreateWindowExW(0x80u, "STATIC", "",
                    0x80000000u /*WS_POPUP*/, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (ClipboardFast.OpenClipboard(hw))
                {
                    // finally makes CloseClipboard run even if the sleep throws, so the clipboard
                    // is not left open.
                    try { System.Threading.Thread.Sleep(ms); }
                    finally { ClipboardFast.CloseClipboard(); }
                }
                // The window is destroyed only after the clipboard is closed; if OpenClipboard
                // failed, the sleep is skipped but the window is still destroyed and true
                // returned.
                if (hw != IntPtr.Zero) ClipboardFast.DestroyWindow(hw);
                // This switch is handled on its own: returning here means no test flags or --out
                // are examined in the same run.
                return true;
            }

        bool sidebarTest = false;
        bool convLineTest = false;
        bool bubbleCopyTest = false, windowSizeTest = false, minSizeTest = false, foldedChatTest = false, narrowAvatarTest = false, copyLatencyTest = false;
        bool screenshotTest = false, clickConvTest = false, screenshotOverlayTest = false, screenshotEditorTest = false, groupEmojiTest = false, scrollBarTest = false, avatarRingTest = false, themeSwatchTest = false, scrollbarHiddenTest = false;
        bool instanceLockTest = false;
        bool navIconColorTest = false, groupAvatarSimpleTest = false, searchContactsTest = false, hexColorAvatarTest = false;
        bool searchHighlightTest = false;
        bool notifySoundTest = false;
        bool bubbleWidthTest = false;
        bool bubbleReflowTest = false;
        bool avatarTextLimitTest = false;
        bool avatarColorTest = false;
        bool pinnedTileColorTest = false;
        string? outPath = null;
        // Single pass over the arguments: each is trimmed, null counts as empty, matching ignores
        // case, and unrecognised arguments are ignored. --out consumes the following argument via
        // ++i so the path is never read as a switch; a trailing --out with nothing after it is
        // ignored, and a later --out replaces an earlier one.
        for (int i = 0; i < args.Length; i++)
        {
            string a = (args[i] ?? "").Trim();
            if (a.Equals("--sidebar-collapse-test", StringComparison.OrdinalIgnoreCase)) sidebarTest = true;
            else if (a.Equals("--conv-line-test", StringComparison.OrdinalIgnoreCase)) convLineTest = true;
            else if (a.Equals("--bubble-copy-test", StringComparison.OrdinalIgnoreCase)) bubbleCopyTest = true;
            else if (a.Equals("--window-size-test", StringComparison.OrdinalIgnoreCase)) windowSizeTest = true;
            else if (a.Equals("--min-size-test", StringComparison.OrdinalIgnoreCase)) minSizeTest = true;
            else if (a.Equals("--folded-chat-test", StringComparison.OrdinalIgnoreCase)) foldedChatTest = true;
            else if (a.Equals("--narrow-avatar-test", StringComparison.OrdinalIgnoreCase)) narrowAvatarTest = true;
            else if (a.Equals("--copy-latency-test", StringComparison.OrdinalIgnoreCase)) copyLatencyTest = true;
            else if (a.Equals("--screenshot-test", StringComparison.OrdinalIgnoreCase)) screenshotTest = true;
            else if (a.Equals("--click-conv-test", StringComparison.OrdinalIgnoreCase)) clickConvTest = true;
            else if (a.Equals("--screenshot-overlay-test", StringComparison.OrdinalIgnoreCase)) screenshotOverlayTest = true;
            else if (a.Equals("--screenshot-editor-test", StringComparison.OrdinalIgnoreCase)) screenshotEditorTest = true;
            else if (a.Equals("--group-emoji-test", StringComparison.OrdinalIgnoreCase)) groupEmojiTest = true;
            else if (a.Equals("--scrollbar-test", StringComparison.OrdinalIgnoreCase)) scrollBarTest = true;
            else if (a.Equals("--avatar-ring-test", StringComparison.OrdinalIgnoreCase)) avatarRingTest = true;
            else if (a.Equals("--theme-swatch-test", StringComparison.OrdinalIgnoreCase)) themeSwatchTest = true;
            else if (a.Equals("--scrollbar-hidden-test", StringComparison.OrdinalIgnoreCase)) scrollbarHiddenTest = true;
            else if (a.Equals("--instance-lock-test", StringComparison.OrdinalIgnoreCase)) instanceLockTest = true; // 单实例锁自检
            else if (a.Equals("--nav-icon-color-test", StringComparison.OrdinalIgnoreCase)) navIconColorTest = true;
            else if (a.Equals("--group-avatar-simple-test", StringComparison.OrdinalIgnoreCase)) groupAvatarSimpleTest = true;
            else if (a.Equals("--search-contacts-test", StringComparison.OrdinalIgnoreCase)) searchContactsTest = true;
            else if (a.Equals("--hex-avatar-test", StringComparison.OrdinalIgnoreCase)) hexColorAvatarTest = true;
            else if (a.Equals("--search-highlight-test", StringComparison.OrdinalIgnoreCase)) searchHighlightTest = true;
            else if (a.Equals("--notify-sound-test", StringComparison.OrdinalIgnoreCase)) notifySoundTest = true;
            else if ( a.Equals("--bubble-width-test", StringComparison.OrdinalIgnoreCase)) bubbleWidthTest = true;
            else if ( a.Equals("--bubble-reflow-test", StringComparison.OrdinalIgnoreCase)) bubbleReflowTest = true;
            else if (a.Equals("--avatar-text-limit-test", StringComparison.OrdinalIgnoreCase)) avatarTextLimitTest = true;
            else if (a.Equals("--avatar-color-test", StringComparison.OrdinalIgnoreCase)) avatarColorTest = true;
            else if (a.Equals("--pinned-tile-color-test", StringComparison.OrdinalIgnoreCase)) pinnedTileColorTest = true;
            else if (a.Equals("--out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) outPath = args[++i];
        }
        // With no test flag set, the method reports nothing handled; --out on its own also returns
        // false and nothing is written.
        if (!sidebarTest && !convLineTest && !bubbleCopyTest && !windowSizeTest && !minSizeTest && !foldedChatTest && !narrowAvatarTest && !copyLatencyTest && !screenshotTest && !clickConvTest && !screenshotOverlayTest && !screenshotEditorTest && !groupEmojiTest && !scrollBarTest && !avatarRingTest && !themeSwatchTest && !scrollbarHiddenTest && !instanceLockTest && !navIconColorTest && !groupAvatarSimpleTest && !searchContactsTest && !hexColorAvatarTest && !searchHighlightTest && !notifySoundTest && !bubbleWidthTest && !bubbleReflowTest && !avatarTextLimitTest && !avatarColorTest && !pinnedTileColorTest) return false;

        // Results are collected in the fixed order of the blocks below, not the order in which the
        // switches appear on the command line.
        var lines = new List<string>();
        // One try covers every probe: an exception from any MainWindow constructor or Probe method
        // skips all probes after it, keeping lines already added and appending a PROBE-FAILED
        // line.
        try
        {

            if (sidebarTest)
            {
                // Each test builds its own MainWindow(true) rather than sharing one, so changes a
                // probe makes to its window instance are not seen by the next probe.
                var w = new MainWindow(true);
                lines.Add(w.ProbeSideCollapse());
            }
            if (convLineTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeConvRowLine());
            }
            if (bubbleCopyTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeBubbleCopy());
            }
            if (windowSizeTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeWindowNarrow());
            }
            if (minSizeTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeMinSizeGuard());
            }
            if (foldedChatTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeFoldedChat());
            }
            if (narrowAvatarTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeNarrowAvatar());
            }
            if (copyLatencyTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeCopyLatency());
            }
            if (screenshotTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeScreenshot());
            }
            if (clickConvTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeClickConvLog());
            }
            if (screenshotOverlayTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeScreenshotOverlay());
            }
            if (screenshotEditorTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeScreenshotEditor());
            }
            if (groupEmojiTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeGroupEmoji());
            }
            if (scrollBarTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeScrollBar());
            }
            if (avatarRingTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeAvatarRing());
            }
            if (themeSwatchTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeThemeSwatches());
            }
            if (scrollbarHiddenTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeScrollHidden());
            }
            if (instanceLockTest)
            {
                // Runs without a MainWindow; InstanceLockSelfTest catches its own exceptions, so
                // it cannot trigger the PROBE-FAILED path.
                lines.Add(InstanceLockSelfTest());
            }
            if (navIconColorTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeNavIconColors());
            }
            if (groupAvatarSimpleTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeSimpleGroupAvatar());
            }
            if (searchContactsTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeGlobalSearchAndContacts());
            }
            if (hexColorAvatarTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeHexColorAvatar());
            }
            if (searchHighlightTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeSearchHighlight());
            }
            if (notifySoundTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeNotifySound());
            }
            if (bubbleWidthTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeBubbleWidth());
            }
            if (bubbleReflowTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeBubbleReflow());
            }
            if (avatarTextLimitTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeAvatarTextLimit());
            }
            if (avatarColorTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbeAvatarColors());
            }
            if (pinnedTileColorTest)
            {
                var w = new MainWindow(true);
                lines.Add(w.ProbePinnedTileColor());
            }
        }
        catch (Exception ex)
        {
            lines.Add("PROBE-FAILED => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")");
        }

        // The report has at least one line here, since a test flag was set and either a probe line
        // or the failure line was added.
        string report = string.Join(Environment.NewLine, lines);
        try
        {
            // Writes UTF-8 without a byte order mark; a bare file name has no directory part, so
            // creation is skipped and the file lands relative to the current directory. Any
            // failure to create or write is swallowed.
            if (!string.IsNullOrWhiteSpace(outPath))
            {
                string? dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir!);
                File.WriteAllText(outPath!, report, new UTF8Encoding(false));
            }
        }
        catch { }
        // Console output is guarded too, and true is returned even if neither write succeeded, so
        // the caller treats the run as handled.
        try { Console.WriteLine(report); } catch { }
        return true;
    }
}
