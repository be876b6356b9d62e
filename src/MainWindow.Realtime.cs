using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client;

// 实时推送收消息时用到的几件事：左栏未读数、命令前缀托盘、表单提交消息对应的卡片。
public partial class MainWindow
{
    private readonly HashSet<string> _trayPrefixes = new();     // 命令前缀托盘（InitAfterUi 从设置里读回来）
    private DispatcherTimer? _trayPrefixSaveTimer;

    /// <summary>
    /// 当前会话里已经画出来的卡片：卡片消息 id → 那条卡片消息（消息区里找得到它的气泡才算）。
    /// </summary>
    private Dictionary<long, MessageDto> _renderedCards =>
        (_msgs.TryGetValue(_currentConvId, out var list) ? list : new List<MessageDto>())
            .Where(x => x.Kind == MessageKind.Card && FindBubbleElement(x.Id) != null)
            .GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.First());

    /// <summary>左栏一行的未读数跟上会话里的 UnreadCount，顺带刷新未读总数和托盘。</summary>
    private void RefreshRowUnread(SidebarItem item)
    {
        var row = item.Conv;
        var c = _allConvs.FirstOrDefault(x => x.Id == item.Id);
        if (row == null || c == null) return;
        row.UnreadText = c.UnreadCount > 99 ? "99+" : c.UnreadCount.ToString();
        row.HasUnread = c.UnreadCount > 0;
        // 这两个属性不发通知：把这一行原样放回列表，让它按新值重画
        var i = _rows.IndexOf(item);
        if (i >= 0) _rows[i] = item;
        RefreshTrayUnread();
    }

    /// <summary>命令前缀托盘变了：一阵消息进来只存一次（最后一次变化 2 秒后写进设置）。</summary>
    private void SaveTrayPrefixesSoon()
    {
        if (_trayPrefixSaveTimer == null)
        {
            _trayPrefixSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _trayPrefixSaveTimer.Tick += (_, _) =>
            {
                _trayPrefixSaveTimer.Stop();
                App.Ui.TrayPrefixes = _trayPrefixes.ToList();
                App.Ui.Save();
            };
        }
        _trayPrefixSaveTimer.Stop();
        _trayPrefixSaveTimer.Start();
    }

    /// <summary>提交消息正文（CardSubmitDto 的 JSON）里填的是哪张卡；读不出来或没有卡 id ⇒ false。</summary>
    private static bool TryExtractSubmitCardId(string? content, out long cardId)
    {
        cardId = ParseSubmit(content)?.CardMessageId ?? 0;
        return cardId > 0;
    }

    /// <summary>提交消息 → 卡片 id：记过的直接用；没记过就向服务器要这一条消息再读，读到就记下。拿不到 ⇒ 0。</summary>
    private async Task<long> GetOrFetchSubmitCardIdAsync(long messageId, long convId)
    {
        if (_submitMsgToCardIds.TryGetValue(messageId, out var known)) return known;
        try
        {
            // 只要这一条：从它前一个 id 往后取 1 条
            var r = await App.Api.GetMessagesAsync(convId, afterId: messageId - 1, limit: 1);
            var m = r.Success ? r.Data?.Items.FirstOrDefault(x => x.Id == messageId) : null;
            if (m != null && TryExtractSubmitCardId(m.Content, out var cardId))
            {
                _submitMsgToCardIds[messageId] = cardId;
                return cardId;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// 提交里第一项填的值是卡片上那一项的第几个选项（当前会话里找卡片）；不是选择项或对不上 ⇒ -1。
    /// </summary>
    private int GetSelectedAnswerIndex(string? content)
    {
        var s = ParseSubmit(content);
        var f = s?.Fields.FirstOrDefault();
        if (s == null || f == null || !_msgs.TryGetValue(_currentConvId, out var list)) return -1;
        var card = list.FirstOrDefault(x => x.Id == s.CardMessageId);
        var input = card == null ? null : ParseCard(card.Content)?.Elements.Select(e => e.Input).FirstOrDefault(i => i != null && i.Key == f.Key);
        return input == null ? -1 : input.Options.IndexOf(f.Value);
    }

    /// <summary>
    /// 把一张画出来的卡标成已提交（answers 里有它才标），然后就地重画它的气泡：已提交的卡按
    /// _submittedCardIds 画成收起的「已提交」样子，选的是哪项不另外画。
    /// </summary>
    private void MarkSubmittedCard(MessageDto card, Dictionary<long, int[]> answers, Dictionary<int, CardResponseDto[]> responses)
    {
        if (!answers.ContainsKey(card.Id)) return;
        _submittedCardIds.Add(card.Id);
        _submittedManualExpanded.Remove(card.Id);
        ClearCardFoldOverride(card);
        ReplaceBubbleInPlace(card);
    }
}
