/*
 * Runs an HttpListener on a free loopback port, records each request in Requests, and answers with
 * the status and body that the test's handler returns. The constructor starts a background loop
 * that serves one request at a time until Dispose stops the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelveVo.Client.Tests;

/// <summary>A small HTTP server on 127.0.0.1 that stands for the chat server in the tests: each
/// request is recorded and answered by the test's own handler.</summary>
internal sealed class TestServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string? Authorization, string Body);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, (int Status, string Body)> _handler;

    public string BaseUrl { get; }
    public ConcurrentQueue<Request> Requests { get; } = new();

    public TestServer(Func<Request, (int Status, string Body)> handler)
    {
        _handler = handler;
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The loop runs on the thread pool, so the constructor returns as soon as the listener is
        // started.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>A port that nothing listens on, for refused connections.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Binding port 0 lets the system pick a port. Stopping releases it, so the caller gets a
        // port that is free at that moment.
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose stops the listener, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            string body;
            // The whole body is read before the handler runs, so handlers and assertions can
            // inspect it; for a GET it is empty.
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            // Authorization is null when the header is absent, which the download test checks for
            // the other host.
            var req = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, ctx.Request.Headers["Authorization"], body);
            Requests.Enqueue(req);
            var (status, text) = _handler(req);
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            // Every reply is labelled JSON, even the HTML and empty bodies used for failure cases.
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            // Closing the response is what completes it for the client.
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        // Errors from stopping are swallowed so a using block never throws on Dispose.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
