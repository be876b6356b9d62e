/*
 * Builds the request, sends it and parses the reply for the whole class, and also wraps the
 * conversation, member, store, bot-DM and message endpoints. Each public call builds its request
 * with Req, which prefixes BaseUrl and adds the build and bearer headers. A verb helper then sends
 * it on the 20-second client, turns a 401 into a fixed login-expired failure and passes the body
 * to ReadAsync. Network errors and unreadable bodies come back as Fail envelopes instead of
 * exceptions, so callers only check the envelope. Every request reads Token and BaseUrl, so login
 * or AdoptSession must set them before any call that needs authorization.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

public sealed partial class ObderelApi
{
    /// <summary>
    /// The URL is built by plain concatenation, so path must start with "/" and BaseUrl must not
    /// end with a slash (SetBaseUrl strips one). The Authorization header is added only when Token
    /// is non-empty, so calls made before login go out without it.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string path)
    {
        var req = new HttpRequestMessage(m, BaseUrl + path);
        req.Headers.Add("X-Client-Build", Version);
        if (!string.IsNullOrEmpty(Token)) req.Headers.Add("Authorization", "Bearer " + Token);
        return req;
    }

    /// <summary>
    /// Every status code is parsed the same way, so a 4xx or 5xx whose body is a valid envelope
    /// reaches the caller with the server's own message. An empty or whitespace body becomes a Fail
    /// envelope that carries the status; for example, an empty 502 becomes the no-content message
    /// with 502. A body that is the JSON literal null, or one that throws while deserializing, also
    /// becomes a Fail envelope.
    /// </summary>
    private async Task<ApiEnvelope<T>> ReadAsync<T>(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(text))
            return ApiEnvelope<T>.Fail($"服务端没有返回内容（HTTP {(int)resp.StatusCode}）");
        try
        {
            return JsonSerializer.Deserialize<ApiEnvelope<T>>(text, JsonOpts)
                   ?? ApiEnvelope<T>.Fail("服务端返回看不懂");
        }
        catch
        {
            return ApiEnvelope<T>.Fail($"服务端返回的不是预期格式（HTTP {(int)resp.StatusCode}）");
        }
    }

    /// <summary>
    /// The 401 check runs before the body is read, so any server text on an expired session is
    /// replaced by the fixed re-login message. Any exception from building, sending or reading goes
    /// through Friendly, so the task does not fault on network errors.
    /// </summary>
    private async Task<ApiEnvelope<T>> GetAsync<T>(string path)
    {
        try
        {
            using var resp = await _http.SendAsync(Req(HttpMethod.Get, path));
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<T>.Fail("登录已过期，请重新登录");
            return await ReadAsync<T>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<T>.Fail(Friendly(ex)); }
    }

    /// <summary>
    /// Works like GetAsync but sends a JSON body serialized with JsonOpts. JsonOpts sets no naming
    /// policy, so anonymous-object property names go out exactly as spelled, and null properties
    /// are written as JSON null.
    /// </summary>
    private async Task<ApiEnvelope<T>> PostAsync<T>(string path, object body)
    {
        try
        {
            var req = Req(HttpMethod.Post, path);
            var json = JsonSerializer.Serialize(body, JsonOpts);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<T>.Fail("登录已过期，请重新登录");
            return await ReadAsync<T>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<T>.Fail(Friendly(ex)); }
    }

    /// <summary>
    /// Identical to PostAsync apart from the verb; the quick-command form update uses it to replace
    /// the whole form.
    /// </summary>
    private async Task<ApiEnvelope<T>> PutAsync<T>(string path, object body)
    {
        try
        {
            var req = Req(HttpMethod.Put, path);
            var json = JsonSerializer.Serialize(body, JsonOpts);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<T>.Fail("登录已过期，请重新登录");
            return await ReadAsync<T>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<T>.Fail(Friendly(ex)); }
    }

    /// <summary>
    /// No result is kept here, so each call is a fresh round trip.
    /// </summary>
    public Task<ApiEnvelope<List<ConversationDto>>> GetConversationsAsync()
        => GetAsync<List<ConversationDto>>("/api/conversations");

    /// <summary>
    /// kind defaults to Group, and members are identified by username, whereas RemoveMemberAsync
    /// and SetAdminsAsync take numeric user ids.
    /// </summary>
    public Task<ApiEnvelope<ConversationDto>> CreateConversationAsync(string title, List<string> members, ConversationKind kind = ConversationKind.Group)
        => PostAsync<ConversationDto>("/api/conversations", new CreateConversationDto { Kind = kind, Title = title, MemberUsernames = members });

    /// <summary>删除一个会话。</summary>
    public async Task<ApiEnvelope<object>> DeleteConversationAsync(long convId)
    {
        try
        {
            // Same flow as DeleteAsync further down, typed to object so the reply data is not
            // bound to a DTO.
            var req = Req(HttpMethod.Delete, $"/api/conversations/{convId}");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<object>.Fail("登录已过期，请重新登录");
            return await ReadAsync<object>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<object>.Fail(Friendly(ex)); }
    }

    /// <summary>改会话资料（title / avatar[URL 或 "emoji:😀"] / announcement）。</summary>
    public async Task<ApiEnvelope<ConversationDto>> UpdateConversationAsync(long convId, string? title, string? avatar, string? announcement)
    {
        try
        {
            var req = Req(new HttpMethod("PATCH"), $"/api/conversations/{convId}");
            // Null arguments are written as JSON null rather than left out, because JsonOpts does
            // not skip nulls.
            var json = JsonSerializer.Serialize(new UpdateConversationDto { Title = title, Avatar = avatar, Announcement = announcement }, JsonOpts);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<ConversationDto>.Fail("登录已过期，请重新登录");
            return await ReadAsync<ConversationDto>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<ConversationDto>.Fail(Friendly(ex)); }
    }

    /// <summary>
    /// Each of the three prefs is nullable and is sent as JSON null when not given, following the
    /// same rule as UpdateConversationAsync.
    /// </summary>
    public Task<ApiEnvelope<object>> SetPrefsAsync(long convId, bool? isPinned, string? groupTag, bool? isMuted)
        => PostAsync<object>($"/api/conversations/{convId}/prefs", new ConversationPrefsDto { IsPinned = isPinned, GroupTag = groupTag, IsMuted = isMuted });

    /// <summary>搜索聊天记录。q 是关键词；fromUserId/from/to 是可选条件；
    /// conversationId 指定则搜这一个会话，beforeId 走游标分页；kind 为消息类型。</summary>
    public Task<ApiEnvelope<List<MessageDto>>> SearchMessagesAsync(
        string keyword, int limit = 50, int? fromUserId = null,
        DateTime? from = null, DateTime? to = null,
        long? conversationId = null, long? beforeId = null, int? kind = null)
    {
        // A null keyword becomes an empty q. EscapeDataString percent-encodes the keyword, so
        // "a&b" becomes "a%26b" and cannot split the query. limit is sent without any range check.
        var q = $"/api/messages/search?q={Uri.EscapeDataString(keyword ?? "")}&limit={limit}";
        // fromUserId, conversationId and beforeId are appended only when positive, so 0 and null
        // both mean no filter. kind is sent for any non-null value, including 0.
        if (fromUserId is > 0) q += $"&fromUserId={fromUserId.Value}";
        // Dates are sent as wall-clock text without offset or DateTimeKind, then escaped, so the
        // space and the colons become %20 and %3A.
        if (from is not null) q += "&from=" + Uri.EscapeDataString(from.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        if (to is not null) q += "&to=" + Uri.EscapeDataString(to.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        if (conversationId is > 0) q += $"&conversationId={conversationId.Value}";
        if (beforeId is > 0) q += $"&beforeId={beforeId.Value}";
        if (kind is not null) q += $"&kind={kind.Value}";
        return GetAsync<List<MessageDto>>(q);
    }

    /// <summary>搜索聊天记录（按会话分组）。
    /// kind = 消息类型；fromUserId = 发送者；from/to = 时间范围。</summary>
    public Task<ApiEnvelope<List<SearchGroupDto>>> SearchSummaryAsync(
        string keyword, int limit = 8, int? kind = -1, int? fromUserId = null,
        DateTime? from = null, DateTime? to = null)
    {
        var q = $"/api/messages/search/summary?q={Uri.EscapeDataString(keyword ?? "")}&limit={limit}";
        // kind defaults to -1 and is sent unless the caller passes null explicitly, so a call with
        // defaults carries &kind=-1. limit defaults to 8 here, not 50.
        if (kind is not null) q += $"&kind={kind}";
        if (fromUserId is > 0) q += $"&fromUserId={fromUserId.Value}";
        if (from is not null) q += "&from=" + Uri.EscapeDataString(from.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        if (to is not null) q += "&to=" + Uri.EscapeDataString(to.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        return GetAsync<List<SearchGroupDto>>(q);
    }

    public Task<ApiEnvelope<List<string>>> GetGroupsAsync()
        => GetAsync<List<string>>("/api/conversation-groups");

    /// <summary>
    /// Reuses CreateConversationDto with only MemberUsernames set, so Kind and Title go out at
    /// their default values.
    /// </summary>
    public Task<ApiEnvelope<object>> AddMembersAsync(long convId, List<string> usernames)
        => PostAsync<object>($"/api/conversations/{convId}/members", new CreateConversationDto { MemberUsernames = usernames });

    /// <summary>
    /// Sends DELETE without a body; the 401 check and envelope parsing are the same as in the other
    /// verb helpers.
    /// </summary>
    private async Task<ApiEnvelope<T>> DeleteAsync<T>(string path)
    {
        try
        {
            var req = Req(HttpMethod.Delete, path);
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<T>.Fail("登录已过期，请重新登录");
            return await ReadAsync<T>(resp);
        }
        catch (Exception ex) { return ApiEnvelope<T>.Fail(Friendly(ex)); }
    }

    public Task<ApiEnvelope<List<ConversationMemberDto>>> GetMembersAsync(long convId)
        => GetAsync<List<ConversationMemberDto>>($"/api/conversations/{convId}/members");

    /// <summary>
    /// The member is named by numeric user id in the path, unlike AddMembersAsync, which takes
    /// usernames.
    /// </summary>
    public Task<ApiEnvelope<object>> RemoveMemberAsync(long convId, int userId)
        => DeleteAsync<object>($"/api/conversations/{convId}/members/{userId}");

    /// <summary>
    /// The whole id list is sent in one body rather than one call per user.
    /// </summary>
    public Task<ApiEnvelope<object>> SetAdminsAsync(long convId, List<int> userIds)
        => PostAsync<object>($"/api/conversations/{convId}/admins", new SetAdminsDto { UserIds = userIds });

    public Task<ApiEnvelope<object>> TransferOwnerAsync(long convId, int userId)
        => PostAsync<object>($"/api/conversations/{convId}/owner", new TransferOwnerDto { UserId = userId });

    /// <summary>
    /// The target user is named by id in the path. Unlike SetMyAvatarAsync, this leaves the cached
    /// Me unchanged even when userId is the logged-in user.
    /// </summary>
    public Task<ApiEnvelope<UserDto>> SetAvatarAsync(int userId, string? avatar)
        => PostAsync<UserDto>($"/api/users/{userId}/avatar", new SetAvatarDto { Avatar = avatar });

    public Task<ApiEnvelope<UserDto>> SetDisplayNameAsync(int userId, string displayName)
        => PostAsync<UserDto>($"/api/users/{userId}/display-name", new SetDisplayNameDto { DisplayName = displayName });

    /// <summary>设置当前登录账号的头像（已登录用户 PATCH /api/me）。</summary>
    public async Task<ApiEnvelope<UserDto>> SetMyAvatarAsync(string? avatar)
    {
        try
        {
            var req = Req(HttpMethod.Patch, "/api/me");
            var json = JsonSerializer.Serialize(new SetAvatarDto { Avatar = avatar }, JsonOpts);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return ApiEnvelope<UserDto>.Fail("登录已过期，请重新登录");
            var envelope = await ReadAsync<UserDto>(resp);
            // Copies only the avatar into the cached Me, so the local profile matches the server
            // without a GetMeAsync round trip. The copy is skipped when not logged in or when the
            // reply carries no data.
            if (envelope.Success && envelope.Data is not null && Me is not null)
                Me.Avatar = envelope.Data.Avatar;
            return envelope;
        }
        catch (Exception ex) { return ApiEnvelope<UserDto>.Fail(Friendly(ex)); }
    }

    /// <summary>当前登录账号自改密码。</summary>
    public Task<ApiEnvelope<object>> ChangeMyPasswordAsync(string oldPassword, string newPassword)
        => PostAsync<object>("/api/me/password", new { oldPassword = oldPassword ?? "", newPassword = newPassword ?? "" });

    /// <summary>给本店成员重置密码。</summary>
    public Task<ApiEnvelope<object>> ResetMemberPasswordAsync(int userId, string newPassword)
        => PostAsync<object>($"/api/store/members/{userId}/password", new { newPassword = newPassword ?? "" });

    /// <summary>门店列表。</summary>
    public Task<ApiEnvelope<List<StoreDto>>> GetStoresAsync()
        => GetAsync<List<StoreDto>>("/api/stores");

    /// <summary>
    /// storeId is always put in the query, including 0, whereas CreateStoreMemberAsync and
    /// GetUsersAsync drop it when it is not positive.
    /// </summary>
    public Task<ApiEnvelope<StoreDto>> GetStoreAsync(int storeId)
        => GetAsync<StoreDto>($"/api/store?storeId={storeId}");

    /// <summary>本店成员。</summary>
    public Task<ApiEnvelope<List<StoreMemberDto>>> GetStoreMembersAsync(int storeId)
        => GetAsync<List<StoreMemberDto>>($"/api/store/members?storeId={storeId}");

    /// <summary>新建本店员工。storeId>0 → 指定店。</summary>
    public Task<ApiEnvelope<StoreMemberDto>> CreateStoreMemberAsync(
        string username, string displayName, string password, List<string> roles, int storeId = 0)
        => PostAsync<StoreMemberDto>(
            storeId > 0 ? $"/api/store/members?storeId={storeId}" : "/api/store/members",
            new CreateStoreMemberDto
            {
                Username = username,
                DisplayName = displayName,
                Password = password,
                Roles = roles ?? [],
            });

    /// <summary>顾客 ↔ 专属 bot 的 1:1 私聊可用性。</summary>
    public Task<ApiEnvelope<BotDmStatusDto>> GetBotDmStatusAsync(int botUserId)
        => GetAsync<BotDmStatusDto>($"/api/bots/{botUserId}/dm-status");

    /// <summary>顾客申请和自己的 bot 私聊。</summary>
    public Task<ApiEnvelope<object>> RequestBotDmAsync(int botUserId, string? note = null)
        => PostAsync<object>($"/api/bots/{botUserId}/dm-request", new BotDmRequestDto { Note = note });

    /// <summary>员工这边拉审批列表。</summary>
    public Task<ApiEnvelope<List<BotDmGrantDto>>> GetBotDmGrantsAsync()
        => GetAsync<List<BotDmGrantDto>>("/api/bots/dm-grants");

    /// <summary>批准 / 拒绝一条私聊申请。</summary>
    public Task<ApiEnvelope<BotDmGrantDto>> DecideBotDmAsync(int botUserId, int userId, string action, string? note = null)
        => PostAsync<BotDmGrantDto>("/api/bots/dm-grants", new BotDmDecideDto { BotUserId = botUserId, UserId = userId, Action = action, Note = note });

    public Task<ApiEnvelope<PageDto<MessageDto>>> GetMessagesAsync(long convId, long? beforeId = null, long? afterId = null, int limit = 50)
    {
        // For example, convId 7 with defaults gives /api/conversations/7/messages?limit=50.
        var q = $"/api/conversations/{convId}/messages?limit={limit}";
        // beforeId and afterId are each added only when positive, and both can be present in the
        // same request.
        if (beforeId is > 0) q += $"&beforeId={beforeId}";
        if (afterId is > 0) q += $"&afterId={afterId}";
        return GetAsync<PageDto<MessageDto>>(q);
    }

    /// <summary>
    /// clientMessageId is passed through unchanged. A null mentions list becomes an empty list, so
    /// the body always holds an array, while replyToId stays null when the message is not a reply.
    /// </summary>
    public Task<ApiEnvelope<MessageDto>> SendAsync(long convId, string content, string clientMessageId, MessageKind kind = MessageKind.Text, List<int>? mentions = null, long? replyToId = null)
        => PostAsync<MessageDto>($"/api/conversations/{convId}/messages",
            new SendMessageDto { ClientMessageId = clientMessageId, Kind = kind, Content = content, Mentions = mentions ?? [], ReplyToId = replyToId });

    /// <summary>
    /// Posts an empty JSON object as the body; the server returns the message as a MessageDto.
    /// </summary>
    public Task<ApiEnvelope<MessageDto>> RecallMessageAsync(long messageId)
        => PostAsync<MessageDto>($"/api/messages/{messageId}/recall", new { });

}
