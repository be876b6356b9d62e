/*
 * Switches the left navigation panes, fills the group page, and keeps the per-store roster and the
 * name helpers. LoadGroupsPageAsync builds _groupEntries, and LstGroups_SelectionChanged reads it
 * by list index, so the list items and the entries must stay in the same order. EnsureRosterAsync
 * caches users by id in _rosterById and fetches again only when forced or when the cache is empty.
 * PinyinIndexOf turns a name into a string of lowercase initials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelveVo.Shared;

namespace TelveVo.Client;

// 左侧导航的几个窗格（表格页、群分组页）和通讯录用的名册、门店名、拼音索引。
public partial class MainWindow : Window
{
    /// <summary>会话标题前面常带的门店简称（「永州-客情接龙群」）：取首字时先去掉。</summary>
    internal static readonly string[] StoreShortNames = { "永州", "祁阳", "郴州", "岳阳", "东湖" };

    /// <summary>表格页：其它窗格都收起，只亮 PaneTables，每次进来刷新一遍。</summary>
    private void ShowTablesPage()
    {
        // Every other pane is collapsed before PaneTables is shown, so only one pane is visible at
        // a time.
        PaneMsg.Visibility = Visibility.Collapsed;
        PaneContact.Visibility = Visibility.Collapsed;
        PaneGroup.Visibility = Visibility.Collapsed;
        PaneChat.Visibility = Visibility.Collapsed;
        PaneContactDetail.Visibility = Visibility.Collapsed;
        PaneGroupDetail.Visibility = Visibility.Collapsed;
        PaneTables.Visibility = Visibility.Visible;
        ApplyNavSelection("tables");
        // The refresh is started without awaiting, so showing the page does not wait for it.
        _ = PaneTables.RefreshOnShowAsync();
    }

    /// <summary>群分组页：左边列分组（各有几个会话）、置顶、未分组；右边写选中那组的会话数。</summary>
    private async Task LoadGroupsPageAsync()
    {
        var env = await App.Api.GetGroupsAsync();
        // Tags in use on a conversation are listed too, even if the server's group list lacks them.
        var names = (env.Success && env.Data != null ? env.Data : new List<string>())
            .Concat(_allConvs.Where(c => !string.IsNullOrWhiteSpace(c.GroupTag)).Select(c => c.GroupTag!.Trim()))
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct()
            .ToList();
        var entries = new List<(string Title, int Count)>();
        foreach (var g in names)
            entries.Add(("📁 " + g, _allConvs.Count(c => (c.GroupTag ?? "").Trim() == g)));
        // The pinned and ungrouped rows always come last. Pinned conversations are also counted in
        // their own group, so the counts can overlap.
        entries.Add(("📌 置顶", _allConvs.Count(c => c.IsPinned)));
        entries.Add(("\u3000未分组", _allConvs.Count(c => string.IsNullOrWhiteSpace(c.GroupTag))));

        // The entries are stored before the list is refilled, because setting SelectedIndex below
        // raises LstGroups_SelectionChanged, which indexes into them.
        _groupEntries = entries;
        LstGroups.Items.Clear();
        foreach (var (title, count) in entries)
            LstGroups.Items.Add($"{title}\u3000({count})");
        LstGroups.SelectedIndex = 0;
        // There are always at least the two fixed rows, so entries[0] exists. It is the first
        // named group, or the pinned row when there is none.
        GroupDetailTitle.Text = entries[0].Title.Trim();
        GroupDetailSub.Text = $"{entries[0].Count} 个会话";
    }

    private List<(string Title, int Count)> _groupEntries = new();

    /// <summary>群分组页：右边写选中的那一组。</summary>
    private void LstGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preview fills LstGroups by hand, so an index beyond the loaded entries is skipped.
        var i = LstGroups.SelectedIndex;
        if (i < 0 || i >= _groupEntries.Count) return;
        // Trim strips the leading ideographic space that aligns the ungrouped row.
        GroupDetailTitle.Text = _groupEntries[i].Title.Trim();
        GroupDetailSub.Text = $"{_groupEntries[i].Count} 个会话";
    }

    /// <summary>
    /// 名册：正在看的门店的全部人（含机器人），按 UserId 放进 _rosterById。已有名册且不强制就不再拉；
    /// 拉不到就用手上那份。
    /// </summary>
    private async Task<List<UserDto>> EnsureRosterAsync(bool force = false)
    {
        // Because the check is on Count, a store whose fetch returned no users is fetched again on
        // every call.
        if (!force && _rosterById.Count > 0) return _rosterById.Values.ToList();
        var res = await App.Api.GetUsersAsync(_viewStoreId);
        // The old roster is replaced only after a successful fetch.
        if (res.Success && res.Data != null)
        {
            _rosterById.Clear();
            // Users are keyed by id, so for a repeated id the last one wins.
            foreach (var u in res.Data) _rosterById[u.Id] = u;
        }
        // When the fetch fails, the previous roster is returned, and it may be empty.
        return _rosterById.Values.ToList();
    }

    /// <summary>正在看的门店名：自己的店名（_viewStoreId 没有地方换成别的店）。</summary>
    private string ViewStoreName()
    {
        var me = App.Api.Me;
        // Falls back to 本店 when there is no signed-in user or the store name is blank.
        return string.IsNullOrWhiteSpace(me?.StoreName) ? "本店" : me!.StoreName;
    }

    /// <summary>
    /// 拼音索引：汉字取拼音首字母（GB2312 一级字按区位算），字母数字照抄成小写，其它字符跳过。
    /// 「张三」→「zs」。
    /// </summary>
    internal static string PinyinIndexOf(string name)
    {
        const string letters = "abcdefghjklmnopqrstwxyz";
        int[] starts = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
                         0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1 };
        Encoding gb;
        try
        {
            // Code-page encodings need this provider before GB2312 can be obtained. If that fails,
            // gb stays null and only ASCII letters and digits are kept.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            gb = Encoding.GetEncoding("GB2312");
        }
        catch { gb = null; }
        var sb = new StringBuilder();
        foreach (var ch in name ?? "")
        {
            // ASCII is handled before the encoding is checked, so letters and digits work even
            // without GB2312.
            if (char.IsAsciiLetterOrDigit(ch)) { sb.Append(char.ToLowerInvariant(ch)); continue; }
            // Only characters from U+4E00 to U+9FFF are looked up, and everything else is skipped.
            if (gb == null || ch < 0x4E00 || ch > 0x9FFF) continue;
            var bytes = gb.GetBytes(ch.ToString());
            if (bytes.Length != 2) continue;
            // The two bytes are combined high byte first into one number, so it can be compared
            // with starts.
            int code = bytes[0] << 8 | bytes[1];
            // Level-2 characters (from 0xD7FA on) are not ordered by pinyin and are skipped.
            if (code < starts[0] || code > 0xD7F9) continue;
            // The scan walks down from the last entry to the first start that is not above code.
            // letters and starts both have 23 entries, so k indexes both; a code equal to
            // starts[1] gives 'b'.
            int k = starts.Length - 1;
            while (k > 0 && code < starts[k]) k--;
            sb.Append(letters[k]);
        }
        return sb.ToString();
    }

    /// <summary>消息头像框：同 ApplyMessageAvatarAsync，参数顺序是 UserId 在名字前。</summary>
    private Task ApplyMessageAvatarVisualAsync(System.Windows.Controls.Border box, string? avatar, bool isBot, bool isMine, int userId, string senderName)
        => ApplyMessageAvatarAsync(box, avatar, isBot, isMine, senderName, userId);
}
