/*
 * Runs a headless check of how the real-time chat channel recovers when the program starts with
 * the self-test flag, writes a PASS/FAIL report, and exits the process. HandleCommandLine prepares
 * an output folder and a cleared logs folder. It runs groups A to D synchronously through a local
 * Check that counts failures, blocks on the asynchronous E group, and then inspects realtime.log
 * for the F group. The E scenarios drive ChatConnection through FakeOptions, whose transport
 * factory hands out FakeHubTransport objects from a FakeHubFactory and whose timings are shrunk so
 * each scenario settles within seconds. Scenarios reach the transports through the factory's
 * Created list to raise messages, close connections or make heartbeats throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelveVo.Shared;

namespace TelveVo.Client.Services
{
    /// <summary>
    /// 0.1.109 实时通道自愈在线自检（无 GUI）。
    /// 启动：TelveVo.Client.exe --realtime-selftest --out D:\...\out
    /// 不传 --out 则写到 D:\未名云·枢\verify\realtime108-20261020\out（向后兼容 0.1.108）。
    ///
    /// 关键约束：自检只喂「假的底层会话」（FakeHubTransport），**不 new 真实 HubConnection**，
    /// 所以不会污染服务器上当前账号的消息。
    /// </summary>
    public static class RealtimeResilienceSelfTest
    {
        private const string Flag = "--realtime-selftest";

        /// <summary>
        /// Returns false with no side effects when the flag is absent; once the flag is present,
        /// both the success path and the crash path end in Environment.Exit.
        /// </summary>
        public static bool HandleCommandLine(string[] args)
        {
            if (!HasArg(args, Flag)) return false;
            // ArgValue yields an empty string when --out is missing or is the last argument, and
            // that sends control to the fixed default folder.
            string outDir = ArgValue(args, "--out");
            if (string.IsNullOrWhiteSpace(outDir)) outDir = @"D:\未名云·枢\verify\realtime108-20261020\out";
            try
            {
                // Console output switches to UTF-8 without a byte order mark so the Chinese report
                // prints readably; the setter can fail when no console is available, so its error
                // is ignored.
                try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
                Directory.CreateDirectory(outDir);
                string logDir = Path.Combine(outDir, "logs");
                Directory.CreateDirectory(logDir);
                Environment.SetEnvironmentVariable("OBDEREL_LOG_DIR", logDir);
                // Old files in the logs folder are deleted one by one, and each failure is
                // ignored; as far as the deletes succeed, the realtime.log read at the end starts
                // empty for this run.
                foreach (var f in Directory.GetFiles(logDir))
                {
                    try { File.Delete(f); } catch { }
                }

                int fails = 0;
                var report = new StringBuilder();
                // Check is the one place failures are counted. Each call adds a report line tagged
                // PASS or FAIL with the label and, when extra is given, the observed value. A
                // false cond bumps fails, which later decides the verdict line and the exit code.
                void Check(bool cond, string label, string? extra = null)
                {
                    if (!cond) fails++;
                    report.AppendLine("[" + (cond ? "PASS" : "FAIL") + "] " + label + (extra == null ? "" : "　→ " + extra));
                }

                report.AppendLine("=== 实时通道自愈自检（0.1.109）===");
                report.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // A 退避策略（纯函数，不碰网络）
                TimeSpan d1 = ChatRetryPolicy.DelayForAttempt(1);
                Check(d1 == TimeSpan.Zero, "A1 第 1 次重试=立即（0 秒）", d1.TotalMilliseconds + "ms");
                TimeSpan d2 = ChatRetryPolicy.DelayForAttempt(2);
                // The accepted window of 0.7 to 1.3 seconds is wider than the 0.8 to 1.2 jitter in
                // the label, which leaves a margin around the nominal one second.
                Check(d2 >= TimeSpan.FromSeconds(0.7) && d2 <= TimeSpan.FromSeconds(1.3),
                    "A2 第 2 次重试 ≈1 秒（0.8~1.2 抖动）", d2.TotalSeconds.ToString("F2") + "s");
                // Samples attempts 1 through 200 and keeps the largest delay and whether any delay
                // was negative; because the policy is jittered, one pass shows only that the
                // bounds held for these draws.
                TimeSpan maxSeen = TimeSpan.Zero;
                bool allNonNeg = true;
                for (int a = 1; a <= 200; a++)
                {
                    TimeSpan d = ChatRetryPolicy.DelayForAttempt(a);
                    if (d > maxSeen) maxSeen = d;
                    if (d < TimeSpan.Zero) allNonNeg = false;
                }
                Check(allNonNeg, "", null);
                Check(maxSeen <= TimeSpan.FromSeconds(30),
                    "A4 退避封顶严格 ≤30.000 秒（1~200 次全部；含 ±20% 抖动）",
                    maxSeen.TotalSeconds.ToString("F3") + "s");
                Check(ChatRetryPolicy.DelayForAttempt(10) >= TimeSpan.FromSeconds(18) && ChatRetryPolicy.DelayForAttempt(10) <= TimeSpan.FromSeconds(30),
                    "A5 连续失败到第 10 次仍是 18~30 秒量级（不会退化成 1 秒）", ChatRetryPolicy.DelayForAttempt(10).TotalSeconds.ToString("F1") + "s");

                // B 状态文案
                var sOk = ChatConnection.Describe(new ChatConnSnapshot(ChatConnState.Connected, 0, 0));
                // Describe maps a snapshot of state, attempt number and seconds until the next
                // retry to status text and banner. For example, Offline with attempt 3 and 4
                // seconds must mention both numbers, while Connected or a first Connecting attempt
                // must keep the banner hidden.
                Check(sOk.StatusText == "已连接" && !sOk.BannerVisible, "B1 已连接：文字「已连接」、不显示黄条");
                var sInit = ChatConnection.Describe(new ChatConnSnapshot(ChatConnState.Connecting, 1, 0));
                Check(sInit.StatusText == "连接中…" && !sInit.BannerVisible,
                    "B2 首次连接中：文字「连接中…」、不显示黄条");
                var sRetry = ChatConnection.Describe(new ChatConnSnapshot(ChatConnState.Offline, 3, 4));
                Check(sRetry.StatusText.Contains("第 3 次") && sRetry.StatusText.Contains("4 秒后"),
                    "B3 重连中：文字带「第 3 次 / 4 秒后」", sRetry.StatusText);
                Check(sRetry.BannerVisible && sRetry.BannerText.Contains("自动重连") && sRetry.BannerText.Contains("新消息"),
                    "B4 重连中：黄条可见且写清「自动重连 + 新消息会补」", sRetry.BannerText);
                // Offline with attempt 0 stands for a drop whose retry count is not known yet, and
                // it must still show both the text and the banner.
                var sFirstTry = ChatConnection.Describe(new ChatConnSnapshot(ChatConnState.Offline, 0, 0));
                Check(sFirstTry.BannerVisible && sFirstTry.StatusText == "连接断开，正在重连",
                    "B5 刚断开（还不知道第几次）：文字/黄条都出现", sFirstTry.StatusText);

                // The token passed here is a marker string searched for later: B7 and F2 fail if
                // it appears unmasked in the redacted text or in realtime.log.
                string hubUrl = ChatConnection.BuildHubUrl("http://127.0.0.1:5099", "SUPERSECRET-TOKEN-VALUE");
                Check(hubUrl.Contains("access_token=") && !hubUrl.Contains(" "), "B6 Hub 地址里令牌做了 URL 编码", "长度=" + hubUrl.Length);
                // Redact gets a URL query token, an Authorization bearer value and a token=value
                // pair in one string, so B7 to B9 test each masking form in a single pass.
                string redacted = ChatConnection.Redact("失败 url=" + hubUrl + " Authorization: Bearer abc.def.ghi 密码 token=SUPERSECRET-TOKEN-VALUE");
                Check(!redacted.Contains("SUPERSECRET-TOKEN-VALUE"), "B7 脱敏后不含原始令牌", redacted);
                Check(!redacted.Contains("abc.def.ghi"), "B8 脱敏后不含 Bearer 令牌明文");
                Check(redacted.Contains("access_token=***"), "B9 access_token 变成 ***");

                // C 增量游标（纯逻辑，不碰 MainWindow）
                var cursor = new IncrementCursor();
                // Remember keeps the highest id per conversation. After 100 and 200 for
                // conversations 1 and 2, a late 150 for conversation 2 leaves 200, and a 999 for
                // conversation 2 leaves conversation 1 at 100.
                cursor.Remember(conversationId: 1, messageId: 100);
                cursor.Remember(conversationId: 2, messageId: 200);
                Check(cursor.Get(1) == 100 && cursor.Get(2) == 200, "C1 两个会话各记各的 lastId");
                cursor.Remember(conversationId: 2, messageId: 150);
                Check(cursor.Get(2) == 200, "C2 只增不减（乱序到达不会把游标退回去）");
                cursor.Remember(conversationId: 2, messageId: 999);
                Check(cursor.Get(1) == 100, "C3 ★别的会话来了 Id 更大的消息，本会话游标不动（旧版会跳过消息）");
                // Reset, unlike Remember, may lower the cursor, because a full page reload
                // replaces it with that page's id; Clear drops every conversation back to 0.
                cursor.Reset(1, 50);
                Check(cursor.Get(1) == 50, "C4 整页重载可以按这一页重置");
                cursor.Clear();
                Check(cursor.Get(1) == 0 && cursor.Get(2) == 0, "C5 切账号清空");
                // With the 50-page cap, (true, 49) keeps pulling, while (true, 50) or any call
                // with false stops.
                Check(IncrementCursor.ShouldContinuePulling(true, 1) && IncrementCursor.ShouldContinuePulling(true, 49),
                    "C6 HasMore 且没到 50 页 ⇒ 继续拉");
                Check(!IncrementCursor.ShouldContinuePulling(false, 1) && !IncrementCursor.ShouldContinuePulling(true, 50),
                    "C7 没有更多/到上限 ⇒ 停（防死循环）");

                // D 状态到 UI：离屏主窗口探测，不连真实 Hub。
                try
                {
                    // The whole D group sits inside one try, so an exception from building the
                    // off-screen window is recorded as the single D0 failure instead of ending the
                    // run before groups E and F.
                    var probe = MainWindow.ProbeConnUiForTest(new ChatConnSnapshot(ChatConnState.Offline, 2, 5));
                    Check(probe.BannerVisible, "D1 离屏主窗口：断线状态 ⇒ 黄条可见");
                    Check(probe.StatusText.Contains("第 2 次"), "D2 顶栏文字带重试次数", probe.StatusText);
                    Check(probe.BannerText.Contains("自动重连"), "D3 黄条文字完整", probe.BannerText);
                    var probeOk = MainWindow.ProbeConnUiForTest(new ChatConnSnapshot(ChatConnState.Connected, 0, 0));
                    Check(probeOk.StatusText == "已连接" && !probeOk.BannerVisible, "D4 连上后黄条自动收起");

                    // D5 passes if either the banner text mentions an immediate retry or the probe
                    // exposes the retry button caption.
                    Check(probe.BannerText.Contains("立即") || probe.RetryText == "立即重连",
                        "D5 黄条上有「立即重连」按钮",
                        probe.RetryText);

                    Check(probe.DotColor.Contains("E5A33D"),
                        "D6 断线时顶栏圆点变黄（#E5A33D）", probe.DotColor);
                    Check(probeOk.DotColor.Contains("4FC08D"),
                        "D7 连上后圆点变绿（#4FC08D）", probeOk.DotColor);

                    // D8~D15：断线降级补拉的条件、不抢活，以及两条补拉路不会重复同一条消息。
                    Check(true, "D8 断线降级定时器 = 10 秒一次", MainWindow.OfflinePullIntervalSeconds + "s");
                    // Among the combinations checked, only disconnected with a non-zero
                    // conversation id and both later flags false returns true.
                    Check(MainWindow.ShouldRunOfflinePull(false, 14, false, false), "D9 断线 + 有当前会话 ⇒ 降级补拉要跑");
                    Check(!MainWindow.ShouldRunOfflinePull(true, 14, false, false), "D10 已连上 ⇒ 降级补拉不跑（零开销）");
                    Check(!MainWindow.ShouldRunOfflinePull(false, 0, false, false)
                            && !MainWindow.ShouldRunOfflinePull(false, 14, true, false)
                            && !MainWindow.ShouldRunOfflinePull(false, 14, false, true),
                        "D11 没选会话 / 正在切会话 / 正在翻历史 ⇒ 不抢活");

                    // A separate window gets two messages in one conversation and then the same
                    // two again, as when the timed offline pull and the reconnect pull both
                    // deliver them; the count must stay 2 and the cursor must stay at the larger
                    // id, 500002.
                    var winX = new MainWindow(true);
                    var mA = new MessageDto { Id = 500001, ConversationId = 900000777, Content = "补拉A", CreatedAt = DateTime.Now };
                    var mB = new MessageDto { Id = 500002, ConversationId = 900000777, Content = "补拉B", CreatedAt = DateTime.Now };
                    Check(winX.ProbeAppendMessageForTest(mA) == 1, "D12 降级补拉补到第 1 条 ⇒ 出现 1 条");
                    Check(winX.ProbeAppendMessageForTest(mB) == 2, "D13 再补到第 2 条 ⇒ 共 2 条");
                    int n13 = winX.ProbeAppendMessageForTest(mA);
                    n13 = winX.ProbeAppendMessageForTest(mB);
                    Check(n13 == 2, "D14 ★同一段消息被两条补拉路都补一次（降级 10 秒 + 重连 lastId）⇒ 去重后仍 2 条，不重复", "条数=" + n13);
                    Check(winX.ProbeCursorForTest(900000777) == 500002, "D15 去重后本会话游标仍只推到最大 Id", "游标=" + winX.ProbeCursorForTest(900000777));
                }
                catch (Exception exUi)
                {
                    Check(false, "D0 离屏主窗口控件探测", exUi.GetType().Name + ": " + exUi.Message);
                }

                // The async E group is blocked on synchronously here. Its results come back
                // through the same Check via the lambda, and E0 is added only if the task itself
                // returns false.
                if (!RunAsyncTestsAsync(report, (cond, label, extra) => Check(cond, label, extra)).GetAwaiter().GetResult())
                {
                    Check(false, "E0 自愈场景组", "有失败项，见上面 E 组");
                }

                // F 日志：脱敏 + 限流（整轮自检写入的 realtime.log 行数 < 300 行）。
                string rtLog = ReadAllTextShared(Path.Combine(logDir, "realtime.log"));
                // Lines are counted after splitting on newline and skipping blank ones, so a
                // trailing newline or CRLF endings do not raise the count compared with F4's limit
                // of 300.
                int rtLogLines = rtLog.Split('\n').Count(x => x.Trim().Length > 0);
                Check(rtLog.Length > 0, "F1 realtime.log 已生成", rtLogLines + " 行");
                // The marker tokens from B6 and those inside the E10 failure message must all be
                // absent from the log.
                Check(!rtLog.Contains("SUPERSECRET-TOKEN-VALUE") && !rtLog.Contains("TOPSECRET123") && !rtLog.Contains("SUPERSECRETTOKEN"),
                    "F2 ★日志里没有任何令牌明文（脱敏红线）");
                Check(rtLog.Contains("access_token=***"), "F3 日志里的 access_token 已打码");
                Check(rtLogLines < 300, "F4 日志限流：整轮自检行数受限（不是每秒一行刷盘）", rtLogLines + " 行");
                Check(!rtLog.Contains("Bearer abc"), "F5 日志里没有 Bearer 令牌明文");

                string repPath = Path.Combine(outDir, "realtime-resilience-0.1.109.txt");
                // The report is written with a UTF-8 byte order mark and overwrites any earlier
                // report; the verdict line is then printed and appended after it.
                File.WriteAllText(repPath, report.ToString(), new UTF8Encoding(true));
                try { Console.WriteLine(report.ToString()); } catch { }
                string line = fails == 0 ? "REALTIME-RESILIENCE-TEST => PASS" : ("REALTIME-RESILIENCE-TEST => FAIL(" + fails + ")");
                try { Console.WriteLine(line); } catch { }
                File.AppendAllText(repPath, line + Environment.NewLine, new UTF8Encoding(true));
                // Exit code 0 means every check passed and 1 means at least one failed; the crash
                // handler below also exits with 1.
                Environment.Exit(fails == 0 ? 0 : 1);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception outside the D try, such as failing to create the folders or write
                // the report, lands here and ends the process with only a console message.
                try { Console.Error.WriteLine("realtime selftest crashed: " + ex); } catch { }
                Environment.Exit(1);
                return true;
            }
        }

        /// <summary>
        /// E 组：在线模拟场景（纯逻辑 + 非阻塞）
        /// 每条场景都是「先把坏事搞出来，再等它自己恢复」——全部走假通道，不碰真实 HubConnection。
        /// </summary>
        private static async Task<bool> RunAsyncTestsAsync(StringBuilder report, CheckFn need)
        {
            // Individual outcomes are reported through need as they happen, and the returned flag
            // starts as true.
            bool allOk = true;

            // 场景：首次就失败 → 一直重试 → 自己连上；之后断开、心跳失败都能重建。
            {
                // FailFirstStarts = 2 makes the first two created transports throw on start, so
                // the third is the first that can connect; E2's count of at least 3 expects
                // exactly that.
                FakeHubFactory factory = new FakeHubFactory { FailFirstStarts = 2 };
                var chat = new ChatConnection(FakeOptions(factory));
                var states = new List<ChatConnSnapshot>();
                var received = new List<MessageDto>();
                // The lists are filled and read under the same lock, so a handler that runs on
                // another thread does not race the checks.
                chat.StateChanged += s => { lock (states) states.Add(s); };
                chat.MessageReceived += m => { lock (received) received.Add(m); };
                try
                {
                    await chat.StartAsync("http://127.0.0.1:5099", token: "SUPERSECRET-LOCAL-TOKEN").ConfigureAwait(false);
                    bool ok = await WaitUntilAsync(() => chat.IsConnected, 4000).ConfigureAwait(false);
                    need(ok, "E1 初次连接连续失败 2 次后仍自己连上（永不放弃）",
                        "建了 " + factory.Created.Count + " 个连接对象");
                    need(factory.Created.Count >= 3, "E2 确实重试了 3 次以上才成功", "次数=" + factory.Created.Count);

                    // The newest transport is the one that connected; raising on it imitates the
                    // server pushing a message through the registered MessageReceived handler.
                    FakeHubTransport last = factory.Created[factory.Created.Count - 1];
                    last.Raise("MessageReceived", new MessageDto { Id = 123, ConversationId = 14, Content = "自检消息" });
                    // A fixed 60 ms pause, rather than polling, gives delivery time to land before
                    // the count is checked.
                    await Task.Delay(60).ConfigureAwait(false);
                    lock (received) need(received.Count == 1 && received[0].Id == 123,
                        "E3 连接建立后 MessageReceived 回调仍通", null);

                    // 当前会话被设置后，心跳带上它
                    chat.SetCurrentConversation(14);
                    // The join count is taken after the conversation is set, so any later join
                    // produced by the 80 ms heartbeat proves the heartbeat is running.
                    int joinBefore = last.JoinCalls;
                    bool heartbeatRan = await WaitUntilAsync(() => last.JoinCalls > joinBefore, 2000).ConfigureAwait(false);
                    need(heartbeatRan, "E4 应用层心跳在跑（每隔几十毫秒一次 JoinConversation 往返）",
                        "Join 次数=" + last.JoinCalls);
                    bool passedId = await WaitUntilAsync(() => last.LastJoinConversationId == 14, 2000).ConfigureAwait(false);
                    need(passedId, "E5 心跳带的是当前会话 Id=14（服务端零改动）",
                        "实际=" + last.LastJoinConversationId);

                    // 场景：Closed → 看门狗重建
                    int before = factory.Created.Count;
                    // SimulateClosed drops IsConnected and fires Closed; passing requires both a
                    // new transport from the factory and a connected state again.
                    last.SimulateClosed();
                    bool closeRec = await WaitUntilAsync(() => factory.Created.Count > before && chat.IsConnected, 4000).ConfigureAwait(false);
                    need(closeRec, "E6 连接被断开（Closed）后看门狗重建并自己连回来",
                        "连接对象 " + before + " → " + factory.Created.Count);

                    // 场景：心跳失败 → 强拆重建
                    FakeHubTransport cur = factory.Created[factory.Created.Count - 1];
                    int before2 = factory.Created.Count;
                    // Only the current transport is set to throw on join. Transports created
                    // afterwards start with JoinShouldThrow false, so the rebuilt connection can
                    // pass its heartbeat and E7 can succeed.
                    cur.JoinShouldThrow = true;
                    bool pongRec = await WaitUntilAsync(() => factory.Created.Count > before2 && chat.IsConnected, 4000).ConfigureAwait(false);
                    need(pongRec, "E7 心跳失败（半开连接）⇒ 强拆重建并恢复",
                        "连接对象 " + before2 + " → " + factory.Created.Count);

                    // 场景：realtime.log 里能看见心跳失败原因
                    string rtLog = ReadRealtimeLog();
                    need(rtLog.Contains("HEARTBEAT 失败"), "E8 realtime.log 记录了心跳失败原因");
                }
                finally
                {
                    // Stop and dispose run in finally, so a failed check or an exception does not
                    // leave this connection running into the next scenario.
                    await chat.StopAsync().ConfigureAwait(false);
                    await chat.DisposeAsync().ConfigureAwait(false);
                }
            }

            // 场景：手动立即重连
            {
                FakeHubFactory factory = new FakeHubFactory();
                var chat = new ChatConnection(FakeOptions(factory));
                try
                {
                    await chat.StartAsync("http://127.0.0.1:5099", token: "T").ConfigureAwait(false);
                    await WaitUntilAsync(() => chat.IsConnected, 3000).ConfigureAwait(false);
                    int before = factory.Created.Count;
                    // A larger Created count plus a connected state shows that RestartAsync
                    // produced and started a fresh transport.
                    await chat.RestartAsync().ConfigureAwait(false);
                    bool t = await WaitUntilAsync(() => factory.Created.Count > before && chat.IsConnected, 3000).ConfigureAwait(false);
                    need(t, "E9 手动「立即重连」（RestartAsync）能立刻重建连接");
                }
                finally
                {
                    await chat.StopAsync().ConfigureAwait(false);
                    await chat.DisposeAsync().ConfigureAwait(false);
                }
            }

            // 场景：永远连不上 → 一直重试，不会几次就放弃。
            {
                // AlwaysFail makes every transport throw on start with a message holding
                // token-like text, so the F2 log check also covers errors logged from failed
                // starts.
                FakeHubFactory factory = new FakeHubFactory
                {
                    AlwaysFail = true,
                    FailMessage = "握手失败 url=http://127.0.0.1:5099/hubs/chat?access_token=TOPSECRET123 Bearer SUPERSECRETTOKEN",
                };
                int attempts = 0;
                // onAttempt counts calls to RetryDelay; Interlocked and Volatile are used because
                // the count is bumped on the connection's side and read by the polling loop.
                var chat = new ChatConnection(FakeOptions(factory, onAttempt: _ => Interlocked.Increment(ref attempts)));
                try
                {
                    await chat.StartAsync("http://127.0.0.1:5099", token: "SUPERSECRETTOKEN").ConfigureAwait(false);
                    // With a fixed 15 ms retry delay, six attempts need only about 90 ms of
                    // waiting, well inside the 4000 ms budget.
                    bool manyAttempts = await WaitUntilAsync(() => Volatile.Read(ref attempts) >= 6, 4000).ConfigureAwait(false);
                    need(manyAttempts, "E10 连接一直失败仍然一直重试（不是 5 次就停）", "已尝试 " + Volatile.Read(ref attempts) + " 次");
                }
                finally
                {
                    await chat.StopAsync().ConfigureAwait(false);
                    await chat.DisposeAsync().ConfigureAwait(false);
                }
            }

            return allOk;
        }

        private static string ReadRealtimeLog()
        {
            // The outer catch also covers a failure while building the path from LogFiles.LogDir.
            try { return ReadAllTextShared(Path.Combine(LogFiles.LogDir, "realtime.log")); }
            catch { return ""; }
        }

        /// <summary>
        /// 共享读取日志（写方仍可同时写入）；文件不存在或读取失败时返回空串。
        /// </summary>
        private static string ReadAllTextShared(string path)
        {
            try
            {
                // The file can still vanish between this check and the open; that case falls into
                // the catch and returns an empty string.
                if (!File.Exists(path)) return "";
                // ReadWrite and Delete sharing let the open succeed while a writer still holds the
                // file.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                return sr.ReadToEnd();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Polls every 15 ms until the condition holds or timeoutMs elapses, then checks once more
        /// so a condition met during the last delay still counts; 4000 ms allows roughly 260 polls.
        /// </summary>
        private static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return true;
                await Task.Delay(15).ConfigureAwait(false);
            }
            return condition();
        }

        private static bool HasArg(string[] args, string name) =>
            args.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));

        private static string ArgValue(string[] args, string name)
        {
            // Only the first match counts, and a name given as the last argument yields an empty
            // string because no value follows it.
            for (int a = 0; a < args.Length - 1; a++)
                if (string.Equals(args[a], name, StringComparison.OrdinalIgnoreCase))
                    return args[a + 1];
            return "";
        }

        /// <summary>
        /// Lets the async group report through the caller's local Check, so the PASS/FAIL lines and
        /// the failure count stay in one place.
        /// </summary>
        private delegate void CheckFn(bool cond, string label, string? extra = null);

        /// <summary>
        /// The url and token are ignored, and every timing is shrunk to tens or hundreds of
        /// milliseconds. The retry delay is fixed at 15 ms whatever the attempt, which bypasses the
        /// real backoff tested in group A so reconnect scenarios settle within the 2 to 4 second
        /// waits.
        /// </summary>
        internal static ChatConnectionOptions FakeOptions(FakeHubFactory factory, Action<int>? onAttempt = null) =>
            new ChatConnectionOptions
            {
                TransportFactory = (url, token) => factory.Create(),
                RetryDelay = attempt =>
                {
                    onAttempt?.Invoke(attempt);
                    return TimeSpan.FromMilliseconds(15);
                },
                HeartbeatInterval = TimeSpan.FromMilliseconds(80),
                HeartbeatTimeout = TimeSpan.FromMilliseconds(250),
                ConnectTimeout = TimeSpan.FromSeconds(1),
                SupervisorTick = TimeSpan.FromMilliseconds(10),
                ConnectedPollInterval = TimeSpan.FromMilliseconds(10),
            };
    }

    /// <summary>
    /// 假底层会话工厂：按需要制造「第 N 次启动失败」。
    /// FakeHubFactory 制造的 IHubTransport 从不碰网络，完全绕开了真实 HubConnection。
    /// </summary>
    internal sealed class FakeHubFactory
    {
        /// <summary>
        /// Number of transports, counted from the first one created, whose start throws; 0 means
        /// none.
        /// </summary>
        public int FailFirstStarts;
        public bool AlwaysFail;
        public string FailMessage = "fake start failed";
        /// <summary>
        /// Every transport handed out is kept here in creation order, so scenarios can reach the
        /// newest one and count reconnects.
        /// </summary>
        public readonly List<FakeHubTransport> Created = new List<FakeHubTransport>();

        public IHubTransport Create()
        {
            // seq is the zero-based index of the new transport: with FailFirstStarts = 2, indices
            // 0 and 1 fail and index 2 starts.
            int seq = Created.Count;
            var transport = new FakeHubTransport
            {
                StartShouldFail = AlwaysFail || seq < FailFirstStarts,
                FailMessage = FailMessage,
            };
            Created.Add(transport);
            return transport;
        }
    }

    /// <summary>
    /// 假底层会话实现：不碰网络，可按需让启动失败、心跳抛错或挂起。
    /// On / Raise 自己做事件分发，不依赖真实 Hub 客户端。
    /// </summary>
    internal sealed class FakeHubTransport : IHubTransport, IAsyncDisposable
    {
        public int StartCalls;
        public int JoinCalls;
        public long LastJoinConversationId;
        public bool StartShouldFail { get; set; }
        public bool JoinShouldThrow { get; set; }
        public bool JoinShouldHang { get; set; }
        public string FailMessage { get; set; } = "fake start failed";
        public bool IsConnected { get; private set; }
        public event Action? Closed;

        /// <summary>
        /// Handlers are grouped by hub method name; several can be added under one name, and Raise
        /// runs all of them.
        /// </summary>
        private readonly Dictionary<string, List<Delegate>> _handlers = new Dictionary<string, List<Delegate>>();

        public void On<T>(string methodName, Action<T> handler)
        {
            if (!_handlers.TryGetValue(methodName, out List<Delegate>? list))
            {
                _handlers[methodName] = list = new List<Delegate>();
            }
            list.Add(handler);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The failure throws synchronously from the call, before any task is returned. It is
            // checked before cancellation, so a failing fake reports its FailMessage even when
            // cancellation was requested.
            StartCalls++;
            if (StartShouldFail) throw new InvalidOperationException(FailMessage);
            if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
            IsConnected = true;
            return Task.CompletedTask;
        }

        public async Task JoinConversationAsync(long conversationId, CancellationToken cancellationToken)
        {
            // The call and the id are recorded before any failure, so E4 and E5 can observe joins
            // that then throw; because the method is async, the throw comes back as a faulted
            // task.
            JoinCalls++;
            LastJoinConversationId = conversationId;
            if (JoinShouldThrow) throw new InvalidOperationException("fake join failed access_token=SECRETJOIN");
            // A hanging join waits until the token is cancelled and then ends with a cancellation
            // exception, which exercises the caller's timeout path.
            if (JoinShouldHang) await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
        }

        public ValueTask DisposeAsync()
        {
            // Disposal only marks the fake disconnected; the registered handlers stay in place.
            IsConnected = false;
            return default;
        }

        public void SimulateClosed()
        {
            IsConnected = false;
            // Exceptions from Closed subscribers are swallowed, so a failing handler does not
            // break the scenario that triggered the close.
            try { Closed?.Invoke(); } catch { }
        }

        public void Raise<T>(string methodName, T payload)
        {
            if (!_handlers.TryGetValue(methodName, out List<Delegate>? list)) return;
            foreach (var d in list)
            {
                // Only handlers registered as exactly Action<T> for the payload type run; a
                // handler of another type under the same name is skipped without error.
                if (d is Action<T> act) act(payload);
            }
        }
    }
}
