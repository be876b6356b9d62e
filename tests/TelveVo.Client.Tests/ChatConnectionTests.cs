/*
 * Tests ChatConnection against a FakeTransport handed out by
 * ChatConnectionOptions.TransportFactory. It covers connecting and forwarding hub messages, and
 * rebuilding the transport after a drop with ChatRetryPolicy's backoff and rejoining the current
 * conversation. It also covers the static helpers for the status banner, the hub URL and log
 * redaction. The connection works on background tasks, so the tests wait with Until rather than
 * asserting straight after a call.
 */
using System.Collections.Concurrent;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client.Tests;

public class ChatConnectionTests
{
    /// <summary>A transport written for the tests: connects at once, records joins, can drop.</summary>
    private sealed class FakeTransport : IHubTransport
    {
        /// <summary>
        /// Handlers are keyed by hub method name, so a second On for the same name replaces the
        /// first. Push for a name never registered throws KeyNotFoundException.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<object>> _handlers = new();
        public ConcurrentQueue<long> Joins { get; } = new();
        public bool IsConnected { get; private set; }
        public event Action? Closed;

        /// <summary>
        /// The typed handler is wrapped so Push can take any object; a payload of the wrong type
        /// throws InvalidCastException.
        /// </summary>
        public void On<T>(string methodName, Action<T> handler) => _handlers[methodName] = o => handler((T)o);
        public Task StartAsync(CancellationToken ct) { IsConnected = true; return Task.CompletedTask; }
        public Task JoinConversationAsync(long id, CancellationToken ct) { Joins.Enqueue(id); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { IsConnected = false; return ValueTask.CompletedTask; }

        public void Push(string method, object payload) => _handlers[method](payload);
        /// <summary>
        /// IsConnected turns false before Closed is raised, so whatever reacts to Closed already
        /// sees a dead transport.
        /// </summary>
        public void Drop() { IsConnected = false; Closed?.Invoke(); }
    }

