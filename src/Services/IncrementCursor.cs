using System.Collections.Generic;

namespace TelveVo.Client.Services;

/// <summary>
/// 保证消息正确性的轮询游标，抽离成独立、可测的类（不碰 UI / SignalR）。
///
/// 核心规则（只管 id 连续性，不管消息好坏）：
///   1. 「已看到」= 客户端实际取到并追加进列表的最大消息 id（水线）。
///   2. 水线只往前推，不往回退。
///   3. 一轮拉取拿满一页时继续翻页，但最多 MaxPages 页。
///
/// Reset 语义：
/// - Reset(cid, 本地最大id)：进会话时把水线对齐到已加载内容之后，避免重复。
/// - Reset(cid, 0)：清掉该会话的水线，从 0 起算，避免串会话。
/// </summary>
internal sealed class IncrementCursor
{
    /// <summary>一页最多多少条（与服务器 limit 对齐）。</summary>
    public const int PageSize = 200;

    /// <summary>一轮内最多连翻的页数（防服务器异常时无限循环）。</summary>
    public const int MaxPages = 50;

    /// <summary>
    /// Conversation id maps to the highest message id seen; a missing key reads as 0.
    /// </summary>
    private readonly Dictionary<long, long> _byConv = new();

    /// <summary>取某会话的游标值（没见过则为 0）。</summary>
    public long Get(long conversationId) => _byConv.TryGetValue(conversationId, out var v) ? v : 0;

    /// <summary>取到了这条消息，把游标推过去（不会往回退）。</summary>
    public void Remember(long conversationId, long messageId)
    {
        // Zero or negative ids are ignored, so they never create an entry or move the mark.
        if (messageId <= 0) return;
        if (messageId > Get(conversationId)) _byConv[conversationId] = messageId;
    }

    /// <summary>重置/对齐游标。传 0 表示清掉该会话的游标（从 0 开始）。</summary>
    public void Reset(long conversationId, long messageId)
    {
        // Unlike Remember, this may move the mark backwards. Removing the key rather than storing
        // 0 keeps Get at 0 and the dictionary small.
        if (messageId > 0) _byConv[conversationId] = messageId;
        else _byConv.Remove(conversationId);
    }

    /// <summary>断线重连、整体重置所有游标。</summary>
    public void Clear() => _byConv.Clear();

    /// <summary>判断：这次拉取拿满一页了，还应不应该再往后翻一页。</summary>
    public static bool ShouldContinuePulling(bool hasMore, int page) => hasMore && page < MaxPages;
}
