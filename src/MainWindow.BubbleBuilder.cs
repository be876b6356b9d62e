/*
 * Builds the on-screen row for one chat message and its context menu. The row is a three-column
 * grid: the avatar sits on one side and a body stack fills the middle. The bubble's content
 * depends on the message kind: a card, an inline image, a voice clip, a file, a submit receipt, or
 * text with highlighted mentions. The body stacks the header, an optional reply quote, the bubble
 * frame and a reaction strip. The row is recorded in _bubbleLayout with a BubbleLayoutMeta of its
 * width-bound cards and text blocks, and the reaction strip is recorded in _rxHosts by message id.
 * The menu's entries depend on who sent the message, its kind, its age and the conversation kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.AspNetCore.SignalR.Client;
using TelveVo.Client.Services;
using TelveVo.Shared;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using TelveVo.Client.Assets;
using WinRect = System.Windows.Rect;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns one message row. A recalled message returns early as a tombstone, so it gets no
    /// menu, no reaction strip and no layout registration.
    /// </summary>
    private UIElement Bubble(MessageDto m)
    {
        if (m.IsRecalled)
            return RecallTombstone(m);

        // Whether the message is mine decides the avatar column, the body alignment and which menu
        // entries are added (recall, delete, @-mention, pin).
        var mine = m.SenderUserId == App.Api.Me?.Id;
        // The dark palette is used only when the theme name is exactly "ink". The card and
        // copy-button colours below also switch on this flag.
        var dk = App.Ui.Theme == "ink";
        var pal = BubblePalette.For(mine, m.SenderIsBot, dk);

        // The row carries the message id in Tag. The bottom margin of 16 spaces consecutive rows
        // apart.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 16), Tag = m.Id };
        // The columns are Auto, Star, Auto. The body always goes in the star column, and the
        // avatar goes in column 0 or 2 depending on mine.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = MessageAvatar(m, mine);

        // Structured messages get the WideBubbleMax width and later stretch across the column.
        // Others are capped at ShortBubbleMax and hug their own side.
        var wideText = IsStructuredMessage(m);
        var body = new StackPanel
        {
            MaxWidth = wideText ? WideBubbleMax : ShortBubbleMax,
        };
        // Collects the elements whose widths derive from the bubble maxima. It is registered with
        // the row near the end.
        var bubbleMeta = new BubbleLayoutMeta { Wide = wideText, Body = body };

        var header = new TextBlock
        {
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = new SolidColorBrush(pal.Time),
        };
        header.Inlines.Add(new Run(m.SenderName)
        {
            Foreground = new SolidColorBrush(pal.Name),
            FontWeight = FontWeights.SemiBold,
        });
        // The ideographic space separates name, time and bot tag. The time uses 24-hour HH:mm.
        header.Inlines.Add(new Run("　" + m.CreatedAt.ToString("HH:mm")));
        if (m.SenderIsBot)
            header.Inlines.Add(new Run("　机器人") { Foreground = new SolidColorBrush(pal.BotTag) });

        var frame = new Border
        {
            Background = new SolidColorBrush(pal.Bg),
            BorderBrush = new SolidColorBrush(pal.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(13, 10, 13, 10),
        };
        AutomationProperties.SetAutomationId(frame, "MsgBubble");
        AutomationProperties.SetName(frame, "消息气泡");

        // The file is parsed here only for Image messages, so RenderAsImage can decide by file
        // name. An Image that should not render inline falls through to the generic file branch
        // below.
        var file = m.Kind == MessageKind.Image ? ParseFile(m.Content) : null;
        var rendersAsImage = RenderAsImage(m.Kind, file?.Name);
        // Cards drop the frame padding so the card shell fills the frame edge to edge. They use
        // fixed colours instead of the palette, and unparseable content shows a grey placeholder.
        if (m.Kind == MessageKind.Card)
        {
            var cardData = ParseCard(m.Content);
            frame.Padding = new Thickness(0);
            frame.Background = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dk ? "#2A333F" : "#FFFFFF"));
            frame.BorderBrush = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D5DCE4"));
            frame.Child = cardData != null
                ? BuildCardShell(cardData, m, dk)
                : new TextBlock
                {
                    Text = "[卡片]（坏了）",
                    FontSize = 13.5,
                    Margin = new Thickness(13),
                    Foreground = System.Windows.Media.Brushes.Gray,
                };
            if (frame.Child is FrameworkElement cardFe)
            {
                // Card width is at least 240. For example, a WideBubbleMax of 200 yields 240 and
                // one of 520 yields 520. The card is listed in bubbleMeta.Cards.
                var cardW = Math.Max(240, WideBubbleMax);
                cardFe.Width = cardW;
                bubbleMeta.Cards.Add(cardFe);
            }
        }
        else if (m.Kind == MessageKind.Image && rendersAsImage)
        {
            // Null here means the content did not parse as a file reference, which shows a grey
            // placeholder instead of the image.
            var f = ParseFile(m.Content);
            if (f == null)
            {
                frame.Child = new TextBlock { Text = "[图片]（坏了）", FontSize = 13.5, Foreground = System.Windows.Media.Brushes.Gray };
            }
            else
            {
                var panel = new StackPanel();
                var img = new System.Windows.Controls.Image
                {
                    MaxWidth = 400,
                    MaxHeight = 400,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"{f.Name}（{SizeText(f.Size)}）· 点一下放大/打开",
                };
                var hint = new TextBlock
                {
                    Text = "图片加载中…",
                    FontSize = 12,
                    Margin = new Thickness(2, 4, 2, 4),
                    Foreground = new SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8B97A5")),
                    Tag = "SendHint",
                };
                // Clicking the image opens the cached copy straight away if it exists. Otherwise
                // it downloads in the background and opens the file when the download finishes.
                img.MouseLeftButtonUp += (_, _) =>
                {
                    if (f is null) return;
                    // The cached copy (see LocalPathOf) opens at once; FileRefPayload itself
                    // carries no local path.
                    if (System.IO.File.Exists(LocalPathOf(f)))
                    {
                        OpenerService.Open(LocalPathOf(f));
                    }
                    else
                    {
                        // 回退：本机没有就拉下来再打开
                        _ = Task.Run(async () =>
                        {
                            var path = await EnsureFileOnDiskAsync(f);
                            Dispatcher.Invoke(() =>
                            {
                                if (!string.IsNullOrEmpty(path)) OpenerService.Open(path);
                                else PillToast.Show("这张图读不到了，网络差先过会儿点开看原文件。");
                            });
                        });
                    }
                };
                // The hint sits above the image. Its "SendHint" tag marks it as the sending-status
                // text.
                panel.Children.Add(hint);
                panel.Children.Add(img);
                panel.Children.Add(new TextBlock
                {
                    Text = f.Name + "　" + SizeText(f.Size),
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = new SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8B97A5")),
                });
                frame.Child = panel;

                // A file still listed in _pendingLocalFiles, whose local source exists, is shown
                // from disk with a "sending" hint. Otherwise the image is loaded through
                // LoadImageWithThumbAsync from the file reference. Neither call is awaited, so the
                // bubble returns at once and the picture fills in later.
                if (_pendingLocalFiles.TryGetValue(f.FileId, out var localPath) && System.IO.File.Exists(localPath))
                {
                    hint.Text = "发送中…";
                    LoadLocalImageIntoAsync(localPath, img, hint);
                }
                else
                {
                    LoadImageWithThumbAsync(f, img, hint);
                }
            }
        }
        else if (m.Kind == MessageKind.File
              && ParseFile(m.Content) is { } voiceF && IsVoiceName(voiceF.Name))
        {
            frame.Padding = new Thickness(10, 9, 10, 9);
            frame.Child = BuildVoiceBubble(voiceF);
        }
        else if (m.Kind == MessageKind.File || m.Kind == MessageKind.Image && !rendersAsImage)
        {
            var f2 = ParseFile(m.Content);
            if (f2 == null)
            {
                frame.Child = new TextBlock { Text = "[文件]（坏了）", FontSize = 13.5, Foreground = System.Windows.Media.Brushes.Gray };
            }
            else
            {
                var fileBtn = new Button { Tag = f2, Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(0) };
                var fileRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // The badge is chosen from the file name. With no badge, a paperclip emoji stands
                // in at the same spacing.
                var badge = FileBadgePainter.Image(f2.Name);
                if (badge != null)
                {
                    fileRow.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = badge, Width = 24, Height = 24,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0),
                        ToolTip = Path.GetExtension(f2.Name ?? "").TrimStart('.').ToUpperInvariant() + " 文件"
                    });
                }
                else
                {
                    fileRow.Children.Add(new TextBlock { Text = "📎", FontSize = 20,
                        FontFamily = new FontFamily("Segoe UI Emoji"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0) });
                }
                // The sending state is read once, when the bubble is built. While sending, the
                // second line shows the sending text, tagged "SendHint", in place of the size and
                // the download prompt.
                var sending = _pendingLocalFiles.ContainsKey(f2.FileId);
                fileRow.Children.Add(new StackPanel { Children = {
                    new TextBlock { Text = string.IsNullOrWhiteSpace(f2.Name)
                        ? "（没有名字）" : f2.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x6B, 0x47)),
                        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520
                    },
                    new TextBlock {
                        Text = sending
                            ? "发送中…"
                            : SizeText(f2.Size) + "　·　点一下下载并打开",
                        FontSize = 11.5, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5C, 0x8A, 0x74)),
                        Margin = new Thickness(0,3,0,0),
                        Tag = sending ? "SendHint" : null
                    }
                }});
                fileBtn.Content = fileRow;
                // OpenFile_Click gets the file reference from the button's Tag, which was set to
                // f2 above.
                fileBtn.Click += OpenFile_Click;

                var revealBtn = new Button
                {
                    Content = "📂 文件夹",
                    Height = 30,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)FindResource("QuickBtn"),
                    ToolTip = "打开这个文件所在的文件夹，并选中它",
                };
                AutomationProperties.SetAutomationId(revealBtn, "BtnRevealFile_" + f2.FileId);
                AutomationProperties.SetName(revealBtn, "打开所在文件夹");
                // Revealing first makes sure the file is on disk, which may download it. An empty
                // path leaves the folder unopened and shows a toast.
                revealBtn.Click += async (_, _) =>
                {
                    var path = await EnsureFileOnDiskAsync(f2);
                    if (!string.IsNullOrEmpty(path))
                        OpenerService.RevealInFolder(path);
                    else
                        PillToast.Show("这个文件还没下到本机，网络差先过会儿再试。");
                };

                var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                stack.Children.Add(fileBtn);
                stack.Children.Add(revealBtn);
                frame.Child = stack;
            }
        }
        else if (m.Kind == MessageKind.CardSubmit)
        {
            // The receipt is built from the parsed submission plus the sender's name and the
            // message time.
            frame.Child = BuildSubmitReceipt(ParseSubmit(m.Content), m.SenderName, m.CreatedAt, dk);
        }
        else
        {
            var bodyFg = pal.Body;
            // 0 stands for "no signed-in user", so mentionsMe below can never be true then.
            var myId = App.Api.Me?.Id ?? 0;
            // Each mentioned user id is resolved to a display name in this conversation. Null or
            // empty names are dropped so they cannot add an empty alternative to the split
            // pattern.
            var mentionNames = m.Mentions.Count > 0
                ? m.Mentions.Select(uid => MentionDisplayName(m.ConversationId, uid)).Where(n => !string.IsNullOrEmpty(n)).ToList()
                : new List<string>();
            var plain = NormalizeAtTags(m.Content ?? "");
            var wideBody = IsStructuredMessage(m);
            // 26 is the frame's left plus right padding (13 + 13). For example, a ShortBubbleMax
            // of 300 gives 274, while a max of 150 is raised to the 160 floor.
            var textMax = Math.Max(160, (wideBody ? WideBubbleMax : ShortBubbleMax) - 26);

            void FillInlines(InlineCollection inlines)
            {
                var mentionsMe = myId != 0 && m.Mentions.Contains(myId);
                // The pattern is an alternation of escaped "@name" strings. The capturing group in
                // Regex.Split keeps each match as its own part: "hi @Ann ok" with the name Ann
                // splits into "hi ", "@Ann", " ok". Empty parts from adjacent or leading matches
                // are skipped.
                var pattern = string.Join("|", mentionNames.Select(n => Regex.Escape("@" + n)));
                var parts = pattern.Length > 0 ? Regex.Split(plain, "(" + pattern + ")") : new[] { plain };
                foreach (var part in parts)
                {
                    if (part.Length == 0) continue;
                    var run = new Run(part) { Foreground = new SolidColorBrush(bodyFg) };
                    // Every mention run is bold. All mention runs also get the translucent orange
                    // background, not only the one naming me, whenever the current user is among
                    // the message's Mentions.
                    if (pattern.Length > 0 && mentionNames.Any(n => part == "@" + n))
                    {
                        run.FontWeight = FontWeights.SemiBold;
                        if (mentionsMe)
                            run.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xF5, 0xA6, 0x23));
                    }
                    inlines.Add(run);
                }
            }

            // FillInlines is handed to MakeSelectable as the source of the text's inlines, and the
            // plain text is passed alongside.
            var tb = MakeSelectable(FillInlines, 13.5, bodyFg, null, 22, !wideBody, textMax, plain, 0);
            frame.Child = tb;
            // A width of -1 records that the text block has no explicit Width (NaN).
            bubbleMeta.Texts.Add((tb, double.IsNaN(tb.Width) ? -1 : tb.Width));
            // Search terms are highlighted only in the bubble whose id matches _searchHitMsgId. An
            // id of 0 or an empty term list means no highlighting.
            if (_searchHitMsgId != 0 && m.Id == _searchHitMsgId && _searchHitTerms.Length > 0)
                HighlightBubbleText(tb, _searchHitTerms);
        }

        // The body order is header, optional reply quote, then the bubble (wrapped with the copy
        // overlay for text), then the reaction strip.
        body.Children.Add(header);
        var quoteStrip = BuildReplyQuote(m, pal);
        if (quoteStrip != null)
            body.Children.Add(quoteStrip);

        // Only non-empty text messages get the hover copy button. The recalled check always passes
        // here, because recalled messages returned at the top.
        if (m.Kind == MessageKind.Text && !m.IsRecalled && !string.IsNullOrEmpty(m.Content))
        {
            // The button and toast share one grid cell with the frame. Their -11 bottom margin
            // lets them overlap the bubble's lower edge without adding a row.
            var col = new Grid
            {
                HorizontalAlignment = wideText ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left,
            };
            var copyBtn = new System.Windows.Controls.Button
            {
                Content = "复制",
                FontSize = 10.5,
                Padding = new Thickness(7, 1, 7, 1),
                Height = 20,
                Cursor = System.Windows.Input.Cursors.Hand,
                Opacity = 0,          // 常态隐形，悬停才出现
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, -11),   // 叠在气泡底边、而不是另占一行
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dk ? "#3A4551" : "#FFFFFF")),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dk ? "#C7D2DE" : "#46525F")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dk ? "#4A5665" : "#D5DCE4")),
                BorderThickness = new Thickness(1),
                ToolTip = "复制这条消息的文字"
            };
            AutomationProperties.SetAutomationId(copyBtn, "BtnCopyBubble_" + m.Id);
            AutomationProperties.SetName(copyBtn, "复制这条消息");
            var toastText = new TextBlock { FontSize = 10.5, Foreground = System.Windows.Media.Brushes.White };
            var toast = new Border
            {
                Child = toastText,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, -11),
                IsHitTestVisible = false, Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2FA36B"))
            };
            AutomationProperties.SetAutomationId(toast, "LblCopyToast_" + m.Id);

            // Copies the normalized text without trailing whitespace. Clipboard.SetText can throw
            // when the clipboard cannot be opened, which shows a failure toast instead. The
            // success toast lasts 3 seconds and the failure toast 2 seconds, each on its own
            // timer.
            copyBtn.Click += (_, _) =>
            {
                var txt = NormalizeAtTags(m.Content ?? "").TrimEnd();
                try
                {
                    Clipboard.SetText(txt);
                    toastText.Text = "✓ 已复制";
                    toast.Visibility = Visibility.Visible;
                    var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                    t.Tick += (_, _) => { toast.Visibility = Visibility.Collapsed; t.Stop(); };
                    t.Start();
                }
                catch
                {
                    toastText.Text = "× 没复制到剪贴板";
                    toast.Visibility = Visibility.Visible;
                    var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    t.Tick += (_, _) => { toast.Visibility = Visibility.Collapsed; t.Stop(); };
                    t.Start();
                }
            };
            // 鼠标进出时整列气泡常驻浮层露出来
            col.MouseEnter += (s, e) => { copyBtn.Opacity = 0.94; toast.Visibility = Visibility.Collapsed; };
            col.MouseLeave += (s, e) => { copyBtn.Opacity = 0; };
            col.Children.Add(frame);
            col.Children.Add(copyBtn);
            col.Children.Add(toast);
            body.Children.Add(col);
        }
        else
        {
            body.Children.Add(frame);
        }

        // 表情回应条
        var rxPanel = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // A null reaction list is treated as empty. Indexing into _rxHosts replaces any strip
        // already stored for this message id.
        FillReactionStrip(rxPanel, m, m.Reactions ?? new List<MessageReactionDto>());
        body.Children.Add(rxPanel);
        _rxHosts[m.Id] = rxPanel;

        // Wide bubbles stretch and keep zero side margin. Narrow ones align to the sender's side
        // with a 10-unit gap next to the avatar.
        if (wideText)
            body.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        if (mine)
        {
            if (!wideText)
                body.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(avatar, 2);
            Grid.SetColumn(body, 1);
            body.Margin = new Thickness(0, 0, wideText ? 0 : 10, 0);
        }
        else
        {
            if (!wideText)
                body.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(avatar, 0);
            Grid.SetColumn(body, 1);
            body.Margin = new Thickness(wideText ? 0 : 10, 0, 0, 0);
        }
        grid.Children.Add(avatar);
        grid.Children.Add(body);
        // Registration failures are swallowed, so the row is still returned and shown.
        try { _bubbleLayout.Add(grid, bubbleMeta); } catch { }
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("ChatMenu"),
        };
        // The tooltip describes what Copy does for images, files and other kinds. CopyMsgAsync is
        // started without awaiting.
        var copyItem = new MenuItem
        {
            Header = "复制", Icon = "📋",
            ToolTip = m.Kind == MessageKind.Image ? "复制这张图本身（可直接粘贴到飞书/微信）"
                : m.Kind == MessageKind.File ? "复制这个文件（可直接粘贴）"
                : "复制这段文字",
        };
        copyItem.Click += (_, _) => _ = CopyMsgAsync(m);
        menu.Items.Add(copyItem);
        var replyItem = new MenuItem { Header = "回复", Icon = "↩" };
        replyItem.Click += (_, _) => ReplyToMsg(m);
        menu.Items.Add(replyItem);
        var rxItem = new MenuItem { Header = "贴表情", Icon = "😊" };
        var myRxs = m.Reactions ?? new List<MessageReactionDto>();
        var rxCatalog = ObderelEmoji.Picker;
        // Adds one submenu item per picker emoji. If the user already has that reaction, the item
        // is ticked and clicking it removes the reaction instead of adding it.
        for (var ei = 0; ei < rxCatalog.Length; ei++)
        {
            var em = rxCatalog[ei];
            var existing = myRxs.FirstOrDefault(r => EmojiMatches(em, r.Emoji));
            var mineAlready = existing != null && RxMine(existing);
            var label = em + "　" + ObderelEmoji.NameOf(em) + (mineAlready ? "（点一下取消）" : "");
            var it = new MenuItem { Header = label, Icon = mineAlready ? "✓" : "" };
            // The handler uses values fixed when the menu is built. The add-or-remove choice
            // reflects the reactions as they were when this bubble was rendered.
            var em2 = em;
            var add2 = !mineAlready;
            var msgId = m.Id;
            it.Click += async (_, _) =>
            {
                try
                {
                    var result = await App.Api.ReactAsync(msgId, em2, add: add2);
                    // The returned list replaces the message's reactions and redraws its strip.
                    if (result.Success) ApplyReactions(msgId, result.Data);
                    // The toast shows "added" or "taken back" on success. On failure it shows the
                    // server's message or a generic one, and a thrown exception shows the generic
                    // one.
                    PillToast.Show(result.Success ? (add2 ? "已贴" : "已取回") : result.Message ?? "贴表情没成功");
                }
                catch { PillToast.Show("贴表情没成功"); }
            };
            rxItem.Items.Add(it);
        }
        menu.Items.Add(rxItem);
        // @-mentioning the sender is offered only for other people's messages.
        if (!mine)
        {
            var atItem = new MenuItem { Header = $"@ {m.SenderName}", Icon = "＠" };
            atItem.Click += (_, _) => MentionSender(m);
            menu.Items.Add(atItem);
        }
        // Save As is added only when the File or Image content parses. It makes sure the file is
        // local on a background task, then shows the dialog on the UI thread and copies it over
        // any existing target.
        if (m.Kind is MessageKind.File or MessageKind.Image)
        {
            var f = ParseFile(m.Content);
            if (f is not null)
            {
                var saveAs = new MenuItem { Header = "另存为…", Icon = "💾" };
                saveAs.Click += (_, _) =>
                {
                    if (f?.Name == null) return;
                    Task.Run(async () =>
                    {
                        var path = await EnsureFileOnDiskAsync(f);
                        Dispatcher.Invoke(() =>
                        {
                            if (string.IsNullOrEmpty(path)) { PillToast.Show("这个文件还没下到本机，晚点再试。"); return; }
                            var dlg = new Microsoft.Win32.SaveFileDialog
                            {
                                FileName = f.Name, DefaultExt = Path.GetExtension(f.Name), Title = "保存附件"
                            };
                            if (dlg.ShowDialog() != true) return;
                            try { System.IO.File.Copy(path, dlg.FileName, true); }
                            catch { PillToast.Show("保存没成功"); }
                        });
                    });
                };
                menu.Items.Add(saveAs);
            }
        }
        if (mine)
        {
            // The two-minute recall window is measured with the local clock and checked once, when
            // the bubble is built. A bubble rendered at 1:59 keeps the recall item after the
            // window closes.
            if (!m.IsRecalled && DateTime.Now - m.CreatedAt <= TimeSpan.FromMinutes(2))
            {
                var recallItem = new MenuItem { Header = "撤回（2 分钟内，所有人都看不见了）", Icon = "↩" };
                recallItem.Click += (_, _) => _ = RecallMsgAsync(m);
                menu.Items.Add(recallItem);
            }
            menu.Items.Add(new Separator { Style = (Style)FindResource("ChatMenuSep") });
            var delItem = new MenuItem { Header = "删除（只删我这边看到的）", Icon = "🗑" };
            delItem.Click += (_, _) => _ = DeleteMsgAsync(m);
            menu.Items.Add(delItem);
        }
        // The favourite label reflects the favourite state when the bubble was built.
        var alreadyFav = IsFavorite(m.ConversationId, m.Id);
        var favItem = new MenuItem
        {
            Header = alreadyFav ? "⭐ 取消收藏" : "⭐ 收藏这条",
            Icon = "⭐",
        };
        favItem.Click += (_, _) => _ = ToggleFavoriteAsync(m);
        menu.Items.Add(favItem);
        // My own messages can always be pinned. Others' messages can be pinned only in a group
        // conversation found in _allConvs, and an unknown conversation gets no pin item.
        var canPin = true;
        if (!mine)
        {
            var cv = _allConvs.FirstOrDefault(c => c.Id == m.ConversationId);
            canPin = cv is not null && cv.Kind == ConversationKind.Group;
        }
        if (canPin)
        {
            var pinItem = new MenuItem { Header = "置顶这条消息", Icon = "📌" };
            pinItem.Click += (_, _) =>
            {
                _ = PinMsgAsync(m);
            };
            menu.Items.Add(pinItem);
        }
        // The multi-select item is added after the menu is assigned. It still appears, because it
        // goes into the same menu object.
        grid.ContextMenu = menu;

        var multiItem = new MenuItem { Header = "多选消息（复制/转发）", Icon = "☑" };
        // Multi-select mode starts with the right-clicked message already ticked; the menu is
        // closed first, since entering the mode re-renders every bubble.
        multiItem.Click += (_, _) => MultiSelectFrom(menu, m);
        menu.Items.Add(multiItem);
        AttachMenuDeep(grid, menu);
        // In multi-select mode the row is returned wrapped by WrapForMultiSelect; otherwise the
        // grid itself is returned.
        return _multiSelect ? WrapForMultiSelect(grid, m) : grid;
    }
}
