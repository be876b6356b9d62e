/*
 * Drives the sidebar's global search. Each keystroke restarts a 300 ms DispatcherTimer, and when
 * it fires, RunGlobalSearchAsync first lists the conversations whose title contains any search
 * term, then appends message-hit rows grouped by conversation and fetched from the server. The
 * counter _searchSeq is bumped by every keystroke, by EndGlobalSearch and by each run, so a run
 * whose awaits finish after any of these throws its results away. _convListQuery holds the active
 * query. EndGlobalSearch clears it and restores the full list. JumpToSearchHitAsync reads it for
 * highlight terms before it clears the box and switches to the hit's conversation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client;

// 左栏顶上的搜索框：会话名命中的先列出来，下面按会话汇总聊天记录命中；点一条就打开那个会话并跳到那条消息。
public partial class MainWindow : Window
{
    /// <summary>一个会话里的命中：Total 是这个会话的全部命中数，Hits 只留最新的几条。</summary>
    internal sealed class SearchHitGroup
    {
        public long ConversationId { get; set; }
        public int Total { get; set; }
        public List<MessageDto> Hits { get; set; } = new();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A box that is empty or holds only whitespace ends the search at once instead of waiting
        // for the timer.
        var q = (TxtSearch.Text ?? "").Trim();
        if (q.Length == 0) { EndGlobalSearch(); return; }
        // 防抖：停手 300ms 再搜，连着打字只搜最后一次
        _searchSeq++;
        if (_searchTimer == null)
        {
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The timer is created on first use and then reused. The Tick handler stops it first,
            // so it fires once per pause rather than every 300 ms.
            _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await RunGlobalSearchAsync(); };
        }
        // Stop followed by Start restarts the interval, so each keystroke pushes the search back
        // by another 300 ms.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>搜索框清空：停掉没跑的搜索，左栏回到完整的会话列表。</summary>
    private void EndGlobalSearch()
    {
        // Stopping the timer drops a search that has not run yet. Bumping the counter makes a run
        // that is already awaiting the server drop its results.
        _searchTimer?.Stop();
        _searchSeq++;
        // When no search was showing, the list is left as it is, so clearing an already empty box
        // does not render the list again.
        if (_convListQuery.Length == 0) return;
        _convListQuery = "";
        RenderConvRows(_allConvs);
    }

    private async Task RunGlobalSearchAsync()
    {
        // The text is read again here because it may have changed since the timer was started.
        var q = (TxtSearch.Text ?? "").Trim();
        if (q.Length == 0) return;
        // Each run supersedes the one before it, so a list reload that searches again does not
        // add its hits twice.
        var seq = ++_searchSeq;
        _convListQuery = q;
        var terms = SplitSearchTerms(q);
        // 会话名里有任何一个词的先列出来（标题里的词由 ToRow 标绿）
        RenderConvRows(_allConvs.Where(c => terms.Any(t => (c.Title ?? "").Contains(t, StringComparison.OrdinalIgnoreCase))));

        List<SearchGroupDto>? groups = null;
        var summary = await App.Api.SearchSummaryAsync(q, 8);
        if (summary.Success && summary.Data != null) groups = summary.Data;
        else
        {
            // 服务端没有汇总接口时：拉一页命中，自己按会话分组
            var flat = await App.Api.SearchMessagesAsync(q, 50);
            // The fallback fetches 50 hits and keeps at most 6 conversations with 3 hits each.
            // Count carries each group's full hit count within those 50.
            if (flat.Success && flat.Data != null)
                groups = GroupSearchHits(flat.Data, 6, 3)
                    .Select(g => new SearchGroupDto { ConversationId = g.ConversationId, Count = g.Total, Items = g.Hits })
                    .ToList();
        }
        // Typing went on while waiting: these results belong to an older query.
        if (seq != _searchSeq) return;
        // The status text shows summary.Message even when it was the fallback request that failed.
        if (groups == null) { LblStatusBar.Text = "搜聊天记录没成功：" + (summary.Message ?? "网络/服务端没回话"); return; }
        // These rows are appended under the title-matched rows already rendered. A conversation
        // missing from _allConvs resolves to null, and BuildSummaryRows then makes a
        // ConversationDto from the id and title.
        foreach (var item in BuildSummaryRows(groups, id => _allConvs.FirstOrDefault(c => c.Id == id), q))
            _rows.Add(item);
    }

    /// <summary>
    /// 按会话分组：组按命中在列表里先出现的顺序排，最多 maxGroups 组；每组新（Id 大）的在前，最多 perGroup 条，Total 照数全部。
    /// </summary>
    internal static List<SearchHitGroup> GroupSearchHits(IEnumerable<MessageDto> hits, int maxGroups, int perGroup)
    {
        // GroupBy keeps groups in the order of each conversation's first hit, so Take keeps the
        // earliest ones. For example, hits in conversations A, B, A, C with maxGroups 2 give A
        // (Total 2) and B (Total 1), and C is dropped.
        return hits.GroupBy(m => m.ConversationId)
            .Take(maxGroups)
            .Select(g => new SearchHitGroup
            {
                ConversationId = g.Key,
                Total = g.Count(),
                Hits = g.OrderByDescending(m => m.Id).Take(perGroup).ToList(),
            })
            .ToList();
    }

    /// <summary>
    /// 聊天记录汇总行：表头写总条数，每个会话一行（会话名、最新一条命中、共几条）。
    /// 服务端没给会话名就用 convOf 找到的会话的名字；query 里的词在名字和摘要里标绿。
    /// </summary>
    internal static List<SidebarItem> BuildSummaryRows(List<SearchGroupDto> groups, Func<long, ConversationDto?> convOf, string? query)
    {
        var rows = new List<SidebarItem>();
        // Null or empty input gives no rows at all, not even the header.
        if (groups == null || groups.Count == 0) return rows;
        // The header total adds up every group's Count; counts 5 and 2 show 7.
        rows.Add(new SidebarItem { Kind = "header", HeaderText = $"聊天记录（{groups.Sum(g => g.Count)}）" });
        foreach (var g in groups)
        {
            var conv = convOf?.Invoke(g.ConversationId);
            // A non-blank title from the server wins. Otherwise the local conversation's title is
            // used, and otherwise the title is empty.
            var title = string.IsNullOrWhiteSpace(g.Title) ? conv?.Title ?? "" : g.Title;
            var first = g.Items?.FirstOrDefault();
            // The snippet is built from the group's first item, and Trunc cuts it with a limit of
            // 40. On the fallback path that item is the newest hit, because GroupSearchHits sorts
            // by Id descending.
            var snippet = first == null ? "" : Trunc(first.SenderName + "：" + SearchRowText(first), 40);
            rows.Add(new SidebarItem
            {
                Kind = "searchhit",
                SearchConv = conv ?? new ConversationDto { Id = g.ConversationId, Title = title },
                SearchMessage = first,
                SearchTitle = title,
                SearchTitleSegs = BuildHitSegs(title, query),
                SearchSnippet = snippet,
                SearchSnippetSegs = BuildHitSegs(snippet, query),
                SearchCountText = $"共 {g.Count} 条",
            });
        }
        return rows;
    }

    /// <summary>点了一条汇总行：清掉搜索框回到会话列表，打开那个会话，等消息拉完跳到命中的那条并标出关键词。</summary>
    private async Task JumpToSearchHitAsync(SidebarItem item)
    {
        // Let the click's own selection change finish before the list is rebuilt.
        await Task.Yield();
        var msg = item.SearchMessage;
        // The row's conversation is used first, then the message's own ConversationId. A result of
        // 0 means neither gave an id, and nothing happens.
        var convId = item.SearchConv?.Id ?? msg?.ConversationId ?? 0;
        if (convId == 0) return;
        // The hit id and search terms are captured before the box is cleared, because clearing it
        // empties _convListQuery.
        _searchHitMsgId = msg?.Id ?? 0;
        _searchHitTerms = SplitSearchTerms(_convListQuery);
        TxtSearch.Text = "";
        // It is also called directly, so the full list is back even if setting Text raised no
        // change. A repeated call returns early once _convListQuery is empty.
        EndGlobalSearch();
        if (convId != _currentConvId)
        {
            // The row is looked up in the restored full list. A conversation that is no longer
            // listed stops here with a status message.
            if (FindRowByConvId(convId) is not { } target) { LblStatusBar.Text = "那个会话不在列表里了（可能已经退出）"; return; }
            LstConv.SelectedItem = target;
            LstConv.ScrollIntoView(target);
            // LstConv_SelectionChanged loads the messages; wait for it, at most 15 s like the
            // auto-refresh switch guard.
            while (_convSwitching && (DateTime.Now - _convSwitchStarted).TotalSeconds < 15) await Task.Delay(50);
        }
        // This line is also reached when the hit is in the conversation already open, which needs
        // no switch.
        if (msg != null) await JumpToMessageAsync(msg);
    }
}
