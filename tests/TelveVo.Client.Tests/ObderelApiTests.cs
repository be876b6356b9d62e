/*
 * Tests ObderelApi's session and error handling against TestServer. Login keeps the token and the
 * user and sends the token as a Bearer header afterwards. HTTP and network failures come back as
 * failed envelopes with a readable message. Downloads send the token only to the configured
 * server, and uploads over 50 MB are refused before any request.
 */
using TelveVo.Client.Services;

namespace TelveVo.Client.Tests;

public class ObderelApiTests
{
    /// <summary>
    /// The message expected whenever the server answers 401.
    /// </summary>
    private const string Expired = "登录已过期，请重新登录";

    private static string LoginOk(string token) =>
        "{\"success\":true,\"data\":{\"token\":\"" + token + "\",\"user\":{\"id\":7,\"username\":\"ann\",\"displayName\":\"Ann\"}}}";

    [Fact]
    public async Task Login_keeps_token_and_user_and_sends_the_token_after()
    {
        // Login succeeds only when the body carries the password good; any other path answers with
        // a user record.
        using var server = new TestServer(r => r.PathAndQuery switch
        {
            "/api/auth/login" when r.Body.Contains("\"Password\":\"good\"") => (200, LoginOk("T1")),
            "/api/auth/login" => (200, "{\"success\":false,\"message\":\"密码不对\"}"),
            _ => (200, "{\"success\":true,\"data\":{\"id\":7,\"username\":\"ann\"}}"),
        });
        var api = new ObderelApi();
        // A base URL with a trailing slash must still produce the plain /api/... paths matched
        // above.
        api.SetBaseUrl(server.BaseUrl + "/");

        var ok = await api.LoginAsync("ann", "good");
        Assert.True(ok.Success);
        Assert.Equal("T1", api.Token);
        Assert.Equal(7, api.Me!.Id);
        Assert.Equal("Ann", api.Me.DisplayName);

        await api.GetMeAsync();
        // After login, later calls carry the token as Bearer in the Authorization header.
        Assert.Equal("Bearer T1", server.Requests.Last().Authorization);

        // A failed attempt keeps the session it had.
        var bad = await api.LoginAsync("ann", "wrong");
        Assert.False(bad.Success);
        Assert.Equal("密码不对", bad.Message);
        // The token is unchanged.
        Assert.Equal("T1", api.Token);
    }

    [Fact]
    public async Task Failures_become_fail_envelopes_and_never_throw()
    {
        using var server = new TestServer(r => r.PathAndQuery switch
        {
            "/api/conversations" => (401, "{\"success\":true}"),
            "/api/users" => (502, "<html>bad gateway</html>"),
            _ => (500, ""),
        });
        var api = new ObderelApi();
        api.SetBaseUrl(server.BaseUrl);

        var expired = await api.GetConversationsAsync();
        Assert.False(expired.Success);
        Assert.Equal(Expired, expired.Message);

        var notJson = await api.GetUsersAsync();
        Assert.False(notJson.Success);
        // A body that is not JSON is reported with its HTTP status.
        Assert.Contains("HTTP 502", notJson.Message);

        var empty = await api.MarkReadAsync(3);
        Assert.False(empty.Success);
        // So is an empty body with 500.
        Assert.Contains("HTTP 500", empty.Message);

        var refused = new ObderelApi();
        // The base URL has no scheme and points at a port nothing listens on. The result must be a
        // failed envelope with the can't-connect message, not an exception.
        refused.SetBaseUrl("127.0.0.1:" + TestServer.FreePort());
        var r = await refused.GetConversationsAsync();
        Assert.False(r.Success);
        Assert.StartsWith("连不上服务器", r.Message);
    }

    [Fact]
    public async Task Download_sends_the_token_only_to_its_own_server()
    {
        using var own = new TestServer(r => r.PathAndQuery == "/files/gone" ? (404, "") : (200, "file-body"));
        using var other = new TestServer(_ => (200, "other-body"));
        var api = new ObderelApi();
        api.SetBaseUrl(own.BaseUrl);
        // The token is obtained from a separate server that is then disposed; it survives the
        // later SetBaseUrl calls.
        using (var login = new TestServer(_ => (200, LoginOk("T2"))))
        {
            api.SetBaseUrl(login.BaseUrl);
            await api.LoginAsync("ann", "x");
        }
        api.SetBaseUrl(own.BaseUrl);
        var dir = Directory.CreateTempSubdirectory("telvevo-dl").FullName;

        // DownloadAsync returns null on success and an error message otherwise. A relative path is
        // resolved against the base URL.
        Assert.Null(await api.DownloadAsync("/files/a", Path.Combine(dir, "a")));
        Assert.Equal("file-body", File.ReadAllText(Path.Combine(dir, "a")));
        Assert.Equal("Bearer T2", own.Requests.Last().Authorization);

        Assert.Null(await api.DownloadAsync(other.BaseUrl + "/files/b", Path.Combine(dir, "b")));
        // An absolute URL on another host is fetched without any Authorization header.
        Assert.Null(other.Requests.Last().Authorization);

        var gone = await api.DownloadAsync("/files/gone", Path.Combine(dir, "c"));
        Assert.Equal("服务器上找不到这个文件（可能被清理了）", gone);
        // On a 404 no partial file is left at the target path.
        Assert.False(File.Exists(Path.Combine(dir, "c")));
    }

    [Fact]
    public async Task Upload_refuses_a_file_over_50_MB_before_sending()
    {
        using var server = new TestServer(_ => (200, "{\"success\":true,\"data\":{\"id\":1}}"));
        var api = new ObderelApi();
        api.SetBaseUrl(server.BaseUrl);
        var path = Path.Combine(Directory.CreateTempSubdirectory("telvevo-up").FullName, "big.bin");
        // SetLength makes the file one byte over 50 MB without writing its contents.
        using (var fs = File.Create(path)) fs.SetLength(50L * 1024 * 1024 + 1);

        var r = await api.UploadAsync(path);
        Assert.False(r.Success);
        Assert.Contains("单个文件最多 50 MB", r.Message);
        // The size check happens before any network call, so the server saw no request.
        Assert.Empty(server.Requests);

        var missing = await api.UploadAsync(path + ".none");
        // A missing file gets its own message rather than the size error.
        Assert.Equal("这个文件找不到了", missing.Message);
    }
}
