/*
 * Wraps the collect-table endpoints: listing and creating tables, posting a collect card into a
 * conversation, reading and submitting rows, and editing, reordering, duplicating and revoking
 * rows and fields. Most calls use the shared Get/Post helpers, and the row listing is capped at
 * 500 in its query string. PATCH edits go through the local PatchAsync, which handles 401 and
 * envelopes the same way. CSV export is the exception: it returns raw bytes and a file name in a
 * tuple instead of an envelope.
 */
using System.IO; using System.Net; using System.Net.Http.Headers; using System.Text; using System.Text.Json; using TelveVo.Shared;
namespace TelveVo.Client.Services;
/// <summary>收集表（客户端侧）。</summary>
public partial class ObderelApi
{
    /// <summary>表列表。</summary>
    public Task<ApiEnvelope<List<CollectTableBriefDto>>> GetCollectTablesAsync()
        => GetAsync<List<CollectTableBriefDto>>("/api/tables");

    /// <summary>详情（含字段 schema）。</summary>
    public Task<ApiEnvelope<CollectTableDto>> GetCollectTableAsync(long id)
        => GetAsync<CollectTableDto>("/api/tables/" + id);

    /// <summary>建表 → 返回含新 id 的详情。</summary>
    public Task<ApiEnvelope<CollectTableDto>> CreateCollectTableAsync(CreateCollectTableReq req)
        => PostAsync<CollectTableDto>("/api/tables", req);

    /// <summary>在会话里发收集卡。</summary>
    public Task<ApiEnvelope<CollectCardDto>> SendCollectCardAsync(long tableId, long conversationId)
        => PostAsync<CollectCardDto>($"/api/tables/{tableId}/collect-card", new { conversationId });

    /// <summary>表格审阅：全部行。</summary>
    public Task<ApiEnvelope<List<CollectRowDto>>> GetCollectRowsAsync(long tableId)
        => GetAsync<List<CollectRowDto>>($"/api/tables/{tableId}/rows?limit=500");

    /// <summary>提交一行。clientKey 由客户端生成，防重。</summary>
    public Task<ApiEnvelope<CollectRowDto>> SubmitCollectRowAsync(long tableId, string cardKey, long messageId,
                                                                  Dictionary<string, object?> values, string clientKey)
        => PostAsync<CollectRowDto>($"/api/tables/{tableId}/rows", new
        {
            cardKey, messageId, clientKey, values,
        });

    /// <summary>撤销一行。</summary>
    public Task<ApiEnvelope<object>> RevokeCollectRowAsync(long rowId)
        => PostAsync<object>($"/api/rows/{rowId}/revoke", new { });

    /// <summary>复制一行。</summary>
    public Task<ApiEnvelope<CollectRowDto>> DuplicateCollectRowAsync(long rowId)
        => PostAsync<CollectRowDto>($"/api/rows/{rowId}/duplicate", new { });

    /// <summary>上移 / 下移一行。dir = "up" / "down"。</summary>
    public Task<ApiEnvelope<object>> MoveCollectRowAsync(long rowId, string dir)
        => PostAsync<object>($"/api/rows/{rowId}/move", new { dir });

    /// <summary>新建字段（运行时）。afterKey=null → 末尾。</summary>
    public Task<ApiEnvelope<CollectFieldDto>> InsertCollectFieldAsync(long tableId, string name, string type, List<string>? options, string? afterKey)
        => PostAsync<CollectFieldDto>($"/api/tables/{tableId}/fields",
            new { name, type, options, afterKey, hidden = false, min = 0, max = 0 });

    /// <summary>新增一行空白行。</summary>
    public Task<ApiEnvelope<CollectRowDto>> AddBlankCollectRowAsync(long tableId)
        => PostAsync<CollectRowDto>($"/api/tables/{tableId}/rows/blank", new { });

    /// <summary>就地 PATCH 一行单元格值（body = {values:{...}}）。</summary>
    public async Task<ApiEnvelope<CollectRowDto>> PatchCollectRowAsync(long rowId, Dictionary<string, object?> values)
        => await PatchAsync<CollectRowDto>($"/api/rows/{rowId}", new { values });

    /// <summary>就地 PATCH 字段属性：改名 / 隐藏。</summary>
    public async Task<ApiEnvelope<CollectFieldDto>> PatchCollectFieldAsync(long tableId, string key, string? name, bool? hidden)
        => await PatchAsync<CollectFieldDto>($"/api/tables/{tableId}/fields/{Uri.EscapeDataString(key)}", new { name, hidden });

    /// <summary>
    /// Same flow as PostAsync but with the PATCH verb. body may be null, which is serialized to the
    /// JSON literal null.
    /// </summary>
    private async Task<ApiEnvelope<T>> PatchAsync<T>(string path, object? body)
    {
        try
        {
            var req = Req(new HttpMethod("PATCH"), path);
            req.Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            // A 401 returns before the body is read, as in the other verb helpers.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<T>.Fail("登录已过期，请重新登录");
            return await ReadAsync<T>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<T>.Fail(Friendly(ex)); }
    }

    /// <summary>导出 CSV：返回 (成功, 错误, 字节, 文件名)。</summary>
    public async Task<(bool Ok, string Err, byte[]? Bytes, string FileName)> DownloadCollectCsvAsync(long tableId)
    {
        try
        {
            // The whole file is read into memory on the 20-second client instead of the 10-minute
            // one that UploadAsync and DownloadAsync use.
            using var resp = await _http.GetAsync(BaseUrl + $"/api/tables/{tableId}/export.csv");
            // Any non-success status becomes just "HTTP" plus the code, for example "HTTP 404",
            // and the body is not parsed.
            if (!resp.IsSuccessStatusCode) return (false, "HTTP " + (int)resp.StatusCode, null, "");
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // The file name is taken from the filename* value if present, otherwise from the plain
            // filename with its quotes trimmed, otherwise built from the id; for example, table 12
            // gives 表-12.csv.
            var name = resp.Content.Headers.ContentDisposition?.FileNameStar
                       ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? "表-" + tableId + ".csv";
            // Success is Ok with an empty Err. On failure Bytes is null and FileName is empty, so
            // callers must check Ok before writing anything.
            return (true, "", bytes, name);
        }
        catch (Exception ex) { return (false, Friendly(ex), null, ""); }
    }
}
