/*
 * Checks the update server at most once per local calendar day and, when a newer package exists,
 * downloads it and records it in a JSON state file, so later runs that same day report it as ready
 * without contacting the server. StartAsync waits out the startup delay, calls RunOnceAsync and
 * passes a ready outcome to the tray callback. PendingDownload and PendingVersion are the shared
 * static state that InstallPending reads later. Only InstallPending calls
 * ClientUpdater.StartUpdater, so replacing the package needs both a ready run and the user's
 * click. HandleCommandLine runs the check twice against one state file to exercise the daily gate.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelveVo.Client.Services;

namespace TelveVo.Client.Services;

/// <summary>
/// 桌面版源码包自动更新（--0.1.110）：一天最多连上服务器查一次新版，有就下载好
/// （托盘里弹提示，用户想换就自己点），没有就安静待着。
///
/// 这里**永远不自己替换运行中的包**：一天最多查一次、下载好就等；
/// 替换是用户在托盘提示上自己点的那一下，由安装脚本完成（退出→替换→安装→启动）。
///
/// 自检：TelveVo.exe --auto-update-test [--out 文件] [--server URL] [--state 文件]
///   用同一份状态文件连跑两遍：第一遍会真查服务器、可能下载一个源码包；
///   第二遍应被"一天一次"的闸门挡住。两遍都不会调用 StartUpdater（REPLACE-STARTED=False）。
///   状态文件默认在临时目录。
/// </summary>
public static class AutoUpdater
{
    /// <summary>用户启动后等多久才开始第一次探测（要求 60 秒）。</summary>
    public const int StartupDelaySeconds = 60;

    /// <summary>默认状态文件：放在更新器目录里。</summary>
    public static string DefaultStatePath => Path.Combine(ClientUpdater.UpdaterDir, "autoupdate.json");

    /// <summary>已经下载好、等用户点安装的包（托盘提示用；没有就为 null）。</summary>
    public static DownloadResult? PendingDownload { get; private set; }

    /// <summary>已下载好的新版版本号（托盘提示用；没有就空）。</summary>
    public static string PendingVersion { get; private set; } = "";

    /// <summary>
    /// Persisted between runs. LastCheckDate holds the yyyy-MM-dd string from Today(), and the two
    /// Ready fields describe the last verified download; empty strings mean nothing is recorded.
    /// </summary>
    private sealed class State
    {
        public string LastCheckDate { get; set; } = "";
        public string ReadyVersion { get; set; } = "";
        public string ReadyZipPath { get; set; } = "";
    }

    /// <summary>
    /// A missing file, an unreadable file, malformed JSON or a JSON null all give a fresh State
    /// with an empty LastCheckDate, so the daily gate stays open and the next run queries the
    /// server.
    /// </summary>
    private static State ReadState(string path)
    {
        try
        {
            if (!File.Exists(path)) return new State();
            return JsonSerializer.Deserialize<State>(File.ReadAllText(path, Encoding.UTF8)) ?? new State();
        }
        catch { return new State(); }  // 文件写坏了就当没有，绝不挡住启动
    }

    /// <summary>
    /// Creates the parent directory first; a bare file name has no directory part and skips that
    /// step. Any failure is swallowed, so a lost write only means the gate is not recorded and the
    /// next run checks again.
    /// </summary>
    private static void WriteState(string path, State s)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Uses local time, not UTC, so the gate resets at local midnight: a check at 23:50 and another
    /// at 00:10 both reach the server.
    /// </summary>
    private static string Today() => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>今天是否已经查过。</summary>
    public static bool CheckedToday(string? statePath = null)
        => ReadState(statePath ?? DefaultStatePath).LastCheckDate == Today();

    /// <summary>
    /// 跑一次"检查 + 按需下载"。
    /// - statePath 只给测试用，默认用正式那个状态文件。
    /// - ignoreDailyGate：为 true 时不看"今天已经查过"那道闸。
    /// 永远不调用 StartUpdater、永远不替换运行中的包。
    /// </summary>
    public static async Task<AutoUpdateOutcome> RunOnceAsync(
        string baseUrl, string? statePath = null, bool ignoreDailyGate = false, CancellationToken ct = default)
    {
        var path = statePath ?? DefaultStatePath;
        var st = ReadState(path);
        var outcome = new AutoUpdateOutcome();
        // Captured once, so every write in this run stores the same date even if the awaits below
        // cross midnight.
        var today = Today();

        // ── 一天一更新 ────────────────────────────────────────
        // 今天已经查过就安静收手（不再向服务器要流量，也不再下第二份）；
        // 之前下好的包还在的话照样报 ready。
        if (!ignoreDailyGate && st.LastCheckDate == today)
        {
            outcome.Status = "skip";
            outcome.Why = "今天已经查过了（每天最多检查一次）";
            // A recorded package counts only while its zip is still on disk; if the zip was
            // deleted, the status stays "skip" and nothing is pending until a later day's check.
            if (!string.IsNullOrWhiteSpace(st.ReadyVersion) && File.Exists(st.ReadyZipPath))
            {
                outcome.Status = "ready";
                outcome.Version = st.ReadyVersion;
                outcome.ZipPath = st.ReadyZipPath;
                outcome.Why = "昨天/今天已经下好了，等用户点安装";
                // Restoring the statics here lets a restarted process offer an earlier download
                // through InstallPending without fetching it again.
                PendingDownload = new DownloadResult { Ok = true, Version = st.ReadyVersion, ZipPath = st.ReadyZipPath };
                PendingVersion = st.ReadyVersion;
            }
            return outcome;
        }

        var r = await ClientUpdater.CheckAsync(baseUrl, ct);
        if (!r.Ok)
        {
            // 取消/服务器连不上 = 没有"今天的结果"，下次再试（不落今日）。
            outcome.Status = "failed";
            outcome.Why = r.Why;
            return outcome;
        }

        // No update: today is recorded and any earlier ready record is cleared, so a package from
        // a previous day is no longer offered. The server's "older-version" status is reported as
        // "refused-older".
        if (!r.HasUpdate)
        {
            st.LastCheckDate = today;
            st.ReadyVersion = "";
            st.ReadyZipPath = "";
            WriteState(path, st);
            outcome.Status = r.Status == "older-version" ? "refused-older" : "no-update";
            outcome.Version = r.ServerVersion;
            outcome.Why = r.Why;
            return outcome;
        }

        var dl = await ClientUpdater.DownloadAsync(r, baseUrl, null, ct);
        // The state is left untouched here, so LastCheckDate does not advance and the next run
        // repeats the whole check and download.
        if (dl is null || !dl.Ok)
        {
            // 下载/校验失败：没有可安装内容，也不落今日——下次再完整试。
            outcome.Status = "failed";
            outcome.Why = dl?.Why ?? "下载失败";
            return outcome;
        }

        // ready：下好了、已校验。记下来给：托盘提示 + 同一天不再重下。
        st.LastCheckDate = today;
        st.ReadyVersion = dl.Version;
        st.ReadyZipPath = dl.ZipPath;
        WriteState(path, st);

        PendingDownload = dl;
        // Falls back to the server's version when the download result carries none.
        PendingVersion = dl.Version ?? r.ServerVersion;
        outcome.Status = "ready";
        outcome.Version = PendingVersion;
        outcome.ZipPath = dl.ZipPath;
        outcome.Why = "新版已下载并校验通过（等用户点托盘安装）";
        return outcome;
    }

    /// <summary>启动后到点跑一次（不阻塞 UI）；发现新版就 onReady 通知托盘弹提示。出错时返回 null。</summary>
    public static async Task<AutoUpdateOutcome?> StartAsync(string baseUrl, Action<AutoUpdateOutcome> onReady)
    {
        try
        {
            // Any exception, including one from RunOnceAsync, ends in a null result rather than
            // reaching the caller. onReady runs only for ready outcomes.
            await Task.Delay(TimeSpan.FromSeconds(StartupDelaySeconds));
            var o = await RunOnceAsync(baseUrl);
            if (o.Ready) onReady?.Invoke(o);
            return o;
        }
        catch { return null; }
    }

    /// <summary>
    /// 用户在托盘提示上点了"安装"：只有这一个动作会触发 StartUpdater。
    /// </summary>
    public static bool InstallPending(out string err)
    {
        err = "";
        try
        {
            // PendingDownload is set only by RunOnceAsync in this process, and the zip must still
            // exist when the user clicks.
            if (PendingDownload is null || !File.Exists(PendingDownload.ZipPath))
            {
                err = "还没有下好的新版";
                return false;
            }
            // This is the only call to StartUpdater in the class.
            return ClientUpdater.StartUpdater(PendingDownload, "托盘提示后用户点了安装", out err);
        }
        catch (Exception e)
        {
            err = e.Message;
            return false;
        }
    }

    /// <summary>
    /// 无界面自检：TelveVo.exe --auto-update-test [--out 文件] [--server URL] [--state 文件]
    /// 用同一份状态文件连跑两遍（一天一次的闸门才有被验到的机会）。
    /// 输出一行 key=value；READY 在两遍里任一为 true 都叫 READY=True。
    /// REPLACE-STARTED 恒为 False（无界面自检绝不调用 StartUpdater）。
    /// 有 --out 就把这一行写进文件，同时打印到控制台。
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        string? outPath = null, server = null, state = null;
        bool test = false;
        // Flags match case-insensitively after trimming, and each value is taken from the next
        // argument; a value flag in last position is ignored, as are unknown arguments. Without
        // the test flag the method returns false and normal startup continues.
        for (int i = 0; i < args.Length; i++)
        {
            var a = (args[i] ?? "").Trim();
            if (a.Equals("--auto-update-test", StringComparison.OrdinalIgnoreCase)) test = true;
            else if (a.Equals("--out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) outPath = args[++i];
            else if (a.Equals("--server", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) server = args[++i];
            else if (a.Equals("--state", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) state = args[++i];
        }
        if (!test) return false;

        // 测试不能去碰正式的那个状态文件（否则测完就把"今天已经查过"写进去了）。
        var statePath = state;
        // A new GUID directory is created for each run, so the first pass always starts from an
        // empty state and really queries the server.
        if (string.IsNullOrWhiteSpace(statePath))
        {
            var tmp = Path.Combine(Path.GetTempPath(), "obderel-autoupd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            statePath = Path.Combine(tmp, "autoupdate.json");
        }

        string? line = null;
        Exception? fatal = null;
        var done = new ManualResetEventSlim(false);
        // Runs on a background thread that blocks on both passes in turn; as a background thread
        // it does not keep the process alive if the wait below times out.
        new Thread(() =>
        {
            try
            {
                var first = RunOnceAsync(server!, statePath).GetAwaiter().GetResult();
                // 第二遍用同一份状态文件重跑：第一遍已落下"今天已经查过"，这一遍应被当天闸门挡住。
                var second = RunOnceAsync(server!, statePath).GetAwaiter().GetResult();

                var sb = new StringBuilder();
                sb.Append("AUTO-UPDATE-TEST");
                sb.Append("  LOCAL-VERSION=").Append(ClientUpdater.CurrentVersion);
                sb.Append("  RUN1=").Append(first.Status);
                sb.Append("  RUN1-VERSION=").Append(first.Version);
                sb.Append("  RUN2=").Append(second.Status);
                // True if either pass is ready. For example, if pass one downloads a package, pass
                // two is gated but still finds the zip, so both passes report ready.
                sb.Append("  READY=").Append(first.Ready || second.Ready);
                sb.Append("  REPLACE-STARTED=False");
                // Line breaks in the reasons are flattened so the result stays a single key=value
                // line.
                sb.Append("  WHY1=").Append((first.Why ?? "").Replace("\r", " ").Replace("\n", " "));
                sb.Append("  WHY2=").Append((second.Why ?? "").Replace("\r", " ").Replace("\n", " "));
                line = sb.ToString();
            }
            catch (Exception e) { fatal = e; }
            finally { done.Set(); }
        }) { IsBackground = true }.Start();

        // If the thread is still running after five minutes, line is still null and fatal is null,
        // which produces the timeout text.
        done.Wait(TimeSpan.FromMinutes(5));
        if (line is null)
            line = "AUTO-UPDATE-TEST-FAILED  "
                 + (fatal is null ? "超时（5 分钟没结束）" : fatal.GetType().Name + ": " + fatal.Message);
        // A failed file write is ignored and the console line is still printed. The method returns
        // true in every test-mode case, meaning the arguments were handled.
        try
        {
            if (!string.IsNullOrWhiteSpace(outPath))
            {
                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(outPath, line, new UTF8Encoding(false));
            }
        }
        catch { }
        try { Console.WriteLine(line); } catch { }
        return true;
    }
}
