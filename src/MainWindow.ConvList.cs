/*
 * Builds the conversation sidebar of the main window and the formatting helpers it depends on.
 * LoadConversationsAsync fills _allConvs and the unread total, then either reruns the active
 * search or calls RenderConvRows. RenderConvRows rebuilds _rows (tag headers, conversation rows,
 * the folded entry) and _pinTileRows, then restores the selection from _currentConvId. The
 * preview, avatar-text and title-initial helpers turn conversation and message data into display
 * strings. Pin-area clicks walk up the visual tree to a ConvRow and either toggle
 * _pinGridExpanded, which needs a re-render, or select the matching sidebar row; both pin handlers
 * append lines to pin-click.log.
 */
using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// 主题风格色块菜单：圆角色块（底色 = 该主题侧栏底色，淡边框）。
    /// 选中的那个打勾（对勾 + 加粗名字），点哪个立刻换（不用进设置页）。
    internal ContextMenu BuildThemeMenu()
    {
        var root = new ContextMenu { Style = (Style)FindResource("ChatMenu") };
        var accentBrush = Application.Current.Resources["Accent"] as SolidColorBrush;
        var accent = accentBrush?.Color ?? Color.FromRgb(0x4F, 0xC0, 0x8D);
        var edgeFaint = Color.FromRgb(0xC9, 0xC2, 0xB6);
        foreach (var t in UiSettings.Themes)
        {
            var key = t.Key;               // 捕获进循环体：每个菜单项各一份，别共用一个循环变量
            // Marks the active theme by ordinal, case-sensitive key comparison; that item gets the
            // check mark and bold weight.
            var current = key == App.Ui.Theme;
            Color bg;
            // A SideBg string that ColorConverter cannot parse falls back to white, so one bad
            // theme entry does not stop the menu from being built.
            try { bg = (Color)ColorConverter.ConvertFromString(t.SideBg); } catch { bg = Colors.White; }
            var swatch = new Border
            {
                Width = 20, Height = 20,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(bg),
                BorderBrush = new SolidColorBrush(edgeFaint),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                ClipToBounds = false,
                ToolTip = t.Name,
            };
            // The automation name and the per-key automation id give each swatch its own stable
            // handle for UI automation.
            AutomationProperties.SetName(swatch, "背景色块 " + t.Name);
            AutomationProperties.SetAutomationId(swatch, "ThemeSwatch_" + key);
            var mi = new MenuItem
            {
                // ✓ 直接放 Header 文本开头
                Header = (current ? "✓ " : "") + t.Name,
                FontWeight = current ? FontWeights.Bold : FontWeights.Normal,
                Icon = swatch,
            };
            // The key is stored and saved before Theme.Apply runs, and the status text reads
            // App.Ui.Current only after the new key is set.
            mi.Click += (_, _) =>
            {
                App.Ui.Theme = key;
                App.Ui.Save();
                Theme.Apply(key);
                LblStatusBar.Text = "背景已换成「" + App.Ui.Current.Name + "」";
            };
            root.Items.Add(mi);
        }
        return root;
    }

    /// 快捷指令栏盖/开：盖上后栏本身缩成一条"▸ 快捷指令（点开）"，点它再开。
    private void ApplyQuickCollapsed()
    {
        // Visibility and caption both come from the persisted flag alone, so calling this again
        // with the same flag changes nothing.
        var collapsed = App.Ui.QuickCollapsed;
        QuickPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        BtnQuickToggle.Content = collapsed ? "▸ 快捷指令（点开）" : "▾ 快捷指令";
    }

    private void BtnQuickToggle_Click(object sender, RoutedEventArgs e)
    {
        // Flip, save, then apply, so the saved setting and the visible panel stay in step.
        App.Ui.QuickCollapsed = !App.Ui.QuickCollapsed;
        App.Ui.Save();
        ApplyQuickCollapsed();
    }

    /// 拉会话列表：刷新未读总数（免打扰的不算），重排左栏，并选中当前会话（没有就选第一个）。
    private async Task LoadConversationsAsync()
    {
        var res = await App.Api.GetConversationsAsync();
        // On a failed or empty response the previous list, unread total and rows are all left
        // untouched.
        if (!res.Success || res.Data == null) return;
        _allConvs.Clear();
        _allConvs.AddRange(res.Data);
        // Muted conversations are left out of the total: unread counts of 3 (muted) and 5 give a
        // total of 5.
        _unreadTotal = res.Data.Where(c => !c.IsMuted).Sum(c => c.UnreadCount);
        // While a search query stands, the hits are drawn again from the fresh list.
        if (_convListQuery.Length > 0) await RunGlobalSearchAsync(); else RenderConvRows(_allConvs);
        // Headers and the folded entry have a null Conv, so only real conversation rows can be
        // picked here.
        var first = _rows.FirstOrDefault(r => r.Conv != null);
        // With no current conversation the first row is selected; otherwise the current one is
        // reselected, and if it has disappeared the selection is left as it is.
        if (first != null && _currentConvId == 0)
        {
            LstConv.SelectedItem = first;
        }
        else if (_currentConvId != 0)
        {
            var keep = _rows.FirstOrDefault(r => r.Conv?.Id == _currentConvId);
            if (keep != null) LstConv.SelectedItem = keep;
        }
    }

    /// 群默认头像底色：按标题算个稳定的哈希，从调色板里挑一个。
    internal static Brush GroupDefaultAvatarBrush(string title)
    {
        // Each character does hash*31+code, masked with int.MaxValue so the value stays
        // non-negative and the modulo is a valid index. For "AB" this gives 65, then 65*31+66 =
        // 2081. A null or empty title gives 0, which is the first palette colour.
        int hash = 0;
        foreach (var ch in title ?? "")
            hash = (hash * 31 + ch) & int.MaxValue;
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(GroupAvatarPalette[hash % GroupAvatarPalette.Length]));
    }

    /// 重排左栏：置顶图标区（收起时最多 8 个，多出的用「…」图标）、按分组标签分段、未分组、折叠的聊天。
    private void RenderConvRows(IEnumerable<ConversationDto> src)
    {
        // Taken before _rows is cleared so the same conversation can be reselected after the
        // rebuild.
        var keepId = _currentConvId;
        var all = src.ToList();
        _rows.Clear();
        // A null folded list counts as empty. Folded conversations are removed from normal, so
        // they never become pin tiles or tagged rows.
        var foldedIds = new HashSet<long>(App.Ui.FoldedConvIds ?? new List<long>());
        var folded = all.Where(c => foldedIds.Contains(c.Id)).ToList();
        var normal = all.Where(c => !foldedIds.Contains(c.Id)).ToList();
        var pinned = normal.Where(c => c.IsPinned).ToList();
        _pinnedAreaHasTiles = pinned.Count > 0;
        _pinTileRows.Clear();
        if (pinned.Count > 0)
        {
            // Pinned conversations get tiles here and also keep their ordinary rows below. When
            // collapsed with MaxPinnedTiles+2 pinned, MaxPinnedTiles tiles plus one "…" tile (Id
            // -1) are shown; expanded shows every pinned tile and no "…" tile.
            foreach (var c in _pinGridExpanded ? pinned : pinned.Take(MaxPinnedTiles).ToList())
                _pinTileRows.Add(MakePinTile(c));
            if (!_pinGridExpanded && pinned.Count > MaxPinnedTiles)
            {
                _pinTileRows.Add(new ConvRow
                {
                    IsMoreTile = true,
                    Title = "…",
                    AvatarText = "…",
                    Raw = new ConversationDto { Id = -1, Title = "…" },
                });
            }
            try { PinAreaBox.Visibility = Visibility.Visible; } catch { }
        }
        else
        {
            try { PinAreaBox.Visibility = Visibility.Collapsed; } catch { }
        }

        // Tags are trimmed before Distinct, so "A" and "A " form one group. They are sorted with
        // the default string comparer.
        var tags = normal
            .Where(c => !string.IsNullOrWhiteSpace(c.GroupTag))
            .Select(c => c.GroupTag.Trim())
            .Distinct()
            .OrderBy(x => x)
            .ToList();
        foreach (var tag in tags)
        {
            // Members are matched on the trimmed tag, in the same way the tag list was built.
            var members = normal.Where(c => (c.GroupTag ?? "").Trim() == tag).ToList();
            AddGroupHeader("📁 " + tag, members.Count);
            foreach (var c in members)
                _rows.Add(MakeConvItem(c));
        }

        var ungrouped = normal.Where(c => string.IsNullOrWhiteSpace(c.GroupTag)).ToList();
        // The ungrouped header appears only when at least one tag exists, and it is added even
        // when its count is 0.
        if (tags.Count > 0)
            AddGroupHeader("\u3000未分组", ungrouped.Count);
        foreach (var c in ungrouped)
            _rows.Add(MakeConvItem(c));

        if (folded.Count > 0)
        {
            // The badge adds up the folded conversations' unread counts, muted ones included. 120
            // shows "99+", and 0 hides the badge.
            var unread = folded.Sum(c => c.UnreadCount);
            _rows.Add(new SidebarItem
            {
                Kind = "folded",
                FoldedText = "折叠的聊天 (" + folded.Count + ")",
                FoldedBadge = unread > 99 ? "99+" : unread.ToString(),
                HasFoldedBadge = unread > 0,
            });
            // The folded conversations are listed only while the folded section is expanded;
            // otherwise only the summary entry appears.
            if (_foldedExpanded)
            {
                foreach (var c in folded)
                    _rows.Add(MakeConvItem(c));
            }
        }

        // 下一行也是会话才画分隔线
        for (int i = 0; i < _rows.Count; i++)
        {
            var item = _rows[i];
            // The last conversation before a header, before the folded entry or at the end of the
            // list gets no separator line.
            if (item.Conv != null)
                item.Conv.ShowRowLine = i + 1 < _rows.Count && _rows[i + 1].Conv != null;
        }

        if (keepId != 0)
        {
            var keep = _rows.FirstOrDefault(r => r.Conv?.Id == keepId);
            if (keep != null) LstConv.SelectedItem = keep;
        }
        // Pin-tile highlighting follows the kept id, or _currentConvId when none was kept.
        SyncPinTileActive(keepId != 0 ? keepId : _currentConvId);
        // The rebuilt rows start wide and the pin area shows again, so narrow mode is applied anew.
        if (_sideNarrow) ApplySideNarrow(true);
    }

    private void ApplyPreviewToRow(ConvRow row, MessageDto last, int memberCount, ConversationKind kind = default)
    {
        // SubText is the plain join of the segment texts, so the plain and segmented previews show
        // the same characters.
        var segs = BuildPreviewSegs(last, memberCount, kind);
        row.PreviewSegs = segs;
        row.SubText = string.Concat(segs.Select(s => s.Text));
    }

    /// 预览行切段：「发送者：内容」截到 20 字，其中 @某人 单独成段（@到自己的标出来）。
    private List<PreviewSeg> BuildPreviewSegs(MessageDto last, int memberCount, ConversationKind kind = default)
    {
        var segs = new List<PreviewSeg>();
        if (last == null)
        {
            // With no last message the preview shows the private-chat label for direct chats,
            // otherwise the member count.
            segs.Add(new PreviewSeg { Text = kind == ConversationKind.Direct ? "私聊" : $"{memberCount} 人" });
            return segs;
        }
        if (last.IsRecalled)
        {
            segs.Add(new PreviewSeg { Text = "已撤回" });
            return segs;
        }
        var prefix = last.SenderName + "：";
        var body = PreviewText(last);
        // Truncation to 20 applies to sender plus body before any splitting, so the segments only
        // cover text that is shown.
        var text = Trunc(prefix + body, 20);
        var myId = App.Api.Me?.Id ?? 0;

        var names = new List<string>();
        // Each mentioned id is turned back into a name by scanning _nameToId for the first key
        // with that value; ids with no name are skipped.
        foreach (var id in last.Mentions)
        {
            var name = _nameToId.FirstOrDefault(kv => kv.Value == id).Key;
            if (!string.IsNullOrEmpty(name)) names.Add(name);
        }
        // Also collects @names written in the text: 1 to 12 characters, ending at whitespace or
        // common Chinese or ASCII punctuation.
        foreach (Match m in Regex.Matches(text, @"@([^\s：:，,。.、！!？?（(]{1,12})"))
        {
            if (!names.Contains(m.Groups[1].Value)) names.Add(m.Groups[1].Value);
        }

        var rest = text;
        // Each pass finds the earliest @name in what remains. Text before it becomes a plain
        // segment, the mention becomes its own segment, and scanning resumes after it. "Ann：hi
        // @Bob ok" with names {Bob} splits into "Ann：hi ", "@Bob", " ok". At equal positions the
        // earlier name in names wins, so names from mention ids beat regex hits.
        while (rest.Length > 0)
        {
            int at = -1;
            string? hit = null;
            foreach (var name in names)
            {
                var idx = rest.IndexOf("@" + name, StringComparison.Ordinal);
                if (idx >= 0 && (at < 0 || idx < at))
                {
                    at = idx;
                    hit = name;
                }
            }
            if (at < 0 || hit == null)
            {
                segs.Add(new PreviewSeg { Text = rest });
                break;
            }
            if (at > 0) segs.Add(new PreviewSeg { Text = rest.Substring(0, at) });
            // A segment is flagged as me only when the message's Mentions contain my id and
            // NameHitsMe also accepts the name.
            var isMe = last.Mentions.Contains(myId) && NameHitsMe(hit, myId);
            segs.Add(new PreviewSeg { Text = "@" + hit, IsMention = true, IsMe = isMe });
            // Skips the '@' plus the matched name.
            rest = rest.Substring(at + 1 + hit.Length);
        }
        return segs;
    }

    /// 「颜色 + 文字」头像：形如 #RRGGBB|第一行|第二行，解析失败返回 null。
    internal static (Color, string)? ParseColorTextAvatar(string av)
    {
        if (string.IsNullOrWhiteSpace(av)) return null;
        var s = av.Trim();
        var bar = s.IndexOf('|');
        var hex = bar < 0 ? s : s.Substring(0, bar);
        // The part before the first bar must be exactly #RRGGBB; any other form, such as
        // #AARRGGBB, returns null here.
        if (!IsHexColorAvatar(hex)) return null;
        Color color;
        try { color = (Color)ColorConverter.ConvertFromString(hex); }
        catch { return null; }
        var text = bar >= 0 ? s.Substring(bar + 1) : "";
        // Later bars become line breaks: "#FF0000|A|B" gives red with "A\nB". With no bar the text
        // is empty.
        text = text.Replace("|", "\n").Trim();
        return (color, text);
    }

    internal static string AvatarHex(Color c)
    {
        // Alpha is dropped, and each channel is written as two uppercase hex digits.
        return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
    }

    /// 统一成 #RRGGBB 大写；#AARRGGBB 去掉透明度。不认识的返回 null。
    internal static string? NormalizeAvatarHex(string hexColor)
    {
        var s = (hexColor ?? "").Trim();
        if (IsHexColorAvatar(s)) return s.ToUpperInvariant();
        // A 9-character #AARRGGBB has its two alpha digits removed: "#80ff0000" becomes "#FF0000".
        if (s.Length == 9 && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit))
            return ("#" + s.Substring(3)).ToUpperInvariant();
        return null;
    }

    internal static string BuildColorTextAvatar(string colorHex, string line1, string line2)
    {
        var first = (line1 ?? "").Trim();
        var second = (line2 ?? "").Trim();
        // The cap counts UTF-16 units, not the display units used by AvatarTextUnits.
        if (first.Length > AvatarCustomTextMax) first = first.Substring(0, AvatarCustomTextMax);
        if (second.Length > AvatarCustomTextMax) second = second.Substring(0, AvatarCustomTextMax);
        // A colour that cannot be normalised falls back to the first palette entry.
        var hex = NormalizeAvatarHex(colorHex) ?? GroupAvatarPalette[0];
        // An empty first line yields only the colour, even if a second line was given. The output
        // is in the form ParseColorTextAvatar reads.
        if (first.Length == 0) return hex;
        if (second.Length != 0) return hex + "|" + first + "|" + second;
        return hex + "|" + first;
    }

    /// 头像文字宽度：ASCII 算半个字，其余算一个字。
    internal static double AvatarCharUnits(char c)
    {
        // A lone surrogate counts as a whole unit; AvatarTextUnits counts a valid pair as one unit
        // in total.
        if (char.IsHighSurrogate(c) || char.IsLowSurrogate(c)) return 1;
        if (c < 128) return 0.5;
        return 1;
    }

    internal static double AvatarTextUnits(string text)
    {
        var s = text ?? "";
        double units = 0;
        // "AB中" measures 0.5+0.5+1 = 2 units.
        for (int i = 0; i < s.Length; i++)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                units++;
                i++;
            }
            else
            {
                units += AvatarCharUnits(s[i]);
            }
        }
        return units;
    }

    internal static string TruncateAvatarLine(string line, double maxUnits)
    {
        var s = (line ?? "").Trim();
        if (maxUnits <= 0 || s.Length == 0) return "";
        double units = 0;
        int i = 0;
        while (i < s.Length)
        {
            var pair = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
            var w = pair ? 1 : AvatarCharUnits(s[i]);
            // The 0.001 tolerance absorbs floating-point drift from adding halves. With maxUnits
            // 2, "ABCDE" keeps "ABCD", because E would make 2.5. Surrogate pairs are never split.
            if (units + w > maxUnits + 0.001) break;
            units += w;
            i += pair ? 2 : 1;
        }
        return s.Substring(0, i);
    }

    /// 头像上实际显示的文字：最多两行，每行最多 4 个字宽。
    internal static string AvatarDisplayText(string text)
    {
        // Carriage returns are removed and blank lines dropped; only the first two non-empty lines
        // survive.
        var lines = (text ?? "").Replace("\r", "").Split('\n', StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Take(2)
            .ToList();
        if (lines.Count == 0) return "";
        if (lines.Count == 1) return TruncateAvatarLine(lines[0], AvatarLine1MaxUnits);
        // The first line is capped by AvatarLine1MaxUnits and the second by AvatarLineMaxUnits.
        return TruncateAvatarLine(lines[0], AvatarLine1MaxUnits) + "\n" + TruncateAvatarLine(lines[1], AvatarLineMaxUnits);
    }

    /// 头像文字字号：字越多越小，两行再小一点，且不超出头像框。
    internal static double AvatarFontSizeFor(string text, double boxSize, double oneCharSize)
    {
        var lines = (text ?? "").Replace("\r", "").Split('\n', StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        if (lines.Count == 0) return Math.Round(oneCharSize, 1);
        var widest = lines.Max(l => AvatarTextUnits(l));
        // Base size comes from the widest line: up to 1 unit gives 17, up to 2 gives 14, up to 4
        // gives 12, and wider gives 10. Two or more lines take off 2, and 17 is scaled to
        // oneCharSize.
        double basePx = widest <= 1 ? 17 : widest <= 2 ? 14 : widest <= 4 ? 12 : 10;
        if (lines.Count >= 2) basePx -= 2;
        var size = basePx / 17 * oneCharSize;
        // Within 86% of the box, size is capped by width per unit and by height per line at 1.35
        // line spacing. For "AB\n中文" (widest 2), oneCharSize 34 and box 40: 12/17*34 = 24, then
        // 34.4/2 = 17.2, then 34.4/2.7 ≈ 12.74, which rounds to 12.7. The result never goes below
        // 6.5.
        if (boxSize > 0)
        {
            var usable = boxSize * 0.86;
            size = Math.Min(size, usable / Math.Max(1, widest));
            size = Math.Min(size, usable / (lines.Count * 1.35));
        }
        return Math.Max(6.5, Math.Round(size, 1));
    }

    internal static string ConvSaveFailText(string serverMsg)
    {
        var msg = (serverMsg ?? "").Trim();
        var text = "没保存上。\n\n服务端原话：" + (msg.Length == 0 ? "（服务端没说原因）" : msg);
        // The extra hint is added only when the server message mentions avatars; an empty message
        // is replaced by a placeholder.
        if (msg.Contains("头像"))
            text += "\n\n（提示：群头像的「颜色 + 文字」要服务端放宽校验后才允许 —— 今晚 23:30 上线；在那之前只能传一张图，或者用 1~2 个字。）";
        return text;
    }

    internal static bool IsHexColorAvatar(string av)
    {
        if (string.IsNullOrWhiteSpace(av)) return false;
        var s = av.Trim();
        // After trimming, exactly 7 characters are required, a '#' followed by six hex digits.
        if (s.Length != 7 || s[0] != '#') return false;
        for (int i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(s[i])) return false;
        }
        return true;
    }

    /// 含汉字、中文标点、全角字符以外的非 ASCII 字符就当作 emoji 头像。
    internal static bool IsEmojiAvatar(string av)
    {
        // Image paths are ruled out first, so a file path is never counted as an emoji.
        if (string.IsNullOrWhiteSpace(av) || IsImageAvatar(av)) return false;
        for (int i = 0; i < av.Length; i++)
        {
            int cp = av[i];
            if (char.IsHighSurrogate(av[i]) && i + 1 < av.Length && char.IsLowSurrogate(av[i + 1]))
            {
                cp = char.ConvertToUtf32(av[i], av[i + 1]);
                i++;
            }
            else if (char.IsSurrogate(av[i]))
            {
                continue;
            }
            // CJK ideographs, CJK symbols and punctuation, and fullwidth forms are skipped, and
            // lone surrogates were skipped above. Any other code point of 128 or more counts as
            // emoji, so "A😀" is true and "中文" or plain ASCII is false.
            if (cp >= 0x4E00 && cp <= 0x9FFF) continue;
            if (cp >= 0x3000 && cp <= 0x303F) continue;
            if (cp >= 0xFF00 && cp <= 0xFFEF) continue;
            if (cp >= 128) return true;
        }
        return false;
    }

    private static bool IsImageAvatar(string av)
    {
        // A path-prefix test, case-insensitive.
        return !string.IsNullOrWhiteSpace(av) && av.StartsWith("/api/files/", StringComparison.OrdinalIgnoreCase);
    }

    /// 标题首字：先去掉「门店简称-」之类的前缀再取。
    internal static string TitleInitial(string title)
    {
        var s = (title ?? "").Trim();
        if (s.Length == 0) return "💬";
        foreach (var shortName in StoreShortNames)
        {
            // A store prefix is removed only when followed by -, －, — or _ with something after
            // it, and only for the first short name that qualifies. If "AB" is a short name,
            // "AB-Sales" gives "S".
            if (s.Length > shortName.Length + 1 && s.StartsWith(shortName, StringComparison.Ordinal))
            {
                var sep = s[shortName.Length];
                if (sep != '-' && sep != '－' && sep != '—' && sep != '_') continue;
                s = s.Substring(shortName.Length + 1).Trim();
                break;
            }
        }
        if (s.Length == 0) return "💬";
        // A leading surrogate pair is returned whole so an emoji is not cut in half.
        if (s.Length > 1 && char.IsHighSurrogate(s[0]) && char.IsLowSurrogate(s[1])) return s.Substring(0, 2);
        return s.Substring(0, 1);
    }

    // ---------- 置顶区点击排查日志 ----------

    /// <summary>MouseDown 预览隧道：从命中点最近的 Visual 往上记父链 type#Name（最多 6 段，走 20 级），
    /// 并记下命中的 ConvRow 和点击点是否落在置顶区内，写入 pin-click.log。</summary>
    private void Window_ProbeMouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var winPt = e.GetPosition(this);
            var screenPt = PointToScreen(winPt);
            var top = NearestVisual(e.OriginalSource as DependencyObject);
            var chain = new List<string>();
            DependencyObject? d = top;
            int guard = 0;
            MainWindow.ConvRow? convRow = null;
            // Walks at most 20 ancestors, records up to 6 of them, and keeps the first ConvRow
            // found in a DataContext.
            while (d != null && guard++ < 20)
            {
                if (d is FrameworkElement fe)
                {
                    if (chain.Count < 6) chain.Add(fe.GetType().Name + (!string.IsNullOrEmpty(fe.Name) ? "#" + fe.Name : ""));
                    if (convRow == null && fe.DataContext is MainWindow.ConvRow r) convRow = r;
                }
                d = ParentOf(d);
            }
            // 置顶区 ItemsControl：点击点是否落在它的范围内
            var pinTiles = FindVisual<ItemsControl>(this, ic => ic.Name == "PinTiles");
            bool inPinArea = false;
            string pinRect = "";
            if (pinTiles != null && pinTiles.IsVisible)
            {
                try
                {
                    // The tiles' origin is translated into window coordinates so it can be
                    // compared with winPt.
                    var origin = pinTiles.TranslatePoint(new Point(0, 0), this);
                    var rect = new Rect(origin.X, origin.Y, pinTiles.ActualWidth, pinTiles.ActualHeight);
                    pinRect = $"({rect.X:F0},{rect.Y:F0} {rect.Width:F0}x{rect.Height:F0})";
                    inPinArea = rect.Contains(winPt);
                }
                catch { }
            }
            // Writes one line per mouse-down. Every failure is swallowed, so the probe cannot
            // disturb normal input handling.
            WritePinClickLog($"MOUSEDOWN win=({winPt.X:F0},{winPt.Y:F0}) scr=({screenPt.X:F0},{screenPt.Y:F0}) " +
                             $"top={chain.FirstOrDefault() ?? "null"} chain={string.Join("<", chain)} " +
                             $"convRow={(convRow == null ? "none" : convRow.Id + (convRow.IsMoreTile ? "(more)" : ""))} " +
                             $"inPinArea={inPinArea} pinRect={pinRect}");
        }
        catch { }
    }

    // 置顶区点击：沿父链找到图标的 ConvRow；「…」图标切换展开/收起，其余选中左栏里对应的会话。
    private void PinArea_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var dep = e.OriginalSource as DependencyObject;
            MainWindow.ConvRow? tile = null;
            int guard = 0;
            // Looks at most 16 levels up for the first FrameworkElement whose DataContext is a
            // ConvRow.
            while (dep != null && guard++ < 16)
            {
                if (dep is FrameworkElement fe && fe.DataContext is MainWindow.ConvRow row)
                {
                    tile = row;
                    break;
                }
                dep = ParentOf(dep);
            }
            WritePinClickLog(tile == null ? "hit-but-no-ConvRow" : $"tile={tile.Id} more={tile.IsMoreTile}");
            if (tile == null) return;
            // The event is marked handled only when a tile was found, so clicks on empty pin area
            // still reach other handlers.
            e.Handled = true;
            if (tile.IsMoreTile)
            {
                // Toggling the "…" tile rebuilds from _allConvs so the tile list is regenerated
                // under the new limit.
                _pinGridExpanded = !_pinGridExpanded;
                RenderConvRows(_allConvs);
                return;
            }
            // Matches the tile's Id against sidebar conversation rows; when none matches, nothing
            // is selected.
            var target = _rows.FirstOrDefault(r => r.Conv?.Id == tile.Id);
            WritePinClickLog("target=" + (target == null ? "null" : target.Id.ToString()));
            if (target != null)
            {
                LstConv.SelectedItem = target;
                LstConv.ScrollIntoView(target);
            }
        }
        catch (Exception ex) { WritePinClickLog("EX " + ex.GetType().Name + " " + ex.Message); }
    }

    private static void WritePinClickLog(string line)
    {
        try
        {
            // Logs go to the TelveVo/logs folder under LocalApplicationData. The folder is created
            // on every call, each line is stamped with local time to milliseconds, and any I/O
            // error is swallowed.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVo", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "pin-click.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line
                                                                    + System.Environment.NewLine);
        }
        catch { }
    }
}
