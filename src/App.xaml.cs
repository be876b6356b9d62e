/*
 * Runs the WPF startup sequence and holds the state shared by every page. OnStartup installs crash
 * hooks first, then decides between headless tool mode, demo mode and a normal run. A normal run
 * takes a per-session named mutex, so a second launch only signals the running process to bring
 * its main window forward and then quits. Headless command-line tools are tried in a fixed order,
 * and the first one that claims the arguments ends startup. Otherwise the UI settings and theme
 * are loaded, and the app either resumes an automatic login or opens the login window with a
 * notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TelveVo.Client.Services;

namespace TelveVo.Client;

/// <summary>应用入口。放登录后的共享状态（API 客户端、实时连接、界面设置），各页面都能取。</summary>
public partial class App : System.Windows.Application
{
    // 单实例命名对象。`Local\` 前缀 = 只在同一 Windows 会话内共享。
    private const string SingleInstanceMutexName = "Local\\TelveVo.Client.SingleInstance";
    /// <summary>
    /// A later process opens this event by name and signals it; the process holding the mutex waits
    /// on it.
    /// </summary>
    private const string SingleInstanceShowEventName = "Local\\TelveVo.Client.ShowWindow";
    /// <summary>
    /// Kept in a static field so the owning mutex stays referenced for the life of the process; it
    /// is never released in this code.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showWindowEvent;
    private static Thread? _showWindowThread;

    /// <summary>本次启动拿到了单实例锁（或处于演示模式）时置位。</summary>
    internal static bool InstanceLockHeld { get; private set; }

    internal static long LastConversationId;

    /// <summary>置位则崩溃时不弹 MessageBox，仍写崩溃记录。默认 false。</summary>
    internal static bool SuppressCrashDialog;

    /// <summary>崩溃钩装好后置位。</summary>
    internal static bool CrashHooksInstalled;

    /// <summary>装崩溃钩：界面线程、后台线程、未观察的 Task 异常都写日志；界面线程的异常另弹提示并吞掉。</summary>
    internal static void InstallCrashHooks()
    {
        // Everything is wrapped in one try, so if any subscription throws, the ones after it are
        // skipped and CrashHooksInstalled stays false.
        try
        {
            // If Current is null this line throws and none of the three hooks are installed.
            Current.DispatcherUnhandledException += (_, ex) =>
            {
                var logPath = LogFiles.WriteCrash("界面线程 DispatcherUnhandledException", ex.Exception, null, null);
                if (!SuppressCrashDialog)
                {
                    // The notice names only the file under logs\ and is omitted when WriteCrash
                    // returns a null or empty path.
                    var where = string.IsNullOrEmpty(logPath) ? "" : "\n\n崩溃记录已写入：\nlogs\\" + Path.GetFileName(logPath);
                    System.Windows.MessageBox.Show("出了点问题：" + ex.Exception.Message + where, "青禾通", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Marking the exception handled keeps the UI thread and the app running after the
                // message box.
                ex.Handled = true;
            };
            // This handler only logs; it cannot stop the process from ending when IsTerminating is
            // true.
            AppDomain.CurrentDomain.UnhandledException += (_, ea) =>
            {
                LogFiles.WriteCrash("后台线程 AppDomain.UnhandledException（IsTerminating=" + ea.IsTerminating + "）", ea.ExceptionObject as Exception, null, null);
            };
            TaskScheduler.UnobservedTaskException += (_, ea) =>
            {
                try
                {
                    // Unobserved task faults go to a separate capped file (limit 1000000), and any
                    // failure while writing is swallowed.
                    LogFiles.AppendCapped("crash-unobserved.log",
                        ea.Exception.GetType().Name + ": " + ea.Exception.Message + Environment.NewLine + ea.Exception?.ToString(),
                        1000000L);
                }
                catch { }
            };
            CrashHooksInstalled = true;
        }
        catch { }
    }

    /// <summary>
    /// Resolves to %LOCALAPPDATA%\TelveVo\logs\single-instance.log and is rebuilt on each access.
    /// </summary>
    private static string InstanceLogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVo", "logs", "single-instance.log");

    /// <summary>往单实例日志追加一行（带时间戳），失败忽略。</summary>
    internal static void LogInstance(string line)
    {
        try
        {
            var dir = Path.GetDirectoryName(InstanceLogPath);
            // AppendAllText does not create missing folders, so the directory is ensured first.
            if (!string.IsNullOrWhiteSpace(dir)) { Directory.CreateDirectory(dir); }
            // UTF8Encoding(false) writes no BOM, so appended lines stay plain UTF-8.
            File.AppendAllText(InstanceLogPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine,
                new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>无头工具跑完后记一笔；若竟然建了窗口，以退出码 3 直接退出。</summary>
    private static bool DoneHeadless(string name)
    {
        // Counts only visible windows (a probe's never-shown MainWindow is no violation). With no
        // Application (Current null), the count is 0 and the run counts as clean.
        var windowCount = Current?.Windows.OfType<Window>().Count(w => w.IsVisible) ?? 0;
        LogInstance("headless 完成 " + name + " pid=" + Environment.ProcessId + " 窗口数=" + windowCount);
        // Any visible window counts as a violation, and the process exits with code 3 instead of
        // returning.
        if (windowCount > 0)
        {
            LogInstance("VIOLATION " + name + " 竟然建了 " + windowCount + " 个窗口 ⇒ 自退(exit 3)");
            Environment.Exit(3);
        }
        return true;
    }

    /// <summary>
    /// 抢单实例锁。已有实例时通知它把主窗口提到前台并返回 false；
    /// 抢到则起后台线程等待后来者的通知。出错时放行（返回 true）。
    /// </summary>
    private static bool TryAcquireSingleInstance()
    {
        try
        {
            // initiallyOwned is true, but the caller gets ownership only when createdNew is true;
            // otherwise another process in this session already holds the mutex.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                try
                {
                    // If the first instance has created the mutex but not yet the event,
                    // TryOpenExisting fails and the wake-up is silently dropped.
                    if (EventWaitHandle.TryOpenExisting(SingleInstanceShowEventName, out var showEvent))
                    {
                        showEvent.Set();
                        showEvent.Dispose();
                    }
                }
                catch { }
                // False is returned whether or not the signal got through, so this process never
                // builds a window.
                return false;
            }
            // AutoReset means each Set releases exactly one WaitOne, so every later launch
            // triggers one bring-to-front.
            _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, SingleInstanceShowEventName);
            _showWindowThread = new Thread(() =>
            {
                // The loop never ends; IsBackground lets the process exit without joining this
                // thread.
                while (true)
                {
                    try
                    {
                        _showWindowEvent!.WaitOne();
                        // Window calls must run on the UI thread, so they are marshalled through
                        // the Dispatcher and block until done.
                        Current?.Dispatcher.Invoke(() => BringMainWindowToFront());
                    }
                    catch { }
                }
            })
            { IsBackground = true, Name = "obderel-single-instance" };
            _showWindowThread.Start();
            return true;
        }
        catch
        {
            // Any failure while creating the mutex or event lets this process start normally
            // rather than block the user.
            return true;
        }
    }

    /// <summary>把主窗口显示、还原、激活并提到最前。</summary>
    private static void BringMainWindowToFront()
    {
        try
        {
            var win = Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (win == null) { return; }
            // Show un-hides the window, Normal restores it from minimized, and Activate gives it
            // focus.
            win.Show();
            win.WindowState = WindowState.Normal;
            win.Activate();
            // Toggling Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            win.Topmost = true;
            win.Topmost = false;
            win.Focus();
        }
        catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Crash hooks need Current, which is available here, so they are installed right after the
        // base call.
        base.OnStartup(e);

        // 先装崩溃钩与全局滚轮接管，无头分支也一样。
        InstallCrashHooks();
        try { Services.ScrollReveal.Install(); } catch { }

        // Headless means every -- flag is on the allowlist; see IsHeadlessToolArgs.
        bool headless = IsHeadlessToolArgs(e.Args);
        // Demo mode is on only when TELVEVO_DEMO is exactly "1".
        bool demo = string.Equals(Environment.GetEnvironmentVariable("TELVEVO_DEMO"), "1", StringComparison.Ordinal);
        if (demo)
        {
            // Demo mode claims the lock flag without touching the mutex, so several demo processes
            // can run side by side.
            InstanceLockHeld = true;
            var ds = Environment.GetEnvironmentVariable("TELVEVO_SERVER");
            // The server override is read only in demo mode.
            if (!string.IsNullOrWhiteSpace(ds)) { Api.SetBaseUrl(ds); }
        }
        LogInstance("启动 pid=" + Environment.ProcessId
            + " 参数=[" + string.Join(" ", e.Args) + "] 离屏自测=" + headless + " 演示=" + demo
            + " 有--参数=" + HasToolArgs(e.Args));

        // 【单实例】非无头、非演示模式下，第二个进程直接退出、不建窗口。
        if (!headless && !demo)
        {
            // Shutdown, then return, so the rest of startup, including any window creation, never
            // runs in the blocked process.
            if (!TryAcquireSingleInstance()) { LogInstance("拦截 pid=" + Environment.ProcessId + "：已有实例在跑，本进程不建窗口直接退出"); Shutdown(); return; }
            InstanceLockHeld = true;
            LogInstance("拿到单实例锁 pid=" + Environment.ProcessId);
        }
        // 只有 `--cardfold-preview` 才真折叠，其它情况一律停在展开态。
        TelveVo.Client.MainWindow.CardFoldAllExpandedForTest =
            !e.Args.Any(x => string.Equals(x, "--cardfold-preview", StringComparison.OrdinalIgnoreCase));

        // 各无头工具认出自己的参数就处理完并返回，不开主窗口。
        if (ClientUpdater.HandleCommandLine(e.Args)) { DoneHeadless("ClientUpdater"); return; }
        // The tool checks run even when headless is false, and the first match wins. These three
        // end the process with exit code 0, while most of the others only return from OnStartup.
        if (AutoUpdater.HandleCommandLine(e.Args)) { DoneHeadless("AutoUpdater"); Environment.Exit(0); return; }
        if (TrayMenuProbe.HandleCommandLine(e.Args)) { DoneHeadless("TrayMenuProbe"); Environment.Exit(0); return; }
        if (SidebarProbe.HandleCommandLine(e.Args)) { DoneHeadless("SidebarProbe"); Environment.Exit(0); return; }
        if (CardFormSelfTest.HandleCommandLine(e.Args)) { DoneHeadless("CardFormSelfTest"); return; }
        if (ClipboardSelfTest.HandleCommandLine(e.Args)) { DoneHeadless("ClipboardSelfTest"); return; }
        if (SearchPanelPreview.HandleCommandLine(e.Args)) { DoneHeadless("SearchPanelPreview"); return; }
        if (InputCardPreview.HandleCommandLine(e.Args)) { DoneHeadless("InputCardPreview"); return; }
        if (SelectMemberPreview.HandleCommandLine(e.Args)) { DoneHeadless("SelectMemberPreview"); return; }
        if (ListPreview.HandleCommandLine(e.Args)) { DoneHeadless("ListPreview"); return; }
        if (CardTablePreview.HandleCommandLine(e.Args)) { DoneHeadless("CardTablePreview"); return; }
        if (CardSubmitPreview.HandleCommandLine(e.Args)) { DoneHeadless("CardSubmitPreview"); return; }
        if (CardMultiSelectPreview.HandleCommandLine(e.Args)) { DoneHeadless("CardMultiSelectPreview"); return; }
        if (RealtimeResilienceSelfTest.HandleCommandLine(e.Args)) { DoneHeadless("RealtimeResilienceSelfTest"); return; }
        if (AtTagDisplayPreview.HandleCommandLine(e.Args)) { DoneHeadless("AtTagDisplayPreview"); return; }
        if (CardFoldPreview.HandleCommandLine(e.Args)) { DoneHeadless("CardFoldPreview"); return; }
        if (BubbleColorPreview.HandleCommandLine(e.Args)) { DoneHeadless("BubbleColorPreview"); return; }
        if (CardPerfPreview.HandleCommandLine(e.Args)) { DoneHeadless("CardPerfPreview"); return; }
        if (WheelScrollTest.HandleCommandLine(e.Args)) { DoneHeadless("WheelScrollTest"); return; }
        if (CrashGuardTest.HandleCommandLine(e.Args)) { DoneHeadless("CrashGuardTest"); return; }
        if (CrashLogTest.HandleCommandLine(e.Args)) { DoneHeadless("CrashLogTest"); return; }
        if (CrashHookLiveTest.HandleCommandLine(e.Args)) { DoneHeadless("CrashHookLiveTest"); return; }
        if (WheelStressTest.HandleCommandLine(e.Args)) { DoneHeadless("WheelStressTest"); return; }

        // 加载界面设置并应用主题
        Ui = UiSettings.Load();
        // The theme is applied before any window is created, so the first window already uses it.
        Services.Theme.Apply(Ui.Theme);
        ClientUpdater.WriteAliveBeacon();
        // 建桌面快捷方式（只建一次）
        DesktopShortcut.EnsureOnce();
        // 自动登录成功就直接进主窗口，否则开登录页（带上进不去的原因，比如登录过期）
        if (AutoLogin.TryResume(Ui)) { return; }
        var acc = AccountStore.Shared.CurrentAccount;
        // NoticeFor may return null, which becomes an empty notice on the login window.
        new LoginWindow(false, "", "", AutoLogin.NoticeFor(AutoLogin.Decide(acc, Ui.AutoLogin), acc) ?? "").Show();
    }

    /// <summary>
    /// Both shared instances are created once when the App type initializes and live for the whole
    /// process.
    /// </summary>
    public static ObderelApi Api { get; } = new();
    public static ChatConnection Chat { get; } = new();
    /// <summary>界面设置，启动时加载。</summary>
    public static UiSettings Ui { get; private set; } = new();

    /// <summary>最近一次用户交互动作（带时分秒毫秒）。</summary>
    internal static volatile string LastAction = "";

    /// <summary>记录最近一次用户交互（写一条带时分秒 ms 的短串）。</summary>
    internal static void NoteAction(string action)
    {
        var t = DateTime.Now;
        // For example, a call with "send" at 14:03:07.125 stores "14:03:07.125 send"; volatile
        // makes the newest string visible to other threads.
        LastAction = t.ToString("HH:mm:ss.fff") + " " + action;
    }

    /// <summary>参数里是否有任何以 -- 开头的开关。</summary>
    internal static bool HasToolArgs(string[] args) => args.Any(a => a.StartsWith("--", StringComparison.Ordinal));

    /// <summary>
    /// 所有 -- 开关都在无头工具名单里才算无头运行；没有开关或有名单外的开关则照常开主窗口。
    /// 新加无头工具参数时要同时加进名单。
    /// </summary>
    internal static bool IsHeadlessToolArgs(string[] args)
    {
        // 不能因存在任意以 -- 开头的参数就判定为无头工具。
        var flagged = args.Where(a => a.StartsWith("--", StringComparison.Ordinal)).ToList();
        // A launch with no -- flags, such as a plain double-click, is never headless.
        if (flagged.Count == 0) { return false; }
        // Only tokens that start with -- are checked, so values are ignored. ["--png","a.png"] is
        // headless, but ["--png","--foo"] is not, because --foo is off the list.
        return flagged.All(a => HeadlessArgAllowlist.Contains(a));
    }

    /// <summary>
    /// OrdinalIgnoreCase makes "--PNG" match "--png".
    /// </summary>
    private static readonly HashSet<string> HeadlessArgAllowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "--check-update", "--download", "--out", "--server", "--limit",
        "--png", "--img", "--session", "--live-session", "--url", "--zip",
        "--to", "--ms", "--auto-update-test", "--tray-menu-test",
        "--sidebar-collapse-test", "--conv-line-test", "--bubble-copy-test",
        "--window-size-test", "--min-size-test", "--folded-chat-test",
        "--narrow-avatar-test", "--copy-latency-test", "--hold-clipboard-ms",
        "--screenshot-test", "--screenshot-overlay-test", "--screenshot-editor-test",
        "--click-conv-test", "--group-emoji-test", "--scrollbar-test", "--scrollbar-hidden-test",
        "--avatar-ring-test", "--theme-swatch-test", "--cardform-selftest", "--clipboard-selftest",
        "--searchpanel-preview", "--inputcard-preview", "--selmember-preview", "--list-preview",
        "--preview-screen", "--preview-side-collapsed", "--preview-side-narrow", "--preview-folded",
        "--preview-real-avatars", "--preview-window-width", "--preview-nav-demo",
        "--preview-state", "--preview-width", "--preview-height",
        "--update-version-test", "--instance-lock-test",
        "--nav-icon-color-test", "--group-avatar-simple-test", "--search-contacts-test",
        "--hex-avatar-test", "--search-highlight-test", "--notify-sound-test", "--bubble-width-test", "--bubble-reflow-test",
        "--avatar-text-limit-test", "--avatar-color-test", "--pinned-tile-color-test",
        "--cardtable-preview", "--cardsubmit-preview", "--cardfold-preview",
        "--bubblecolor-preview", "--cardperf-preview", "--cardmultiselect-preview", "--wheel-scroll-test",
        "--crash-guard-test", "--crash-log-test", "--crash-hook-live-test", "--wheel-stress-test",
        "--realtime-selftest", "--attag-preview", "--phase", "--payload", "--legacy",
        "--state", "--keep-clipboard", "--list-live", "--hit-probe", "--group-avatar-test", "--favorites-test",
        "--account-panel-test", "--form-fill-test", "--formjson-dir", "--person-card-test", "--camera-test",
        "--voice-test", "--storebadge-test", "--re-edit-test", "--recall-preview-test", "--member-avatar-test",
        "--thumb-test", "--direct-ui-test", "--conv-signature-test", "--pending-send-test", "--sidebar-notify-test",
        "--title-initial-test", "--img-route-test", "--nav-color-test",
    };
}
