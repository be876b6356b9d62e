/*
 * Rebuilds the sidebar rows from _allConvs. Conversations that are not folded come first. If any
 * are folded, a header with their count follows, then either all folded rows (when FoldedExpanded
 * is set) or only the row of the open conversation. _rowsById is then rebuilt from the final rows,
 * and RefreshSideList shows them. ToRow turns each ConversationDto into a ConvRow with avatar
 * text, colors and image, preview, unread and time, and starts any asynchronous avatar loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TelveVo.Client.Assets;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
void RefreshConvRows()
    {
        _rowsById.Clear();
        _rows.Clear();
        // A null FoldedConvIds counts as no folded conversations.
        var foldedIds = new HashSet<long>(App.Ui.FoldedConvIds ?? []);
        long keepId = _currentConvId;

        foreach (var item in _allConvs.Where(c => !foldedIds.Contains(c.Id)).Select(MakeConvItem)) _rows.Add(item);

        var folded = _allConvs.Where(c => foldedIds.Contains(c.Id)).ToList();
        if (folded.Count > 0)
        {
            AddGroupHeader("已折叠", folded.Count);
            var foldedRows = folded.Select(MakeConvItem).ToList();
            // While the folded group is collapsed, the open conversation's row is still shown, so
            // the current chat stays visible in the list.
            foreach (var item in App.Ui.FoldedExpanded ? foldedRows : foldedRows.Where(r => r.Conv?.Id == keepId)) _rows.Add(item);
        }

        foreach (var item in _rows)
            if (item.Conv != null) _rowsById[item.Conv.Id] = item.Conv;
        RefreshSideList();
    }

/// <summary>
/// The count text appears only for a positive count, for example "(3)".
/// </summary>
void AddGroupHeader(string t, int n) => _rows.Add(new SidebarItem { Kind = "header", HeaderText = t, HeaderCount = n > 0 ? $"({n})" : "" });

/// <summary>左栏的一条会话行。</summary>
SidebarItem MakeConvItem(ConversationDto c) => new SidebarItem { Kind = "conv", Conv = ToRow(c) };

/// <summary>置顶区的一个磁贴：和会话行同一套头像、预览、未读。</summary>
ConvRow MakePinTile(ConversationDto c) => ToRow(c);

/// <summary>一条会话 → 一行的数据（头像、预览、未读、时间、标题里的搜索命中）。</summary>
        ConvRow ToRow(ConversationDto c)
        {
            var row = new ConvRow { Id = c.Id, Title = c.Title };
            string avatarText;
            // Avatar text order: an image avatar gives empty text. A color-text avatar gives its
            // display text, or the title initial when that is empty. Otherwise the raw avatar is
            // used if it is non-blank and not an emoji, else the title initial.
            if (IsImageAvatar(c.Avatar)) avatarText = "";
            else if (ParseColorTextAvatar(c.Avatar) is { } parsed)
            {
                var shown = AvatarDisplayText(parsed.Item2);
                avatarText = !string.IsNullOrEmpty(shown) ? shown : TitleInitial(c.Title);
            }
            else avatarText = !string.IsNullOrWhiteSpace(c.Avatar) && !IsEmojiAvatar(c.Avatar) ? c.Avatar : TitleInitial(c.Title);
            row.AvatarText = avatarText;
            row.AvatarImage = IsImageAvatar(c.Avatar) ? App.Api.BaseUrl + c.Avatar : null;
            row.AvatarSig = AvatarSignature(c.Id, c.Avatar);
            if (c.Kind == ConversationKind.Direct)
            {
                var peer = PickDirectPeerAvatar(c);
                // A direct chat shows at most the single peer avatar. Other chats take up to the
                // first 9 member avatars.
                row.MemberAvatars = peer == null ? new List<string>() : new List<string> { peer };
            }
            else row.MemberAvatars = (c.MemberAvatars ?? new List<string>()).Take(9).ToList();
            // Counts above 99 are capped in the text, for example 150 becomes "99+". HasUnread
            // still uses the real count.
            row.UnreadText = c.UnreadCount > 99 ? "99+" : c.UnreadCount.ToString();
            row.TimeText = ConvRow.FormatListTime(c.LastMessageAt);
            row.HasUnread = c.UnreadCount > 0;
            row.IsPinned = c.IsPinned;
            row.IsMuted = c.IsMuted;
            row.GroupTag = c.GroupTag;
            row.Raw = c;
            row.TitleSegs = BuildHitSegs(c.Title, _convListQuery);
            try
            {
                // These are the default colors. If either resource is missing, the catch leaves
                // the brushes unset.
                row.AvatarBg = (Brush)FindResource("SideAvatar");
                row.AvatarFg = (Brush)FindResource("SideFg");
            }
            catch { }
            // A color-text avatar overrides the defaults with its own color and white text. A
            // group with no image and no member avatars gets a color derived from its title.
            if (ParseColorTextAvatar(c.Avatar) is { } color)
            {
                row.AvatarBg = new SolidColorBrush(color.Item1);
                row.AvatarFg = Brushes.White;
                var shown = AvatarDisplayText(color.Item2);
                row.AvatarText = !string.IsNullOrEmpty(shown) ? shown : TitleInitial(c.Title);
            }
            else if (c.Kind == ConversationKind.Group && (IsEmojiAvatar(c.Avatar) || !IsImageAvatar(c.Avatar)) && (c.MemberAvatars?.Count ?? 0) == 0)
            {
                row.AvatarBg = GroupDefaultAvatarBrush(c.Title);
                row.AvatarFg = Brushes.White;
            }
            if (IsImageAvatar(c.Avatar))
                LoadRowAvatarAsync(row, c.Avatar, AvatarSignature(c.Id, c.Avatar));
            else if (!IsEmojiAvatar(c.Avatar) && !string.IsNullOrWhiteSpace(c.Avatar) && EmojiPainter.Has(c.Avatar))
            {
                try
                {
                    if (EmojiPainter.Image(c.Avatar) is { } img) row.AvatarSource = img;
                }
                catch { }
            }
            ApplyPreviewToRow(row, c.LastMessage, c.MemberCount, c.Kind);
            // Member avatars without an image avatar lead to a composed group avatar. With no
            // member avatars and no image, the row keeps its text avatar and a line is written to
            // the group avatar log.
            if (row.MemberAvatars.Count > 0 && !IsImageAvatar(c.Avatar))
                LoadGroupAvatarAsync(row);
            else if (row.MemberAvatars.Count == 0 && !IsImageAvatar(c.Avatar))
                WriteGroupAvatarLog($"conv={c.Id} title={c.Title} members=0 usable=0 composed=skip => 首字'{row.AvatarText}'", "group-avatar.log");
            return row;
        }

SidebarItem? FindRowByConvId(long convId) => _rows.FirstOrDefault(r => r.Conv?.Id == convId);
}
