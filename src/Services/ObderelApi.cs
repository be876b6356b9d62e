/*
 * Message-level actions: submitting a bot card form, deleting a message, adding or removing a
 * reaction, pinning a message and marking a conversation read. All of them use the shared verb
 * helpers, and several send an empty JSON body because the path and query carry all the data.
 */
using System.Net; using System.Text; using System.Text.Json; using TelveVo.Shared;
namespace TelveVo.Client.Services;
public partial class ObderelApi
{
    public Task<ApiEnvelope<MessageDto>> SubmitCardFormAsync(CardSubmitDto dto)
        => PostAsync<MessageDto>("/api/bot/form-submit", dto);

    /// <summary>删除一条消息。</summary>
    public async Task<ApiEnvelope<object>> DeleteMessageAsync(long messageId)
    {
        try
        {
            // Same DELETE flow as DeleteAsync, written inline.
            var req = Req(HttpMethod.Delete, $"/api/messages/{messageId}");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<object>.Fail("登录已过期，请重新登录");
            return await ReadAsync<object>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<object>.Fail(Friendly(ex)); }
    }

    /// <summary>添加 / 移除表情回复。add=true 添加，false 移除；返回该消息当前全部表情计数。</summary>
    public Task<ApiEnvelope<List<MessageReactionDto>>> ReactAsync(long messageId, string emoji, bool add)
        => PostAsync<List<MessageReactionDto>>($"/api/messages/{messageId}/reactions",
            new ReactDto { Emoji = emoji, Op = add ? "add" : "remove" });

    /// <summary>置顶会话里的一条消息。messageId 为空 → 不带 messageId 参数。</summary>
    public Task<ApiEnvelope<object>> PinMessageAsync(long convId, long? messageId)
        => PostAsync<object>($"/api/conversations/{convId}/pin-message" + (messageId is > 0 ? $"?messageId={messageId}" : ""),
                             new { });

    /// <summary>把会话标为已读。不传 messageId = 至最新一条。</summary>
    public async Task<ApiEnvelope<object>> MarkReadAsync(long convId, long? messageId = null)
    {
        var url = $"/api/conversations/{convId}/read";
        // messageId is appended only when positive, so null and 0 both mean read up to the latest
        // message; PinMessageAsync follows the same rule for its query.
        if (messageId is > 0) url += $"?messageId={messageId}";
        return await PostAsync<object>(url, new { });
    }
}
