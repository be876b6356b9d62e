/*
 * Checks a server for a newer client build, downloads and verifies the package, and hands the
 * actual file replacement to an external script launched through cmd.exe. The steps run in the
 * order CheckAsync, then DownloadAsync, then StartUpdater. Each step reports its outcome through
 * Ok/Why fields or an err string rather than by throwing, and that outcome decides the next step
 * or the message shown. Every version decision goes through ParseVersionParts and CompareVersions
 * against the compiled-in BuildVersion, and StartUpdater checks the version again on its own
 * before launching anything. Working files (stage folders, alive.json, update.log, script copies)
 * live under UpdaterDir, and HandleCommandLine runs the same checks headless and ends the process
 * with an exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TelveVo.Client.Services
{
    /// <summary>
    /// 客户端自检查更新。
    ///   启动后静默查一次（只显示状态栏一行）→
    ///   右键托盘菜单「检查更新…」手动查 →
    ///   有 → 弹窗写明【当前版本 / 新版本】→ 用户确认才装。
    ///
    /// 【这是最危险的一段代码 —— 写它之前先读这里】
    ///   更新一旦写挂，整个客户端都会挂；而客户端挂了就连不上更新器拿第二版，是死局。
    ///   所以反推所有设计：
    ///     1. 替换是「进程外」换的：客户端只把新版解压到 stage，把换文件交给
    ///        外部的 更新器/Install-ClientUpdate.ps1 做（独立部署，不混进 TelveVo.Cli）。
    ///     2. 绝不带着活客户端硬换文件。
    ///     3. 新版起不来 → 退回旧版，用户不会打不开。
    ///     4. 下载必须校验 md5 + 大小 + 解压后内层 version.json 与检查版本一致，
    ///        任何一条不过 → 不更新，状态说明白。
    /// </summary>
    public static class ClientUpdater
    {
        // 版本号是【编译进来的字面量】—— 历史教训：曾把它做成从 version.json 读（ReadLocalVersion），
        // 结果文件一丢（被旧式一键更新的 Expand-Archive -Force 覆盖掉）就读不到，回退 "beta.0" ⇒
        // 启动自更新看见本机比服务端版本号小 ⇒ 每次启动都无条件拉旧版覆盖。
        // 版本号就该跟着 exe 走，不跟 version.json 走。
        public const string BuildVersion = "0.1.111";
        /// <summary>
        /// Every comparison in this class uses this compiled value, so the running version is
        /// judged by the exe itself and never by a file on disk.
        /// </summary>
        public static string CurrentVersion => BuildVersion;


        /// <summary>
        /// 解析 "0.1.74-beta.81" / "v0.1.74-beta.81" 这种带 beta 后缀的版本号成 int[]。
        /// 规则：去掉开头的 v/V，按 '.' 切段；每段取开头的纯数字部分；任一段读不出数字就算看不懂。
        /// </summary>
        internal static int[] ParseVersionParts(string v)
        {
            // Null, empty or blank input returns null, which CompareVersions turns into "cannot
            // compare".
            if (string.IsNullOrWhiteSpace(v)) return null;
            string s = v.Trim();
            // Only one leading v/V is removed. For "vv1.0" the first segment becomes "v1", which
            // has no leading digits, so the whole version is rejected.
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            string[] segs = s.Split('.');
            var parts = new System.Collections.Generic.List<int>();
            foreach (string seg in segs)
            {
                // Only the leading digits of a segment count. "0.1.74-beta.81" splits into "0",
                // "1", "74-beta" and "81", giving [0,1,74,81]. The "-beta" text is dropped and
                // never compared.
                string digits = new string(System.Linq.Enumerable.TakeWhile(seg, char.IsDigit).ToArray());
                if (digits.Length == 0) return null;          // 这一段一个数字都没有 ⇒ 这一版号看不懂
                int n;
                // A digit run beyond int range, such as "99999999999", fails TryParse and makes
                // the whole version unreadable instead of overflowing.
                if (!int.TryParse(digits, out n)) return null; // 塞不进 int ⇒ 不敢比，归入「看不懂」
                parts.Add(n);
            }
            return parts.Count > 0 ? parts.ToArray() : null;
        }

        /// <summary>
        /// 比较两个版本：返回 &gt;0 = a 比 b 新，0 = 一样，&lt;0 = a 比 b 旧，null = 比不了（任一端读不出来）。
        /// </summary>
        internal static int? CompareVersions(string a, string b)
        {
            int[] pa = ParseVersionParts(a), pb = ParseVersionParts(b);
            if (pa == null || pb == null) return null;
            // The shorter version is padded with zeros. "1.2" against "1.2.0" compares equal, and
            // "1.2" against "1.2.1" gives -1.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                // The first differing segment decides. "0.1.45" against "0.1.44" returns 1 at
                // index 2, whatever follows.
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// 「有没有更新」的最终判据。【口径：只要看版本号】
        ///   服务端版本号 ＞ 本机版本号 ⇒ 有。否则（一样 / 服务端更旧）⇒ 没有。
        ///   比不了（其中一个读不出来）⇒ 不敢更新（宁可不更新，也不拿读不懂的版本硬换）。
        /// </summary>
        internal static bool ShouldUpdate(string localVersion, string serverVersion)
        {
            // The server version goes first, so a positive result means the server is newer. A
            // null (unreadable) result also gives false.
            int? c = CompareVersions(serverVersion, localVersion);
            return c.HasValue && c.Value > 0;
        }

        /// <summary>更新器工作区：%LOCALAPPDATA%\TelveVoUpdater（故意 LocalAppData，不进 OneDrive）</summary>
        public static string UpdaterDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVoUpdater");
        /// <summary>
        /// Downloaded zips (client-&lt;ver&gt;.zip) and extracted folders (x-&lt;ver&gt;) go here,
        /// and StartUpdater passes the extracted folder to the script.
        /// </summary>
        private static string StageRoot => Path.Combine(UpdaterDir, "stage");
        /// <summary>
        /// Written by WriteAliveBeacon on each call; nothing in this class reads it back.
        /// </summary>
        private static string AlivePath => Path.Combine(UpdaterDir, "alive.json");

        // ─────────────────────── 命令行探头（无人值守）───────────────────────
        /// <summary>
        /// 命令行探头：把「查更新 / 探下载」真的跑起来，不弹窗、不等人。
        ///   结果落到 --out &lt;文件&gt;，同时打到 stdout。
        ///   这是给机器用的快照，不是给人看的；人看的是下面那些弹窗。
        /// </summary>
        public static bool HandleCommandLine(string[] args)
        {
            // Returning false means this is not a probe run, so the caller continues with normal
            // startup.
            if (args == null) return false;
            // 自检 A（最轻，不碰网络、不碰磁盘）：版本比较口径。
            for (int i = 0; i < args.Length; i++)
            {
                // The version self-test takes precedence over every other flag, even when
                // --check-update is also given, and it never touches the network.
                if (args[i].Equals("--update-version-test", StringComparison.OrdinalIgnoreCase))
                {
                    string testOut = "";
                    // The loop stops one short of the end so args[j + 1] always exists. If --out
                    // appears twice, the last one wins.
                    for (int j = 0; j < args.Length - 1; j++)
                        if (args[j].Equals("--out", StringComparison.OrdinalIgnoreCase)) testOut = args[j + 1];
                    RunVersionCompareSelfTest(testOut);
                    return true;
                }
            }

            bool any = false;
            string server = "", outFile = "";
            bool download = false;
            // --server and --out consume the following argument through ++i, so their values are
            // never read as flags. A trailing --server with no value is ignored, and ResolveServer
            // falls back to its usual order.
            for (int i = 0; i < args.Length; i++)
            {
                // Null arguments are read as empty strings and match no flag.
                string a = (args[i] ?? "").Trim();
                if (a.Equals("--check-update", StringComparison.OrdinalIgnoreCase)) any = true;
                else if (a.Equals("--download", StringComparison.OrdinalIgnoreCase)) download = true;
                else if (a.Equals("--server", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) server = args[++i];
                else if (a.Equals("--out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) outFile = args[++i];
            }
            // --download without --check-update does nothing here; only --check-update turns the
            // probe on.
            if (!any) return false;

            // Captured by the thread lambda and set only when a probe throws, for example when
            // writing the --out file fails.
            Exception err = null;
            // 用一条单独的后台线程跑探头，避免在调用方的 STA 线程上同步等待网络请求挂死。
            var th = new Thread(() =>
            {
                try
                {
                    if (download) RunDownloadProbe(server, outFile);
                    else          RunCheckProbe(server, outFile);
                }
                catch (Exception ex) { err = ex; }
            }) { IsBackground = true };
            // The probe runs on its own background thread, and Join blocks the caller until it
            // finishes. Exit code 0 means the probe ran, not that an update exists.
            th.Start();
            th.Join();
            if (err == null) Environment.Exit(0);

            // On error, writes a line with the same key=value shape so one parser handles both
            // outcomes. Line breaks in the message are flattened, and the try ensures a failing
            // write still reaches Exit(1).
            try { WriteProbeFile("STATUS=probe-error  OK=False  HAS-UPDATE=False  CAN-UPDATE=False" +
                                 "  LOCAL-VERSION=" + CurrentVersion + "  SERVER=" + server +
                                 "  WHY=" + (err.GetType().Name + ": " + err.Message).Replace("\r", " ").Replace("\n", " "),
                                 outFile); } catch { }
            Environment.Exit(1);
            return true;
        }

        /// <summary>
        /// 探头结果写到哪里：写 --out 指的文件，同时打到 stdout（stdout 是最后兜底）。
        /// </summary>
        private static void WriteProbeFile(string line, string outFile)
        {
            // A blank outFile skips the file, so the line only goes to stdout.
            if (!string.IsNullOrWhiteSpace(outFile))
            {
                string dir = Path.GetDirectoryName(outFile);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                // Overwrites the file, UTF-8 without BOM.
                File.WriteAllText(outFile, line, new UTF8Encoding(false));
            }
            // Console output comes after the file write, so if the file write throws, nothing
            // reaches stdout from this call.
            try { Console.WriteLine(line); } catch { }
        }

        /// <summary>
        /// 自检 A：把「只看版本号」的判据跑三条并列出来。
        ///   纯算法、什么都不碰 ⇒ 最适合拿来当客户端自检。
        /// </summary>
        private static void RunVersionCompareSelfTest(string outFile)
        {
            var sb = new System.Text.StringBuilder();
            bool allPass = true;
            // The local function adds to sb and allPass. Case ① calls ShouldUpdate("0.1.45",
            // "0.1.44"), where the server is older, so false is expected.
            void Check(string label, string local, string server, bool wantUpdate)
            {
                bool got = ShouldUpdate(local, server);
                bool pass = got == wantUpdate;
                allPass &= pass;
                sb.Append(label)
                  .Append(" 本机 ").Append(local).Append(" vs 服务端 ").Append(server)
                  .Append(" ⇒ ").Append(got ? "有更新" : "无更新")
                  .Append("（期望 ").Append(wantUpdate ? "有更新" : "无更新").Append("）")
                  .Append(pass ? " PASS" : " FAIL").Append('\n');
            }
            // ① 服务端比本机旧
            Check("①", "0.1.45", "0.1.44", false);
            // ② 正向
            Check("②", "0.1.44", "0.1.45", true);
            // ③ 相等
            Check("③", "0.1.45", "0.1.45", false);
            // Any FAIL line above flips the final verdict, and the process exit code follows it.
            sb.Append(allPass ? "UPDATE-VERSION-TEST => PASS" : "UPDATE-VERSION-TEST => FAIL");
            WriteProbeFile(sb.ToString(), outFile);
            // 任一条判错都 exit 1
            Environment.Exit(allPass ? 0 : 1);
        }

        private static void RunCheckProbe(string serverArg, string outFile)
        {
            // Blocks on CheckAsync synchronously. This is only called from the dedicated thread
            // that HandleCommandLine starts.
            string baseUrl = ResolveServer(serverArg);
            var chk = CheckAsync(baseUrl).GetAwaiter().GetResult();
            // CR/LF are replaced so the whole snapshot stays on one line.
            string why = (chk.Why ?? "").Replace("\r", " ").Replace("\n", " ");
            WriteProbeFile(new System.Text.StringBuilder()
                .Append("STATUS=").Append(chk.Status)
                .Append("  OK=").Append(chk.Ok)
                .Append("  HAS-UPDATE=").Append(chk.HasUpdate)
                .Append("  CAN-UPDATE=").Append(chk.CanUpdate)
                .Append("  LOCAL-VERSION=").Append(CurrentVersion)
                .Append("  SERVER-VERSION=").Append(chk.ServerVersion)
                .Append("  SERVER-MD5=").Append(chk.ServerMd5)
                .Append("  SERVER-SIZE=").Append(chk.ServerSize)
                .Append("  SOURCE=").Append(chk.Source)
                .Append("  SERVER=").Append(baseUrl)
                .Append("  RAW-LEN=").Append((chk.RawBody ?? "").Length)
                .Append("  WHY=").Append(why).ToString(),
                outFile);
        }

        private static void RunDownloadProbe(string serverArg, string outFile)
        {
            string baseUrl = ResolveServer(serverArg);
            var chk = CheckAsync(baseUrl).GetAwaiter().GetResult();
            // The download is attempted even when the check allows no update. DownloadAsync then
            // returns Ok=false with the check status in Why, which appears as DL-WHY.
            var dl  = DownloadAsync(chk, baseUrl).GetAwaiter().GetResult();
            string why = (dl.Why ?? "").Replace("\r", " ").Replace("\n", " ");
            WriteProbeFile(new System.Text.StringBuilder()
                .Append("CHECK-STATUS=").Append(chk.Status)
                .Append("  CAN-UPDATE=").Append(chk.CanUpdate)
                .Append("  DL-OK=").Append(dl.Ok)
                .Append("  DL-VERSION=").Append(dl.Version)
                .Append("  DL-SIZE=").Append(dl.Size)
                .Append("  DL-MD5=").Append(dl.Md5)
                .Append("  SERVER-MD5=").Append(chk.ServerMd5)
                .Append("  SERVER-SIZE=").Append(chk.ServerSize)
                .Append("  DL-WHY=").Append(why).ToString(),
                outFile);
        }

        /// <summary>服务端地址：--server 参数 ▸ 环境变量 TELVEVO_UPDATE_SERVER ▸ 当前账号的服务器 ▸ 默认服务端</summary>
        public static string ResolveServer(string serverArg)
        {
            // The order is: explicit argument, then environment variable, then the current
            // account's server, then DefaultServer.
            if (!string.IsNullOrWhiteSpace(serverArg)) return serverArg.Trim();
            try
            {
                string env = Environment.GetEnvironmentVariable("TELVEVO_UPDATE_SERVER");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            }
            catch { }
            try
            {
                // Failures reading the account store are swallowed, so a broken account setup
                // still falls back to DefaultServer.
                string sv = (AccountStore.Shared.CurrentAccount?.Server ?? "").Trim();
                if (sv.Length > 0) return sv;
            }
            catch { }
            return DefaultServer;
        }

        /// <summary>公网默认服务端</summary>
        public const string DefaultServer = "http://203.0.113.10:5081";

        // ─────────────────────────── 存活信标 ───────────────────────────
        /// <summary>写一份存活信标 alive.json（版本、exe 路径、进程号、时间）。</summary>
        public static void WriteAliveBeacon()
        {
            try
            {
                Directory.CreateDirectory(UpdaterDir);
                // Records version, exe path, process id and local time (no time zone) of the
                // running client.
                var payload = new
                {
                    ver  = CurrentVersion,
                    exe  = Environment.ProcessPath ?? "",
                    pid  = Environment.ProcessId,
                    time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                // Compact JSON without BOM, overwriting the previous beacon.
                File.WriteAllText(AlivePath,
                    System.Text.Json.JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false }),
                    new UTF8Encoding(false));
            }
            catch { /* 信标写不了不影响启动 */ }
        }

        // ─────────────────────────── 查版本（只看版本号）───────────────────────────
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// 查服务端最新版。【とにかく不能在客户端主流程上崩】—— 任何网络异常都折成 Ok=false + Why，
        /// 由调用方写一行状态说「查不了」，绝不弹错盖住登录框。
        /// </summary>
        public static async Task<UpdateCheckResult> CheckAsync(string baseUrl, CancellationToken ct = default)
        {
            // r starts with Ok false, so every early return below reports a failure unless a
            // branch sets Ok.
            var r = new UpdateCheckResult();
            string b = (baseUrl ?? "").Trim().TrimEnd('/');
            if (b.Length == 0) b = DefaultServer;
            if (!b.StartsWith("http", StringComparison.OrdinalIgnoreCase)) b = "http://" + b;

            // 接口是 /api/client-update/version?current=<本机版本>。
            string url = b + "/api/client-update/version?current=" + Uri.EscapeDataString(CurrentVersion);
            int code; string body;
            try
            {
                // Uses the shared HttpClient with a 20-second timeout. A cancelled ct also raises
                // TaskCanceledException and lands in the net-timeout branch.
                using (var resp = await Http.GetAsync(url, ct))
                {
                    code = (int)resp.StatusCode;
                    body = await resp.Content.ReadAsStringAsync(ct);
                }
            }
            catch (TaskCanceledException)
            {
                r.Status = "net-timeout"; r.Why = "查更新超时了（网络慢或者服务器没响应）。不影响你继续用。";
                return r;
            }
            catch (Exception ex)
            {
                r.Status = "net-fail"; r.Why = "连不上服务器，查不了更新。不影响你继续用。（" + ex.Message + "）";
                return r;
            }

            // RawBody is capped at 2000 characters plus a marker, which keeps the Why texts and
            // the probe's RAW-LEN bounded.
            r.RawBody = body != null && body.Length > 2000 ? body.Substring(0, 2000) + "…（截断）" : (body ?? "");
            // A non-200 response still keeps its body in RawBody for diagnosis, but is never
            // parsed.
            if (code != 200)
            {
                r.Status = "http-" + code; r.Why = $"服务器回了 HTTP {code}，查不了更新。";
                return r;
            }

            // 服务端是「信封」：版本号必须从 data 里取，直接 body.version 必然是空。
            JsonDocument doc;
            // Invalid JSON becomes parse-fail with the raw text attached.
            try { doc = JsonDocument.Parse(body ?? ""); }
            catch (Exception ex) { r.Status = "parse-fail"; r.Why = "服务器返回的不是合法 JSON（" + ex.Message + "）。原始返回：" + r.RawBody; return r; }

            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            { r.Status = "parse-fail"; r.Why = "服务器返回的不是一个对象（不是信封形状）。原始返回：" + r.RawBody; return r; }

            JsonElement data;
            // The expected shape is {"data":{"version":..., "md5":..., "size":...}}. When it is
            // missing, the message lists the root property names to show what came back instead.
            if (!root.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.Object)
            { r.Status = "parse-fail"; r.Why = "信封里没有 data 对象（根上的字段是：" + string.Join("|", root.EnumerateObject().Select(p => p.Name)) + "）。版本号在 data 里面，不在根上。原始返回：" + r.RawBody; return r; }

            // S and L never return null, so the Trim on ServerVersion below cannot hit a null.
            r.ServerVersion = S(data, "version");
            r.ServerMd5     = S(data, "md5");
            r.ServerSize    = L(data, "size");
            r.PublishedAt   = S(data, "publishedAt");
            r.Notes         = S(data, "notes");
            r.Source        = S(data, "source");

            // 版本号为空时分两种：
            //   source 指明服务端那一版的清单取不到 ⇒ server-no-manifest；
            //   其余 ⇒ empty-version（服务端没吐出版本号）。绝不能塌缩成 bad-version。
            if (r.ServerVersion.Trim().Length == 0)
            {
                string src = r.Source;
                // Only these two source values mean the server lacks a manifest; any other blank
                // version is empty-version.
                if (src == "manifest-missing" || src == "manifest-bad")
                { r.Status = "server-no-manifest"; r.Why = $"服务端说它那一版取不到（source={r.Source}），所以没法更新。原始返回：" + r.RawBody; }
                else
                { r.Status = "empty-version"; r.Why = "服务器回了 data，但 data.version 是【空的】—— 这不是\"版本不对\"，是\"没取到版本号\"。原始返回：" + r.RawBody; }
                return r;
            }

            // 「有没有更新」只看一个问题：
            //   服务端版本号 ＞ 本机版本号 ⇒ 有新版；其余一律没有。
            int? cmp = CompareVersions(r.ServerVersion, CurrentVersion);
            // Null means one side is unreadable. Ok stays true because the server did answer,
            // which keeps this apart from network failures.
            if (cmp == null)
            {
                // 比不了（两端有一个读不出来）⇒ 不敢更新（宁可不更新，也不拿读不懂的版本硬换）——
                // 但「没更新」不等于「报错」。
                r.Ok = true; r.Status = "bad-version"; r.HasUpdate = false;
                r.Why = $"版本号看不懂（服务器「{r.ServerVersion}」/ 本机「{CurrentVersion}」）⇒ 不敢更新，客户端照常用。";
                return r;
            }
            if (cmp.Value == 0)
            {
                r.Ok = true; r.Status = "same-version"; r.HasUpdate = false;
                r.Why = "已经是最新版（" + CurrentVersion + "）。";
                return r;
            }
            // A server version older than the local one is ignored, so the client is never
            // downgraded.
            if (cmp.Value < 0)
            {
                r.Ok = true; r.Status = "older-version"; r.HasUpdate = false;
                r.Why = $"服务器上是 {r.ServerVersion}，比本机 {CurrentVersion} 旧 ⇒ 忽略（不许降级）。";
                return r;
            }

            // This is the only path that sets HasUpdate to true.
            r.Ok = true; r.Status = "ok"; r.HasUpdate = true;
            r.Why = $"有新版：{r.ServerVersion}（本机 {CurrentVersion}）。";
            return r;
        }

        private static string S(JsonElement d, string name)
        {
            JsonElement v;
            // Missing, null or non-string values all become "". For example, "version": 12 reads
            // as empty and leads to empty-version.
            return d.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
        }
        private static long L(JsonElement d, string name)
        {
            JsonElement v;
            if (!d.TryGetProperty(name, out v)) return 0;
            // Accepts both 1048576 and "1048576". Anything else returns 0, which DownloadAsync
            // treats as "size not reported".
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)) return n;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out long m)) return m;
            return 0;
        }

        // ─────────────────────────── 下载新版 ───────────────────────────
        /// <summary>
        /// 下载新版 zip 到 stage\client-&lt;ver&gt;.zip，并校验：大小 ⇒ md5 ⇒ zip 里有客户端主程序 ⇒
        /// 内层 version.json 的 version 与检查时的版本一致。任何一条不过 ⇒ Ok=false。
        /// </summary>
        public static async Task<DownloadResult> DownloadAsync(
            UpdateCheckResult chk, string baseUrl, IProgress<int> progress = null, CancellationToken ct = default)
        {
            var r = new DownloadResult();
            // Returns before touching the disk when the check does not allow an update.
            if (chk == null || !chk.CanUpdate) { r.Why = "没有可下载的新版（检查结果：" + (chk?.Status ?? "null") + "）"; return r; }
            string b = (baseUrl ?? "").Trim().TrimEnd('/');
            if (b.Length == 0) b = DefaultServer;
            if (!b.StartsWith("http", StringComparison.OrdinalIgnoreCase)) b = "http://" + b;

            try
            {
                Directory.CreateDirectory(StageRoot);
                // Each version gets its own zip under stage. A .part left over from an earlier
                // broken download is deleted before starting.
                string final = Path.Combine(StageRoot, "client-" + chk.ServerVersion + ".zip");
                string part  = final + ".part";
                if (File.Exists(part)) File.Delete(part);

                progress?.Report(0);
                // ResponseHeadersRead lets the body stream to disk in 81920-byte chunks instead of
                // being buffered in memory first.
                using (var resp = await Http.GetAsync(b + "/api/client-update/download", HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                    { r.Why = "下载失败：服务器回了 HTTP " + (int)resp.StatusCode; return r; }
                    await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                    await using (var dst = File.Create(part))
                    {
                        var buf = new byte[81920];
                        long got = 0; int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, n), ct);
                            got += n;
                            // Progress is capped at 99 while downloading: 1,500,000 of 2,000,000
                            // bytes gives 75. 100 is reported only after the move below. With no
                            // reported size, nothing is reported between 0 and 100.
                            if (chk.ServerSize > 0) progress?.Report((int)Math.Min(99, got * 100 / chk.ServerSize));
                        }
                    }
                }

                // 原子落位
                if (File.Exists(final)) File.Delete(final);
                // The final name appears only after the stream was fully written, so an
                // interrupted transfer leaves at most a .part file.
                File.Move(part, final);
                r.ZipPath = final;
                // Size is measured from the file on disk, not from the byte count in the loop.
                r.Size = new FileInfo(final).Length;
                progress?.Report(100);

                // ① 大小（服务端有报才比，报了就必须对齐 —— 下不全就绝不用）
                if (chk.ServerSize > 0 && r.Size != chk.ServerSize)
                { r.Why = "下载下来的 zip 大小不对：期望 " + chk.ServerSize + " 字节，实际 " + r.Size + "（多半是传输中断 —— 这种包绝不能拿去替换）"; return r; }

                // ② md5
                r.Md5 = Md5OfFile(final);
                // Md5 is lowercase hex and the comparison ignores case. An empty or missing server
                // md5 never matches, so a package without a published md5 is always rejected.
                if (!string.Equals(r.Md5, (chk.ServerMd5 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                { r.Why = "下载下来的 zip MD5 对不上：期望 " + chk.ServerMd5 + "，实际 " + r.Md5 + "（这种包绝不能拿去替换）"; return r; }

                // ③ zip 里必须真有客户端主程序（杜绝把一个空壳/错包当更新）
                try
                {
                    using (var zip = ZipFile.OpenRead(final))
                    {
                        // Backslashes are normalized, and only root-level entries match, so an exe
                        // inside a subfolder does not count.
                        var entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                        if (!entries.Any(e => e.Equals("TelveVo.Client.exe", StringComparison.OrdinalIgnoreCase)))
                        { r.Why = "这个 zip 里没有 TelveVo.Client.exe —— 不是客户端安装包，不敢用"; return r; }
                        if (!entries.Any(e => e.Equals("TelveVo.Client.dll", StringComparison.OrdinalIgnoreCase)))
                        { r.Why = "这个 zip 里没有 TelveVo.Client.dll —— 不是客户端安装包，不敢用"; return r; }

                        // ④ 内层 version.json 的 version 必须与检查时一致
                        var vEntry = zip.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').Equals("version.json", StringComparison.OrdinalIgnoreCase));
                        // If the zip has no root version.json, this check is skipped. Only a
                        // present file with a different or missing version field fails.
                        if (vEntry != null)
                        {
                            using (var src = vEntry.Open())
                            using (var sr = new StreamReader(src, Encoding.UTF8))
                            using (var doc = JsonDocument.Parse(await sr.ReadToEndAsync(ct)))
                            {
                                string inner = "";
                                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                                    doc.RootElement.TryGetProperty("version", out var iv) && iv.ValueKind == JsonValueKind.String)
                                    inner = iv.GetString() ?? "";
                                // Both sides are trimmed and compared ignoring case, so "0.1.112 "
                                // matches "0.1.112".
                                if (!string.Equals(inner.Trim(), chk.ServerVersion.Trim(), StringComparison.OrdinalIgnoreCase))
                                { r.Why = "包里的 version.json 写着 " + (inner.Length == 0 ? "（空）" : inner) + "，但服务器说这一版是 " + chk.ServerVersion + " ⇒ 包不对，不敢用"; return r; }
                            }
                        }
                    }
                }
                catch (Exception ex) { r.Why = "这个 zip 打不开或者里面不对（" + ex.Message + "）⇒ 不敢用"; return r; }

                // Version is set only after every check passed. StartUpdater relies on it together
                // with Ok.
                r.Version = chk.ServerVersion;
                r.Ok = true;
                r.Why = "下载并校验通过：" + r.Size + " 字节，MD5 " + r.Md5;
                return r;
            }
            catch (TaskCanceledException)
            { r.Why = "下载超时（网络太慢或者断了）。这次没更新，客户端照常用。"; return r; }
            catch (Exception ex)
            { r.Why = "下载出错：" + ex.Message; return r; }
        }

        // ─────────────────────────── 启动更新器 ───────────────────────────
        /// <summary>
        /// 把下好的新版解压到 stage\x-&lt;ver&gt;、拷出一份更新器脚本到 %LOCALAPPDATA%\TelveVoUpdater，
        /// 然后 fire-and-forget 起它。
        /// 失败 ⇒ 不启动任何东西，原样继续用当前版本。
        /// </summary>
        public static bool StartUpdater(DownloadResult dl, string reason, out string err)
        {
            err = "";
            try
            {
                // Also refuses when the zip was removed from stage after downloading.
                if (dl == null || !dl.Ok || !File.Exists(dl.ZipPath))
                { err = "还没下载好，不能更新"; return false; }

                // 【绝不允许「原版不变地重装」或「降级」】
                //   第二道闸：不管调用方怎么判的，只要下载出来的版本 ≤ 本机版本，这里就拒绝替换。
                int? cmp = CompareVersions(dl.Version, CurrentVersion);
                // This gate does not depend on CheckAsync. An unreadable version or a result of 0
                // or less refuses, so reinstalling the same version is blocked too.
                if (cmp == null || cmp.Value <= 0)
                { err = "拒绝替换：目标版本 " + (string.IsNullOrWhiteSpace(dl.Version) ? "（空）" : dl.Version) + " 不比本机 " + CurrentVersion + " 新（不许降级，也不许原样重装）"; return false; }

                // 版本号会进命令行：只允许字母、数字、'.'、'-'
                if (dl.Version.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch == '.' || ch == '-')))
                { err = "拒绝替换：目标版本号 " + dl.Version + " 含有不允许的字符"; return false; }

                // Removes a trailing backslash so the quoted path does not end in \", which
                // Windows argument parsing reads as an escaped quote.
                string baseDir = AppContext.BaseDirectory.TrimEnd('\\');

                // 解压到 stage\x-<ver>
                string x = Path.Combine(StageRoot, "x-" + dl.Version);
                string xTmp = x + ".tmp";
                // Clears leftovers from an earlier attempt. A failed delete throws into the catch
                // below, so nothing is launched.
                DeleteStagePath(x, "stage\\x-" + dl.Version);       // 上一次的残留
                DeleteStagePath(xTmp, "stage\\x-" + dl.Version + ".tmp");
                // Extracts into .tmp and then renames, so x exists only after a complete
                // extraction. ExtractToDirectory fails on existing files, which is why .tmp was
                // cleared first.
                ZipFile.ExtractToDirectory(dl.ZipPath, xTmp);
                Directory.Move(xTmp, x);
                LogUpdater("解压完成：" + x + "（" + dl.Version + "）");

                // 拷出更新器脚本到 UpdaterDir（覆盖旧脚本）。
                Directory.CreateDirectory(UpdaterDir);
                // Copies the scripts from Services\更新器 under the app folder into UpdaterDir, so
                // they run from outside the install directory passed as baseDir.
                foreach (string script in new[] { "Install-ClientUpdate.ps1", "跑更新器.cmd" })
                {
                    string src = Path.Combine(AppContext.BaseDirectory, "Services", "更新器", script);
                    // A missing script aborts before launch. By this point the extracted folder
                    // already sits in stage.
                    if (!File.Exists(src)) { err = "找不到更新器文件：" + src; return false; }
                    string dst = Path.Combine(UpdaterDir, script);
                    // Delete errors are ignored; the Copy with overwrite below still attempts the
                    // replacement and throws if it cannot.
                    if (File.Exists(dst)) { try { File.Delete(dst); } catch { } }
                    File.Copy(src, dst, overwrite: true);
                }

                // 组命令行：路径等参数全部双引号包起来
                string launcherPath = Path.Combine(UpdaterDir, "跑更新器.cmd");
                const string sp = " ";
                // The script receives, in this order: launcher, install dir, extracted dir,
                // version, this process id, reason, updater dir. Double quotes in reason become
                // single quotes so it cannot close its argument early.
                string argStr =
                    "\"" + launcherPath + "\"" + sp +
                    "\"" + baseDir + "\"" + sp +
                    "\"" + x + "\"" + sp +
                    "\"" + dl.Version + "\"" + sp +
                    Environment.ProcessId + sp +
                    "\"" + (reason ?? "").Replace("\"", "'") + "\"" + sp +
                    "\"" + UpdaterDir + "\"";
                // /c "整行" —— 外层引号专门留给 cmd
                string cmdLine = "/c \"" + argStr + "\"";

                // cmd.exe runs the launcher with no window and no shell execute, from UpdaterDir.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = cmdLine,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = UpdaterDir,  // 别把 cwd 留在 stage/解压目录里
                };
                // The process is neither awaited nor watched. Returning true means it was started,
                // not that the update succeeded.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        /// <summary>
        /// 删 stage 残留：失败则向上抛出，由 StartUpdater 返回 false
        /// ⇒ 不拉起更新进程，客户端原样继续用当前版本。
        /// </summary>
        private static void DeleteStagePath(string path, string label)
        {
            try
            {
                // Directories are removed recursively; a plain file with the same name is handled
                // as well.
                if (Directory.Exists(path)) { Directory.Delete(path, true); LogUpdater("清理 stage：" + label + "（上一次的残留目录，已清）"); }
                else if (File.Exists(path)) { File.Delete(path); LogUpdater("清理 stage：" + label + "（上一次的残留文件，已清）"); }
            }
            catch (Exception ex)
            {
                LogUpdater("清理 stage 失败：" + label + " :: " + ex.Message);
                // Rethrows after logging, so StartUpdater's catch turns it into false.
                throw;
            }
        }

        /// <summary>更新器日志：写 %LOCALAPPDATA%\TelveVoUpdater\update.log。</summary>
        private static void LogUpdater(string text)
        {
            try
            {
                Directory.CreateDirectory(UpdaterDir);
                // Each entry is one local-time-stamped line appended to update.log; write errors
                // are swallowed.
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + text + Environment.NewLine;
                File.AppendAllText(Path.Combine(UpdaterDir, "update.log"), line, new UTF8Encoding(false));
            }
            catch { }
        }

        // ─────────────────────────── 静默检查（只写状态栏）───────────────────────────
        /// <summary>
        /// 等 5 秒后静默查一次；<paramref name="setStatusBar"/> 是现成的状态栏写入器。
        /// 无更新 / 查不了 ⇒ 完全不出声；有更新 ⇒ 只写状态栏一行，附注托盘菜单里的检查更新入口。
        /// </summary>
        public static async Task<UpdateCheckResult> SilentCheckAsync(Action<string> setStatusBar)
        {
            try
            {
                // Waits 5 seconds before the first request.
                await Task.Delay(5000);
                // Returns the check result; null only comes back when something throws.
                var chk = await CheckAsync(ResolveServer(null));
                // Without an update the status bar is left untouched, so failures stay silent.
                if (chk.CanUpdate)
                    setStatusBar?.Invoke("⬆️ 有新版本 " + chk.ServerVersion + "（当前 " + CurrentVersion + "）" +
                                         "　·　右键右下角托盘图标 → 「检查更新…」就能装上");
                return chk;
            }
            catch { return null; /* 静默检查绝不因本地问题报错 */ }
        }

        // ─────────────────────────── 交互式「检查更新」────────────────────────────
        // ▸ 查不了 ⇒ 坦白说「查不了更新」和原因，绝不说「最新版」
        // ▸ 无需更新 ⇒ 提示「已是最新版」
        // ▸ 有更新 ⇒ 弹窗写清 当前版本 / 新版本，用户点「确定」才装
        // ▸ 下载或校验失败 ⇒ 说清【什么都没改】并中止
        // ▸ 下载校验全绿 ⇒ StartUpdater 拉起更新进程
        public static async Task<bool> CheckAndInstallInteractiveAsync(System.Windows.Window owner = null)
        {
            var chk = await CheckAsync(ResolveServer(null));
            // Ok false covers network, HTTP and parse failures. The user is told the check failed,
            // never that the version is current.
            if (!chk.Ok)
            {
                MessageBox.Show(owner,
                    "这次没查到更新，但这【不代表】你的版本有问题：\n\n" +
                    "\u3000原因类别：" + chk.Status + "\n\u3000说明：" + chk.Why + "\n\n" +
                    "客户端照常用，不影响干活。等下再点一次就行。",
                    "未名云·枢 — 检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // Reached when the server answered but CanUpdate is false.
            if (!chk.CanUpdate)
            {
                MessageBox.Show(owner, "已经是最新版了：" + CurrentVersion + "\n\n不用更新。",
                    "未名云·枢 — 检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var go = MessageBox.Show(owner,
                "有新版本可以装：\n\n" +
                "\u3000当前版本：" + CurrentVersion + "\n" +
                "\u3000新版本：\u3000" + chk.ServerVersion +
                (string.IsNullOrWhiteSpace(chk.PublishedAt) ? "" : "\n\u3000发布时间：" + chk.PublishedAt) +
                (string.IsNullOrWhiteSpace(chk.Notes) ? "" : "\n\u3000这一版改了：" + chk.Notes) +
                "\n\n装的时候客户端会自己关一下、再自动打开（大概十几秒）。\n" +
                "要是新版本起不来，它会【自动退回现在这一版】，不会让你打不开。\n\n" +
                "现在装吗？",
                "未名云·枢 — 有新版",
                MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Anything other than OK, whether Cancel or closing the box, stops before any
            // download.
            if (go != MessageBoxResult.OK) return false;

            // The download resolves the server address again rather than reusing the check's
            // address.
            var dl = await DownloadAsync(chk, ResolveServer(null));
            if (!dl.Ok)
            {
                MessageBox.Show(owner, "没下成，所以【什么都没改】，客户端还是好的。\n\n" + dl.Why,
                    "未名云·枢 — 更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            string err;
            // A false result leaves the installed client untouched; err explains why.
            if (!StartUpdater(dl, "用户点了检查更新", out err))
            {
                MessageBox.Show(owner, "没能启动更新程序，所以【什么都没改】。\n\n" + err,
                    "未名云·枢 — 更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            MessageBox.Show(owner,
                "新版本（" + dl.Version + "）已经下好、也校验过了。\n\n" +
                "点「确定」之后客户端会关掉，装完自动打开（大概十几秒）。",
                "未名云·枢 — 更新", MessageBoxButton.OK, MessageBoxImage.Information);
            // From here the application no longer exits when its last window closes and keeps
            // running until Shutdown is called explicitly. A failure to set this is ignored.
            try { System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown; } catch { }
            return true;
        }

        private static string Md5OfFile(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var md5 = MD5.Create())
            {
                // Produces 32 lowercase hex characters, matching the case-insensitive comparison
                // in DownloadAsync.
                return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
            }
        }
    }
}
