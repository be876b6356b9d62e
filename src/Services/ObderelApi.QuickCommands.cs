/*
 * Client calls for quick commands: listing, creating and deleting commands, replacing or undoing a
 * command's form, and parsing a stored form definition. Creating a command and updating its form
 * both project a FormDef into the same anonymous JSON shape. Null text becomes "", null lists
 * become empty arrays, ph is always empty, and any field type other than select or date becomes
 * text, so "number" or null is sent as "text".
 */
using System.IO; using System.Net; using System.Net.Http.Headers; using System.Text; using System.Text.Json; using TelveVo.Shared;
namespace TelveVo.Client.Services;
public partial class ObderelApi
{
    /// <summary>拉取当前操作者可见的全部快捷指令。</summary>
    public Task<ApiEnvelope<List<QuickCommandDto>>> GetQuickCommandsAsync()
        => GetAsync<List<QuickCommandDto>>("/api/quick-commands");

    /// <summary>新建快捷指令（可带表单）。</summary>
    public Task<ApiEnvelope<QuickCommandDto>> CreateQuickCommandAsync(string label, string phrase,
        string botName, string? hint = null, int sortOrder = 0, FormDef? form = null)
        => PostAsync<QuickCommandDto>("/api/quick-commands",
            new { label, phrase, botName, hint, sortOrder,
                  form = form is null ? null : new
                  {
                      title = form.Title ?? "",
                      header = form.Header ?? "",
                      body = (form.Body ?? new()).ToArray(),
                      fields = (form.Fields ?? new()).Select(f => new
                      {
                          key = f.Key ?? "",
                          label = f.Label ?? "",
                          type = f.Type is "select" or "date" ? f.Type : "text",
                          ph = "",
                          options = (f.Options ?? new()).ToArray(),
                          required = f.Required,
                      }).ToArray(),
                  }});

    /// <summary>删除一条快捷指令。</summary>
    public async Task<ApiEnvelope<object>> DeleteQuickCommandAsync(long id)
    {
        try
        {
            // Same DELETE flow as the shared DeleteAsync, with the reply left untyped.
            var req = Req(HttpMethod.Delete, $"/api/quick-commands/{id}");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<object>.Fail("登录已过期，请重新登录");
            return await ReadAsync<object>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<object>.Fail(Friendly(ex)); }
    }

    /// <summary>把「表单配置」写进指令（全量替换）。
    /// label/botName 为空白时传 null。</summary>
    public Task<ApiEnvelope<QuickCommandDto>> UpdateQuickFormAsync(long id, string? label, string? botName, FormDef form)
        => PutAsync<QuickCommandDto>($"/api/quick-commands/{id}/form",
            new
            {
                label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
                botName = string.IsNullOrWhiteSpace(botName) ? null : botName.Trim(),
                form = new
                {
                    title = form.Title ?? "",
                    header = form.Header ?? "",
                    body = (form.Body ?? new()).ToArray(),
                    fields = (form.Fields ?? new()).Select(f => new
                    {
                        key = f.Key ?? "",
                        label = f.Label ?? "",
                        type = f.Type is "select" or "date" ? f.Type : "text",
                        ph = "",
                        options = (f.Options ?? new()).ToArray(),
                        required = f.Required,
                    }).ToArray(),
                },
            });

    /// <summary>撤销上一次表单修改。</summary>
    public Task<ApiEnvelope<QuickCommandDto>> UndoQuickFormAsync(long id)
        => PostAsync<QuickCommandDto>($"/api/quick-commands/{id}/form/undo", new { });

    /// <summary>把 form_def JSON 字符串解析成强类型（解析失败 → null）。</summary>
    public static FormDef? TryParseForm(string? json)
    {
        // Null, empty or whitespace input returns null without calling the serializer.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON is turned into null, and the literal null also deserializes to null, so
        // the result does not separate a broken form from no form.
        try { return JsonSerializer.Deserialize<FormDef>(json, JsonOpts); }
        catch { return null; }
    }
}
