/*
 * Covers the health check text, the user list and file transfer. Uploads and downloads use the
 * 10-minute client so large files are not cut off by the 20-second limit. A download streams
 * straight to disk and sends the bearer token only when IsServerUrl finds that the target URL has
 * the same scheme, host and port as BaseUrl.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

public sealed partial class ObderelApi
{
    public async Task<string> HealthTextAsync()
    {
        // Data is a raw JsonElement, so any reply shape is returned as its JSON text. On failure
        // the envelope's message is returned, or a fixed fallback when it is null.
        var env = await GetAsync<JsonElement>("/api/health");
        return env.Success ? env.Data.ToString() : env.Message ?? "拿不到";
    }

    public Task<ApiEnvelope<List<UserDto>>> GetUsersAsync(int storeId = 0)
        => GetAsync<List<UserDto>>(storeId > 0 ? $"/api/users?storeId={storeId}" : "/api/users");

    /// <summary>上传任意文件。成功时 envelope.Data 是服务器返回的文件信息。
    /// 超过 50MB 的文件在本地就拒了，别白白传一半。</summary>
    public async Task<ApiEnvelope<FileDto?>> UploadAsync(string localPath, IProgress<int>? progress = null)
    {
        try
        {
            var fi = new FileInfo(localPath);
            if (!fi.Exists) return ApiEnvelope<FileDto?>.Fail("这个文件找不到了");
            // The limit is 52,428,800 bytes. The message uses integer division, so a
            // 52,428,801-byte file is reported as 50 MB.
            if (fi.Length > 50L * 1024 * 1024)
                return ApiEnvelope<FileDto?>.Fail($"文件太大了（{fi.Length / 1024 / 1024} MB）。单个文件最多 50 MB");

            using var form = new MultipartFormDataContent();
            await using var stream = File.OpenRead(localPath);
            var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(content, "file", Path.GetFileName(localPath));

            var req = Req(HttpMethod.Post, "/api/files");
            req.Content = form;
            using var resp = await _httpBig.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<FileDto?>.Fail("登录已过期，请重新登录");
            // Progress is reported only once, as 100, after the response arrives; nothing is
            // reported while the file is being sent.
            progress?.Report(100);
            return await ReadAsync<FileDto?>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<FileDto?>.Fail(Friendly(ex)); }
    }

    /// <summary>把服务器上的一个文件下载到本机。url 可以是完整地址，也可以是 /files/xxx 这样的路径。</summary>
    /// <returns>null = 成功，否则是一句人能看懂的原因。</returns>
    public async Task<string?> DownloadAsync(string url, string savePath)
    {
        try
        {
            // Any url that does not start with "http" is treated as a server path and appended to
            // BaseUrl, so "/files/a.png" is resolved against the configured server.
            var full = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : BaseUrl + url;
            var req = new HttpRequestMessage(HttpMethod.Get, full);
            req.Headers.Add("X-Client-Build", Version);
            if (!string.IsNullOrEmpty(Token) && IsServerUrl(full)) req.Headers.Add("Authorization", "Bearer " + Token);
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory, and File.Create overwrites an existing file at savePath.
            using var resp = await _httpBig.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
                return resp.StatusCode == HttpStatusCode.NotFound ? "服务器上找不到这个文件（可能被清理了）" : $"下载失败（HTTP {(int)resp.StatusCode}）";
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(savePath);
            await src.CopyToAsync(dst);
            return null;
        }
        catch (Exception ex) { return Friendly(ex); }
    }

    /// <summary>
    /// SchemeAndServer compares scheme, host and port, ignoring case. If either string fails to
    /// parse as an absolute URI the result is false, so no token is attached.
    /// </summary>
    private bool IsServerUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var target)
           && Uri.TryCreate(BaseUrl, UriKind.Absolute, out var server)
           && Uri.Compare(target, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
}
