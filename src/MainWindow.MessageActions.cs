/*
 * Carries out the actions on chat messages: handling an incoming message, the context-menu
 * commands (copy, reply, mention, delete, recall, pin, favourite, multi-select), file save and
 * reveal, and the bubble helpers for mention colouring, the copy toast and reactions. Most
 * commands call App.Api, then show the result message or a fallback in LblStatusBar. When a change
 * affects the open conversation (_currentConvId), they refresh it by reloading the messages or
 * swapping one bubble in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>收到一条消息：上屏、标已读、按需响铃和托盘提醒，最后刷新会话列表。</summary>
    private async Task HandleReceivedMessageAsync(MessageDto m)
    {
        // When Me is null, mine is true only for a null sender id, so the message counts as
        // someone else's.
        bool mine = m.SenderUserId == App.Api.Me?.Id;
        AppendMessage(m);
        var conv = _allConvs.FirstOrDefault(x => x.Id == m.ConversationId);

        // Only other people's messages in the open conversation are marked read; own messages and
        // background conversations are left alone.
        if (m.ConversationId == _currentConvId && !mine)
            await App.Api.MarkReadAsync(_currentConvId, m.Id);

        // With no signed-in user, meId falls back to 0 and the mention check looks for id 0.
        var meId = App.Api.Me?.Id ?? 0;
        bool atMe     = m.Mentions.Contains(meId);
        bool inChat   = m.ConversationId == _currentConvId;
        bool focused  = IsActive && WindowState != WindowState.Minimized && IsVisible;
        bool mutedNow = conv?.IsMuted == true;

        // The | binds tighter than &&, so this reads as enabled && (not muted or mentioned): an @
        // mention breaks through mute, but only when sound is on.
        bool ding = App.Ui.NotifySoundEnabled && !mutedNow | atMe;
        if (Services.NotifySound.ShouldPlay(mine, ding, m.ConversationId, _currentConvId, focused))
            Services.NotifySound.Play(App.Ui.NotifySoundKey);

        // Outer test: someone else's message that either mentions me or is in an unmuted
        // conversation the user can't currently see.
        if (!mine && (atMe || (!mutedNow && (!inChat || !IsVisible || WindowState == WindowState.Minimized))))
        {
            // 看不见才弹，看见了就少烦他
            if (!inChat || !IsVisible || WindowState == WindowState.Minimized)
                OnTrayNotify(atMe ? $"🔔 有人@你 · {conv?.Title ?? "新消息"}" : conv?.Title ?? "新消息", $"{m.SenderName}：{Trunc(Flatten(PreviewText(m)), 60)}", atMe);
        }
        // The list is reloaded after every message so ordering and unread counts reflect it.
        await LoadConversationsAsync();
    }

    /// <summary>按用户 id 反查名字。</summary>
    private string? NameOfUser(int id) => _nameToId.FirstOrDefault(kv => kv.Value == id).Key;

    private async Task CopyMsgAsync(MessageDto m)
    {
        try
        {
            await CopyMessageAsync(m);
        }
        catch (Exception ex) { LblStatusBar.Text = "复制失败：" + ex.Message; }
    }

    private void ReplyToMsg(MessageDto m) => SetReplyTo(m);

    /// <summary>@发送者：加进待提及列表，并在输入框前面补上 @名字。</summary>
    private void MentionSender(MessageDto m)
    {
        // A chip is added only for a known sender not already pending, but the @name prefix below
        // is added even for unknown names.
        if (_nameToId.TryGetValue(m.SenderName, out var uid) && _pendingMentions.All(x => x.Item2 != uid))
        {
            _pendingMentions.Add((m.SenderName, uid));
            RenderMentionChips();
        }
        var text = TxtInput.Text ?? "";
        if (!text.Contains("@" + m.SenderName))
            TxtInput.Text = "@" + m.SenderName + " " + text;
        // The caret moves to the end so typing continues after any existing text.
        TxtInput.CaretIndex = TxtInput.Text.Length;
        TxtInput.Focus();
    }

    private async Task DeleteMsgAsync(MessageDto m)
    {
        if (MessageBox.Show("删掉这条消息？（别人那边也会看不到）", "未名云·枢", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        var r = await App.Api.DeleteMessageAsync(m.Id);
        LblStatusBar.Text = r.Message ?? (r.Success ? "已删除" : "没删成");
        // Only the open conversation is reloaded; other cached conversations keep the stale copy.
        if (r.Success && m.ConversationId == _currentConvId) await LoadMessagesAsync(_currentConvId);
    }

    /// <summary>撤回：自己发的文本先存进草稿，之后还能接着改。</summary>
    private async Task RecallMsgAsync(MessageDto m)
    {
        // The draft is saved before the API call, so it survives a failed recall too.
        if (m.Kind == MessageKind.Text && !string.IsNullOrWhiteSpace(m.Content))
            _myRecalledDrafts[m.Id] = m.Content;   // 留着，撤回前的正文，手滑了还能找回
        var r = await App.Api.RecallMessageAsync(m.Id);
        LblStatusBar.Text = r.Message ?? (r.Success ? "已撤回" : "没撤成");
        if (r.Success && r.Data is not null)
        {
            // The server's returned copy replaces the cached one by id; if the id isn't cached,
            // nothing changes.
            if (_msgs.TryGetValue(m.ConversationId, out var l)) { var i = l.FindIndex(x => x.Id == m.Id); if (i>=0) l[i]=r.Data; }
            if (m.ConversationId == _currentConvId) ReplaceBubbleInPlace(r.Data);
        }
    }

    private void FavoriteMsg(MessageDto m) => ToggleFavorite(m);

    private async Task PinMsgAsync(MessageDto m)
    {
        var r = await App.Api.PinMessageAsync(m.ConversationId, m.Id);
        LblStatusBar.Text = r.Message ?? (r.Success ? "已置顶" : "没置顶成");
    }

    private void MultiSelectFrom(ContextMenu menu, MessageDto m)
    {
        // The menu is closed first so it doesn't stay open over the selection mode.
        menu.IsOpen = false;
        EnterMultiSelect(m);
    }

    private void OpenImage(FileRefPayload f, Image img) => ShowImageWindow(f, img.Source);

    private async Task SaveFileAsAsync(FileRefPayload f)
    {
        var sfd=new SaveFileDialog{FileName=f.Name};if(sfd.ShowDialog()!=true)return;
        // DownloadAsync yields an error text or null; null means success.
        var err=await App.Api.DownloadAsync(f.Url,sfd.FileName);LblStatusBar.Text=err??$"已保存到 {sfd.FileName}";
    }

    /// <summary>打开所在文件夹：本地没有或大小不对就先下载。</summary>
    private async Task RevealFileAsync(FileRefPayload f)
    {
        var local=LocalPathOf(f);
        // A Size of 0 skips the length check, so only a missing file triggers a download.
        if(!File.Exists(local)||(f.Size>0&&new FileInfo(local).Length!=f.Size))
        {var err=await DownloadIfNeeded(f);if(err!=null){MessageBox.Show(err,"未名云·枢",MessageBoxButton.OK,MessageBoxImage.Warning);return;}}
        if(!Services.OpenerService.RevealInFolder(local))MessageBox.Show($"打不开那个文件夹。\n\n文件已经下到：\n{local}","未名云·枢");
    }

    /// <summary>正文里的 @名字 单独着色：@我 加粗，其他人半粗。</summary>
    private void BuildMentionSpans(string plain, List<string> mentionNames, Color bodyFg, int myId, MessageDto m, Services.BubblePalette pal, InlineCollection inl)
    {
        // Each pass emits the text before the earliest mention, then the mention, then continues
        // on the rest; e.g. "hi @Bob ok" with names [Bob] gives "hi ", a coloured "@Bob", then "
        // ok".
        while (plain.Length > 0)
        {
            int best = -1; string? bestName = null;
            foreach (var n in mentionNames)
            {
                var i = plain.IndexOf("@" + n, StringComparison.Ordinal);
                if (i >= 0 && (best < 0 || i < best)) { best = i; bestName = n; }
            }
            if (best < 0 || bestName is null)
            { MdFill(inl, 13.5, plain, bodyFg, null); return; }

            if (best > 0) MdFill(inl, 13.5, plain.Substring(0, best), bodyFg, null);
            // Bold needs both the message's mention list to contain me and this name to resolve to
            // me.
            bool atMe = m.Mentions.Contains(myId) && NameHitsMe(bestName, myId);
            inl.Add(new Run("@" + bestName) { Foreground = new SolidColorBrush(atMe ? pal.AtMe : pal.AtOther), FontWeight = atMe ? FontWeights.Bold : FontWeights.SemiBold });
            // keep scanning after the mention
            plain = plain[(best + 1 + bestName.Length)..];
        }
    }

    /// <summary>气泡上的复制按钮：复制后弹一个小提示，1.5 秒后收起。</summary>
    private async Task CopyWithToastAsync(MessageDto m, TextBlock toastText, Border toast)
    {
        bool ok;
        try
        {
            ok = await CopyMessageAsync(m);
        }
        catch (Exception ex)
        {
            LblStatusBar.Text = "复制失败：" + ex.Message;
            ok = false;
        }
        // On failure the status bar text is shown, including any error set by the catch; if it's
        // blank, a generic retry hint is shown.
        toastText.Text = ok ? "✓ 已复制" : string.IsNullOrWhiteSpace(LblStatusBar.Text) ? "复制失败，再点一次" : LblStatusBar.Text;
        toast.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ok ? "#2FA36B" : "#C0563F"));
        toast.Visibility = Visibility.Visible;
        // Each copy gets its own timer, which stops itself on its first tick, so the toast hides
        // once after 1.5 s.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        timer.Tick += (_, _) => { timer.Stop(); toast.Visibility = Visibility.Collapsed; };
        timer.Start();
    }

    /// <summary>鼠标移入显示复制按钮，移出隐藏。</summary>
    private static void ShowCopyButton(Button copyBtn, bool show) => copyBtn.Opacity = show ? 1d : 0d;

    private async Task ReactAsync(long msgId, string em, bool add) => await ToggleReactionAsync(msgId, em, add);
}
