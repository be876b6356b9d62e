/*
 * Holds the state that every request reads: the two HttpClients, BaseUrl, the bearer Token and the
 * cached user Me. It also holds login, logout and session adoption, which set Token and Me, and
 * Friendly, which turns transport exceptions into readable text.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

public sealed partial class ObderelApi
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };   // JSON/表单类：20秒够了
    private readonly HttpClient _httpBig = new() { Timeout = TimeSpan.FromMinutes(10) };  // 文件上传/下载：给 10 分钟，否则大文件会被误报"连不上"
    public string BaseUrl { get; private set; } = "http://127.0.0.1:5081";
    public string? Token { get; private set; }
    public UserDto? Me { get; private set; }
    public string Version => ClientUpdater.BuildVersion;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public void SetBaseUrl(string url)
    {
        BaseUrl = (url ?? "").Trim().TrimEnd('/');
        if (BaseUrl.Length == 0) BaseUrl = "http://127.0.0.1:5081";
        if (!BaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) BaseUrl = "http://" + BaseUrl;
    }

    /// <summary>
    /// HttpClient reports its Timeout as a TaskCanceledException, so both the 20-second and the
    /// 10-minute limits land in the first branch. Connection failures arrive as
    /// HttpRequestException, and that branch keeps the technical detail.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        TaskCanceledException => "连不上服务器（等太久没反应）。\n\n请检查：① 服务器地址填对没有 ② 服务器是不是开着 ③ 网络通不通。\n改好再点一次登录就行。",
        HttpRequestException => "连不上服务器。\n\n请检查：① 服务器地址填对没有 ② 服务器是不是开着 ③ 网络通不通。\n（如果是发消息时看到的这句，消息没有发出去，输入框里的字还在，可以稍后再点一次发送。）\n\n技术细节：" + ex.Message,
        _ => ex.Message,
    };

    public async Task<ApiEnvelope<LoginResultDto>> LoginAsync(string user, string pwd, int? storeId = null)
    {
        var r = await PostAsync<LoginResultDto>("/api/auth/login",
            new LoginRequestDto { Username = user, Password = pwd, StoreId = storeId });
        // Token and Me are replaced only when the reply succeeds and carries data, so a failed
        // login leaves any earlier session in place.
        if (r.Success && r.Data is not null)
        {
            Token = r.Data.Token;
            Me = r.Data.User;
        }
        return r;
    }

    public async Task<ApiEnvelope<object>> LogoutAsync()
    {
        // The request is sent while Token is still set, so it carries the session's bearer header.
        // The local state is cleared afterwards whatever the result, even after a network failure.
        var r = await PostAsync<object>("/api/auth/logout", new { });
        Token = null;
        Me = null;
        return r;
    }

    internal void SetMeForTest(UserDto user) => Me = user;
    /// <summary>用本机持久化的 token 直接接回会话（app 启动时恢复·决定进聊天还是退回登录）。</summary>
    public void AdoptSession(string baseUrl, string token, UserDto user) { SetBaseUrl(baseUrl); Token = token; Me = user; }

    public Task<ApiEnvelope<UserDto>> GetMeAsync() => GetAsync<UserDto>("/api/me");
}