    /// <summary>
    /// Checks cond every 10 ms and throws TimeoutException once ms milliseconds (5 s by default)
    /// have passed.
    /// </summary>
    private static async Task Until(Func<bool> cond, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task Connects_and_raises_MessageReceived_for_a_hub_message()
    {
        // Each transport is recorded with the url and token the factory received, so the test can
        // check what ChatConnection passed in.
        var made = new ConcurrentQueue<(string Url, string Token, FakeTransport T)>();
        var conn = new ChatConnection(new ChatConnectionOptions
        {
            TransportFactory = (url, token) => { var t = new FakeTransport(); made.Enqueue((url, token, t)); return t; },
        });
        var got = new ConcurrentQueue<MessageDto>();
        conn.MessageReceived += got.Enqueue;

        await conn.StartAsync("http://127.0.0.1:5081/", "tok");
        await Until(() => conn.IsConnected);
        Assert.Equal(ChatConnState.Connected, conn.Snapshot.State);
        var (url, token, transport) = Assert.Single(made);
        // The trailing slash given to StartAsync is gone from the URL handed to the factory.
        Assert.Equal("http://127.0.0.1:5081", url);
        Assert.Equal("tok", token);

        transport.Push("MessageReceived", new MessageDto { Id = 5, Content = "hi" });
        // Asserting right after Push expects MessageReceived to be raised inside Push itself, with
        // no hop to another task.
        Assert.Equal(5, Assert.Single(got).Id);

        await conn.StopAsync();
        Assert.Equal(ChatConnState.Offline, conn.Snapshot.State);
        // StopAsync disposes the transport, which clears IsConnected on the fake.
        Assert.False(transport.IsConnected);
    }

    [Fact]
    public async Task A_drop_is_retried_with_backoff_and_the_conversation_joined_again()
    {
        var made = new ConcurrentQueue<FakeTransport>();
        int calls = 0;
        var conn = new ChatConnection(new ChatConnectionOptions
        {
            // The first rebuild after the drop fails, so the next try waits ChatRetryPolicy's delay.
            TransportFactory = (_, _) =>
            {
                // Call 1 is the first connect and call 2, the first rebuild after Drop, throws.
                // Call 3 succeeds, so made ends with two transports.
                if (Interlocked.Increment(ref calls) == 2) throw new HttpRequestException("refused");
                var t = new FakeTransport(); made.Enqueue(t); return t;
            },
            HeartbeatInterval = TimeSpan.FromMilliseconds(50),
            SupervisorTick = TimeSpan.FromMilliseconds(10),
            ConnectedPollInterval = TimeSpan.FromMilliseconds(20),
        });
        var states = new ConcurrentQueue<ChatConnSnapshot>();
        conn.StateChanged += states.Enqueue;

        await conn.StartAsync("http://127.0.0.1:5081", "tok");
        await Until(() => conn.IsConnected);
        // SetCurrentConversation is what the connection rejoins after a rebuild; JoinAsync only
        // joins the current transport.
        conn.SetCurrentConversation(42);
        await conn.JoinAsync(42);
        var first = made.Single();
        Assert.Contains(42L, first.Joins);

        first.Drop();
        // Made reaches 2 only through the third factory call, the rebuild that succeeds.
        await Until(() => made.Count == 2 && conn.IsConnected);
        var second = made.Last();
        await Until(() => second.Joins.Contains(42));

        // Attempt 1 retries at once, since DelayForAttempt(1) is zero, and fails. The first
        // Reconnecting snapshot is therefore attempt 2, which waits DelayForAttempt(2), 0.8 to 1.2
        // s, reported as 1 or 2 seconds.
        var retry = states.First(s => s.State == ChatConnState.Reconnecting);
        Assert.Equal(2, retry.Attempt);
        Assert.InRange(retry.NextDelaySeconds, 1, 2);
        await conn.StopAsync();
    }

    [Fact]
    public void Retry_delays_grow_and_stay_capped()
    {
        // Each range is a base ±20%: 1 s for attempt 2, 8 s for attempt 5 (8 × 0.8 = 6.4, 8 × 1.2
        // = 9.6), and 24 s for attempt 40, which shows the cap.
        Assert.Equal(TimeSpan.Zero, ChatRetryPolicy.DelayForAttempt(1));
        Assert.InRange(ChatRetryPolicy.DelayForAttempt(2).TotalSeconds, 0.8, 1.2);
        Assert.InRange(ChatRetryPolicy.DelayForAttempt(5).TotalSeconds, 6.4, 9.6);
        Assert.InRange(ChatRetryPolicy.DelayForAttempt(40).TotalSeconds, 19.2, 28.8);
    }

    [Fact]
    public void The_banner_follows_the_connection_state()
    {
        Assert.False(ChatConnection.Describe(new(ChatConnState.Connected, 0, 0)).BannerVisible);
        // Describe turns a (state, attempt, seconds) snapshot into the banner; Connected hides it.
        Assert.Equal("连接中…", ChatConnection.Describe(new(ChatConnState.Connecting, 1, 0)).StatusText);
        var down = ChatConnection.Describe(new(ChatConnState.Reconnecting, 3, 8));
        Assert.True(down.BannerVisible);
        // The banner text carries both the attempt number and the seconds left before the next
        // try.
        Assert.Equal("连接断开，正在重连（第 3 次，8 秒后）", down.StatusText);
    }

    [Fact]
    public void Tokens_are_kept_out_of_the_log()
    {
        // BuildHubUrl drops the trailing slash, appends /hubs/chat and percent-encodes the token,
        // so a space becomes %20.
        var url = ChatConnection.BuildHubUrl("http://h:1/", "a b");
        Assert.Equal("http://h:1/hubs/chat?access_token=a%20b", url);
        // Redact masks the access_token query value and the token after Bearer, leaving the rest
        // of the line readable.
        Assert.Equal("http://h:1/hubs/chat?access_token=*** Bearer ***",
            ChatConnection.Redact("http://h:1/hubs/chat?access_token=secret Bearer abc.def"));
    }
}
