/*
 * Keeps one real-time hub connection alive for chat. StartAsync launches two background loops that
 * share one lifetime token. A supervisor builds transports through an injectable factory, with
 * backoff between tries. A heartbeat periodically invokes JoinConversation and tears the
 * connection down when that call fails or times out. The live transport sits in one field swapped
 * with Interlocked, and the paths that drop it release a one-slot semaphore so the supervisor can
 * cut its wait short; state lives in a lock-guarded snapshot that raises StateChanged.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

/// <summary>生产版 [IHubTransport]：薄包装 [HubConnection]，不掺任何业务判断。</summary>
internal sealed class SignalRTransport : IHubTransport
{
    private HubConnection? _conn;

    public SignalRTransport(string url)
    {
        var builder = new HubConnectionBuilder().WithUrl(url);
        var conn = builder.Build();
        // Hub Closed is forwarded to the parameterless Closed event; subscriber exceptions are
        // swallowed so they never surface in the SignalR callback.
        conn.Closed += _ => { try { Closed?.Invoke(); } catch { } return Task.CompletedTask; };
        _conn = conn;
    }

    public bool IsConnected => _conn?.State == HubConnectionState.Connected;
    public event Action? Closed;

    public void On<T>(string methodName, Action<T> handler)
    {
        var conn = _conn;
        // Once disposed, a subscription request is silently dropped instead of throwing.
        if (conn is null)
        {
            return;
        }

        conn.On(methodName, handler);
    }

    public Task StartAsync(CancellationToken cancellationToken)
        => (_conn ?? throw new ObjectDisposedException(nameof(SignalRTransport))).StartAsync(cancellationToken);

    public Task JoinConversationAsync(long conversationId, CancellationToken cancellationToken)
    {
        var conn = _conn
                   ?? throw new ObjectDisposedException(nameof(SignalRTransport));
        // Invoking on a hub that is not connected is rejected up front; the heartbeat treats this
        // exception like any failure and rebuilds the connection.
        if (conn.State != HubConnectionState.Connected)
            throw new InvalidOperationException("实时通道未连接");
        return conn.InvokeAsync("JoinConversation", conversationId, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchanging to null makes disposal run once even under concurrent calls; afterwards
        // StartAsync and JoinConversationAsync throw ObjectDisposedException and On does nothing.
        var conn = Interlocked.Exchange(ref _conn, null);
        if (conn is not null)
        {
            try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
        }
    }
}

/// <summary>[ChatConnection] 的可注入部件。全默认 = 生产路径；
/// 测试里换成假传输 + 毫秒级时序就能真跑守护状态机，不用等秒级真退避。</summary>
internal sealed class ChatConnectionOptions
{
    /// <summary>每次建连用的传输工厂（入参 = 基地址 + 脱敏前的原始令牌）。生产：SignalR；
    /// 测试：假传输。</summary>
    public Func<string, string, IHubTransport> TransportFactory { get; set; }
        = (baseUrl, token) => new SignalRTransport(ChatConnection.BuildHubUrl(baseUrl, token));

    /// <summary>退避表：第 N 次失败后等多久再试。生产 = [ChatRetryPolicy.DelayForAttempt]；测试换毫秒级。</summary>
    public Func<int, TimeSpan> RetryDelay { get; set; } = ChatRetryPolicy.DelayForAttempt;

    /// <summary>连接中每 60 秒拿当前对话 id 探一次活。</summary>
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>单次心跳 20 秒没回应就断了重连（"连得假、其实收不到"的根治）。</summary>
    public TimeSpan HeartbeatTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>单次建连 20 秒连不上就放弃走退避（连接假死/挂死防护）。</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>每次建连尝试之后监督者歇一下的间隔。</summary>
    public TimeSpan SupervisorTick { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>连接中监督者的巡检周期。</summary>
    public TimeSpan ConnectedPollInterval { get; set; } = TimeSpan.FromSeconds(1);
}

/// <summary>实时消息连接：心跳续活 + 自动重连 + 手动重连 + 状态可见 + 诊断日志。
/// 不依赖桌面 API，能单独单元测试（心跳/退避可注入）。</summary>
public sealed class ChatConnection : IAsyncDisposable
{
    private readonly ChatConnectionOptions _opts;          // 注入部件（默认 = 生产路径）
    /// <summary>
    /// Live transport or null; set only after a successful start, read with Volatile and cleared or
    /// replaced with Interlocked by the supervisor, heartbeat, restart and stop paths.
    /// </summary>
    private IHubTransport? _conn;
    private CancellationTokenSource? _lifeCts;             // 全生命周期取消
    private readonly object _stateGate = new();
    /// <summary>
    /// Capped at one count, so repeated Wake calls collapse into a single early return from the
    /// supervisor's next wait.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);      // 手动/失败唤醒重连
    private string _baseUrl = "";
    private string _token = "";
    /// <summary>
    /// Read and written with Interlocked so the 64-bit id is not torn across threads; zero or less
    /// is sent to the hub as 0.
    /// </summary>
    private long _currentConvId;                           // join the current conversation

    /// <summary>聊天页当前对话 ID：由 [SetCurrentConversation] 写入；心跳用它探活。</summary>
    public long CurrentConversationId => Interlocked.Read(ref _currentConvId);

    private ChatConnSnapshot _snapshot = new(ChatConnState.Connecting, 0, 0);

    public event Action<MessageDto>? MessageReceived;
    public event Action<MessageDto>? MessageRecalled;
    public event Action<ReactionChangedDto>? ReactionChanged;
    public event Action<ChatConnSnapshot>? StateChanged;

    public ChatConnection()
        : this(null)
    {
    }

    internal ChatConnection(ChatConnectionOptions? options)
    {
        // Null options fall back to the production defaults: SignalR transport, ChatRetryPolicy
        // delays and second-scale timers.
        _opts = options ?? new ChatConnectionOptions();
    }

    /// <summary>
    /// False both when no transport is held and when the held one reports anything but connected.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _conn)?.IsConnected == true;

    public ChatConnSnapshot Snapshot
    {
        get
        {
            lock (_stateGate)
            {
                return _snapshot;
            }
        }
    }

    /// <summary>启动（已运行会先停掉旧的）。baseUrl 可带/不带末尾斜杠。</summary>
    public async Task StartAsync(string baseUrl, string token)
    {
        // Stopping first cancels the previous loops and releases their transport before new loops
        // start.
        await StopAsync().ConfigureAwait(false);
        _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        _token = token ?? "";
        Log($"START 实时通道启动 → {_baseUrl}/hubs/chat（令牌已脱敏）");
        var cts = new CancellationTokenSource();
        _lifeCts = cts;
        // Forced so StateChanged fires even when the snapshot already holds Connecting with zeros.
        SetState(new ChatConnSnapshot(ChatConnState.Connecting, 0, 0), true);
        // Both loops capture this token locally, so a later StopAsync that clears _lifeCts still
        // cancels them.
        _ = Task.Run(() => SupervisorLoopAsync(cts.Token));
        _ = Task.Run(() => HeartbeatLoopAsync(cts.Token));
    }

    /// <summary>停止：取消一切、释放旧连接。</summary>
    public async Task StopAsync()
    {
        var life = Interlocked.Exchange(ref _lifeCts, null);
        if (life is not null)
        {
            try { life.Cancel(); } catch { }
        }

        var conn = Interlocked.Exchange(ref _conn, null);
        if (conn is not null)
        {
            Log("STOP 实时通道停止");
            try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
        }

        // Published without force, so repeated stops notify subscribers only once.
        SetState(new ChatConnSnapshot(ChatConnState.Offline, 0, 0), false);
    }

    /// <summary>点「立即重连」：先释放旧连接再建新的，不管当前显示什么状态。</summary>
    public async Task RestartAsync()
    {
        // Only the transport is dropped and the lifetime token is left alone, so the running
        // supervisor finds _conn null and starts a new attempt.
        var conn = Interlocked.Exchange(ref _conn, null);
        if (conn is not null)
        {
            try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
        }

        Log("MANUAL 用户点了「立即重连」");
        // Attempt 1 with no countdown renders as the plain connecting text in Describe; it is
        // forced so the UI refreshes even if it already shows that.
        SetState(new ChatConnSnapshot(ChatConnState.Connecting, 1, 0), true);
        Wake();
    }

    public async Task JoinAsync(long conversationId)
    {
        var conn = Volatile.Read(ref _conn);
        // Skipped while disconnected; the heartbeat later joins whatever CurrentConversationId
        // holds.
        if (conn is not { IsConnected: true })
        {
            return;
        }

        try
        {
            // The heartbeat timeout also bounds a single join, so a hung call cannot block the
            // caller indefinitely.
            using var cts = new CancellationTokenSource(_opts.HeartbeatTimeout);
            await conn.JoinConversationAsync(conversationId, cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // 单次加入失败不影响主循环；下一次心跳/重连会重试。
        }
    }

    public void SetCurrentConversation(long conversationId)
    {
        // Only records the id; the hub hears about it at the next heartbeat.
        Interlocked.Exchange(ref _currentConvId, conversationId);
    }

    /// <summary>
    /// Owns reconnection. While connected, it polls every ConnectedPollInterval, or sooner on Wake.
    /// Otherwise it disposes a dead transport, counts the attempt and publishes the backoff. It
    /// then waits (wakeable), tries once and pauses for SupervisorTick. After a drop, attempt
    /// becomes 1, RetryDelay(1) sets the wait, and each further failure increments it until a
    /// success resets it.
    /// </summary>
    private async Task SupervisorLoopAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var conn = Volatile.Read(ref _conn);
                if (conn is { IsConnected: true })
                {
                    // A healthy connection resets the counter, so the next drop backs off from
                    // attempt 1 again.
                    attempt = 0;
                    await _wake.WaitAsync(_opts.ConnectedPollInterval, ct).ConfigureAwait(false);
                    continue;
                }

                if (conn is not null)
                {
                    // CompareExchange clears _conn only if no other path has swapped in a
                    // different transport meanwhile.
                    Interlocked.CompareExchange(ref _conn, null, conn);
                    try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
                    // A lost connection starts counting from one rather than continuing an older
                    // failure streak.
                    attempt = 0;
                }

                attempt++;
                var delay = _opts.RetryDelay(attempt);
                // Rounded up for display, so 1.2 seconds shows as 2; attempt 1 is labelled
                // Connecting, later attempts Reconnecting.
                var seconds = (int)Math.Ceiling(delay.TotalSeconds);
                SetState(new ChatConnSnapshot(attempt == 1 ? ChatConnState.Connecting : ChatConnState.Reconnecting,
                    attempt, seconds), false);
                if (delay > TimeSpan.Zero)
                {
                    Log($"RETRY 第 {attempt} 次：{seconds} 秒后重试");
                    // Ends early on Wake, so a manual restart or a transport close skips the rest
                    // of the backoff.
                    await _wake.WaitAsync(delay, ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                }

                await TryConnectAsync(ct, attempt).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // The pause after each attempt keeps a zero-delay policy from spinning.
                await Task.Delay(_opts.SupervisorTick, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop continues, so the supervisor stays alive.
                Log("SUPERVISOR 异常：" + Redact(ex.GetType().Name + ": " + ex.Message));
            }
        }
    }

    /// <summary>
    /// Builds a fresh transport for each attempt and wires Closed plus the three push handlers
    /// before starting it. The transport is published to _conn only once StartAsync has finished
    /// and it reports connected.
    /// </summary>
    private async Task TryConnectAsync(CancellationToken ct, int attempt)
    {
        IHubTransport? conn = null;
        try
        {
            conn = _opts.TransportFactory(_baseUrl, _token);
            // 传输关闭 = 哪怕「连接」状态还在也立刻发现，不等下一次心跳。
            conn.Closed += OnTransportClosed;
            conn.On<MessageDto>("MessageReceived", m => MessageReceived?.Invoke(m));
            conn.On<MessageDto>("MessageRecalled", m => MessageRecalled?.Invoke(m));
            conn.On<ReactionChangedDto>("ReactionChanged", d => ReactionChanged?.Invoke(d));

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source aborts a start that hangs past ConnectTimeout while still
            // honouring shutdown.
            timeout.CancelAfter(_opts.ConnectTimeout);
            await conn.StartAsync(timeout.Token).ConfigureAwait(false);
            if (!conn.IsConnected)
            {
                throw new InvalidOperationException("Start 完成后状态不是已连接");
            }

            Interlocked.Exchange(ref _conn, conn);
            SetState(new ChatConnSnapshot(ChatConnState.Connected, 0, 0), true);
            Log($"CONNECT 成功（第 {attempt} 次尝试）");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets only shutdown-caused cancellation escape; a connect timeout also
            // throws OperationCanceledException, but with ct still live, so it lands here like any
            // failure.
            if (conn is not null)
            {
                try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
            }

            Log($"CONNECT 失败（第 {attempt} 次）：" + Redact(ex.GetType().Name + ": " + ex.Message));
            // Carries the failed attempt number; the supervisor's next pass increments it and
            // backs off.
            SetState(new ChatConnSnapshot(ChatConnState.Offline, attempt, 0), false);
        }
    }

    /// <summary>
    /// Runs from the transport's Closed event; it only publishes Offline and wakes the supervisor,
    /// which disposes the dead transport on its next pass.
    /// </summary>
    private void OnTransportClosed()
    {
        Log("CLOSED 连接已断开（看门狗会按退避重建）");
        SetState(new ChatConnSnapshot(ChatConnState.Offline, 0, 0), false);
        Wake();
    }

    /// <summary>
    /// Every HeartbeatInterval, while connected, invokes JoinConversation with the current id under
    /// HeartbeatTimeout; a timeout or error forces a reconnect, and lifetime cancellation exits.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(_opts.HeartbeatInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            var conn = Volatile.Read(ref _conn);
            if (conn is not { IsConnected: true })
            {
                continue;
            }

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(_opts.HeartbeatTimeout);
                var cur = CurrentConversationId;
                await conn.JoinConversationAsync(cur > 0 ? cur : 0, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                // Reached when only the linked CancelAfter fired, meaning the hub did not answer
                // within HeartbeatTimeout.
                Log($"HEARTBEAT 超时（{(int)_opts.HeartbeatTimeout.TotalSeconds} 秒没回应）⇒ 重建连接");
                await ForceReconnectAsync("心跳超时").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("HEARTBEAT 失败 ⇒ 重建连接：" + Redact(ex.GetType().Name + ": " + ex.Message));
                await ForceReconnectAsync("心跳失败").ConfigureAwait(false);
            }
        }
    }

    private async Task ForceReconnectAsync(string reason)
    {
        // Clearing _conn makes the supervisor see no transport and rebuild through the usual
        // backoff, cut short by Wake.
        var conn = Interlocked.Exchange(ref _conn, null);
        if (conn is not null)
        {
            try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
        }

        Log("FORCE 重建连接（" + reason + "）");
        SetState(new ChatConnSnapshot(ChatConnState.Offline, 0, 0), false);
        Wake();
    }

    private void Wake()
    {
        // Releasing only at count zero stays within the maximum of 1; if a race still exceeds it,
        // the SemaphoreFullException is swallowed.
        try { if (_wake.CurrentCount == 0) _wake.Release(); } catch { }
    }

    /// <summary>
    /// Swaps the snapshot under the lock and raises StateChanged outside it. It raises only when
    /// ChatConnSnapshot.Equals reports a change, unless force is set; subscriber exceptions are
    /// swallowed so the loops keep running.
    /// </summary>
    private void SetState(ChatConnSnapshot next, bool force)
    {
        bool changed;
        lock (_stateGate)
        {
            changed = !_snapshot.Equals(next);
            _snapshot = next;
        }

        if (!changed && !force)
        {
            return;
        }

        try { StateChanged?.Invoke(next); } catch { }
    }

    /// <summary>状态 → 用户看得见的提示文案 + 颜色。</summary>
    public static ChatUiText Describe(ChatConnSnapshot s)
    {
        switch (s.State)
        {
            case ChatConnState.Connected:
                return new ChatUiText("#4FC08D", "已连接", "", false);

            case ChatConnState.Connecting when s.Attempt <= 1:
                return new ChatUiText("#8B97A5", "连接中…", "", false);

            default:
                var left = s.Attempt > 0
                    ? (s.NextDelaySeconds > 0 ? $"（第 {s.Attempt} 次，{s.NextDelaySeconds} 秒后）" : $"（第 {s.Attempt} 次）")
                    : "";
                return new ChatUiText("#E5A33D", "连接断开，正在重连" + left,
                    "⚠ 实时消息连接断开，正在自动重连" + left + "\u3000断线期间的新消息会在连上后自动补上", true);
        }
    }

    // ---- 诊断 ---------------------------------------------------------------

    private static readonly Regex QuerySecretRx = new(
        @"(?i)(access_token|token|password|pwd|secret|api_key|apikey)\s*[=:]\s*([^\s&""']+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches "bearer" plus a base64url-style token, case-insensitively; it is applied before the
    /// key=value pattern.
    /// </summary>
    private static readonly Regex BearerRx = new(@"(?i)bearer\s+[A-Za-z0-9\-\._~\+\/]+=*", RegexOptions.Compiled);

    /// <summary>脱敏：遮住 access_token / password / Bearer 这些。
    /// 会写进日志的文本一律过这里。</summary>
    internal static string Redact(string text)
    {
        // Null becomes an empty string; empty input is returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        // The second pass keeps the key and normalises the separator, so "password: abc" becomes
        // "password=***".
        var t = BearerRx.Replace(text, "Bearer ***");
        t = QuerySecretRx.Replace(t, "$1=***");
        return t;
    }

    /// <summary>连接地址：带 access_token 查询参数。
    /// 始终用原始令牌拼；想打印/展示用 [Redact]。</summary>
    internal static string BuildHubUrl(string baseUrl, string token)
        => (baseUrl ?? "").Trim().TrimEnd('/') + "/hubs/chat?access_token=" + Uri.EscapeDataString(token ?? "");

    private static void Log(string line)
    {
        // Each line is redacted again and appended to realtime.log with a cap of 1_000_000 passed
        // to AppendCapped; logging failures are swallowed.
        try { LogFiles.AppendCapped("realtime.log", Redact(line), 1_000_000); } catch { }
    }

    // ---- 生命周期兜底 --------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Disposing is the same as stopping: the loops are cancelled and the transport is
        // released.
        await StopAsync().ConfigureAwait(false);
    }
}
