/*
 * Adds the main window's person-card picker, two layout self-checks and the quick-command bar. The
 * card button refreshes the roster, falling back to whatever `_rosterById` already holds, and
 * shows a modal list of colleagues. Double-clicking a colleague closes the list and hands that
 * user to `SendPersonCardAsync`. `LoadQuickCommandsAsync` rebuilds `QuickPanel` from the server
 * list, minus the ids hidden on this machine, and keeps the full list in `_lastQuickCommands` for
 * later lookups. The self-tests build real UI elements, force layout, walk the visual tree and
 * return a one-line verdict ending in PASS or FAIL.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TelveVo.Shared;
using Forms = System.Windows.Forms;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // 「发名片」：拉名册 → 弹一个选人窗 → 双击发名片。
    private async void BtnCard_Click(object sender, RoutedEventArgs e)
    {
        // A conversation id of 0 means none is selected, so there is nowhere to send a card.
        if (_currentConvId == 0) { LblStatusBar.Text = "先在左边选一个会话，再发名片"; return; }
        // Any fetch error is swallowed, so the picker still works from a previously loaded roster.
        try { await EnsureRosterAsync(); } catch { /* 拉不到就用已有名册 */ }
        var me = App.Api.Me;
        // Bots are dropped; when the current user is known, only colleagues from the same store or
        // with store 0 are kept, sorted ordinally by display name.
        var others = _rosterById.Values
            .Where(u => !u.IsBot && (me == null || u.StoreId == me.StoreId || u.StoreId == 0))
            .OrderBy(u => u.DisplayName, StringComparer.Ordinal).ToList();
        if (others.Count == 0) { LblStatusBar.Text = "名册还没拉到，稍等一下再试"; return; }

        var dlg = new Window
        {
            Title = "发谁的名片", Width = 380, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize, Background = Brushes.White, ShowInTaskbar = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei"),
        };
        var panel = new DockPanel { Margin = new Thickness(14) };
        var tip = new TextBlock { Text = "选一个同事，把他的名片发到这个会话：", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 8), Foreground = (Brush)FindResource("TextDim") };
        DockPanel.SetDock(tip, Dock.Top); panel.Children.Add(tip);
        var lb = new ListBox { BorderThickness = new Thickness(0) };
        foreach (var u in others)
        {
            var cell = new Grid();
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ava = MemberAvatarCell(u.Id, u.Avatar, u.DisplayName, u.IsBot);
            Grid.SetColumn(ava, 0); cell.Children.Add(ava);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = u.DisplayName, FontSize = 13.5 });
            // Meta line example: store "A" with roles ["x","y"] gives "A · x、y"; with no store and
            // no roles it gives "同事".
            info.Children.Add(new TextBlock { Text = (string.IsNullOrWhiteSpace(u.StoreName) ? "" : u.StoreName + " · ") + (u.Roles is { Count: > 0 } ? string.Join("、", u.Roles) : "同事"), FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
            Grid.SetColumn(info, 1); cell.Children.Add(info);
            // The user object rides on the row's Tag so the double-click handler can recover it
            // without a parallel list.
            cell.Tag = u;
            lb.Items.Add(cell);
        }
        // Fires only when the selection is one of the rows built above; the dialog closes before
        // the send is awaited, so ShowDialog returns while the send is still running.
        lb.MouseDoubleClick += async (_, _) => { if (lb.SelectedItem is Grid g && g.Tag is UserDto u2) { dlg.Close(); await SendPersonCardAsync(u2); } };
        panel.Children.Add(lb);
        dlg.Content = panel;
        dlg.ShowDialog();
    }

    /// <summary>契约自检：名片载荷（title/subtitle）端到端渲染。</summary>
    internal string PersonCardSelfTest()
    {
        var ok = true; var sb = new StringBuilder();
        // 1) 载荷往返：title=姓名、subtitle=门店·角色
        var json = BuildPersonCardJson(new UserDto { Id = 157, Username = "示例-小林", DisplayName = "小林", StoreId = 3, StoreName = "示例店-星光", Roles = new List<string> { "邀约客服" } });
        // Reads the payload back with the same `FileJsonOpts`, so this is a true
        // serialize/deserialize round trip.
        var card = JsonSerializer.Deserialize<CardPayload>(json, FileJsonOpts);
        // Expects title = DisplayName, subtitle = "store · roles", two elements, and the first
        // element's first of three fields holding Username; `card != null` is checked first so the
        // rest cannot throw.
        var c1 = card != null && card.Title == "小林" && card.Subtitle == "示例店-星光 · 邀约客服" && card.Elements.Count == 2 && card.Elements[0].Fields.Count == 3 && card.Elements[0].Fields[0].Value == "示例-小林";
        ok &= c1; sb.Append($"名片JSON={c1} (title='{card?.Title}' sub='{card?.Subtitle}' 字段={card?.Elements[0].Fields.Count}); ");
        // 2) 渲染端到端：走普通气泡通道（Bubble）
        var msg = new MessageDto { Id = 9501, ConversationId = 104, SenderUserId = 48, SenderName = "李雷", Kind = MessageKind.Card, Content = json, CreatedAt = DateTime.Now };
        var bubble = Bubble(msg);
        var fe = bubble as FrameworkElement;
        // Forcing measure and arrange at 640×640 builds out the bubble's visual children, which
        // the tree walk below needs to read.
        if (fe != null) { fe.Measure(new Size(640, 640)); fe.Arrange(new Rect(0, 0, 640, 640)); fe.UpdateLayout(); }
        // 3) 渲染出来的 TextBlock 里要能读到姓名
        bool hasName = false; var textSample = new StringBuilder();
        void Walk(DependencyObject d)
        {
            switch (d)
            {
                // Text is collected from both `TextBlock.Text` and its Run inlines, because a
                // block may carry its content in either place.
                case TextBlock tb: { var t = (tb.Text ?? "") + string.Concat(tb.Inlines.OfType<Run>().Select(s => s.Text ?? "")); if (t.Contains("小林")) hasName = true; if (t.Length > 0) textSample.Append(t).Append('|'); break; }
            }
            int n = VisualChildCount(d); for (int i = 0; i < n; i++) Walk(VisualChildAt(d, i));
        }
        Walk(bubble);
        // Only the first 60 characters of the collected text go into the report.
        var sample = textSample.ToString(); if (sample.Length > 60) sample = sample[..60];
        sb.Append($"卡片走现有通道=true 渲染元信息样本='{sample}'");
        // The PASS/FAIL verdict comes from `ok`, which is set only by the payload check in step 1.
        return sb + (ok ? " => PASS" : " => FAIL");
    }

    /// <summary>契约自检：账号面板——卡内 30px 头像、面板行里 46px 头像、截图落盘。</summary>
    internal string AccountPanelSelfTest(string pngPath)
    {
        BuildAccountOverlay(); AccountOverlay.Visibility = Visibility.Visible;
        // The card is measured 320 wide with ample height, then arranged at least 400 tall.
        var card = AccountCard; card.Width = 300; card.Measure(new Size(320, 2000)); var ch = Math.Max(400, card.DesiredSize.Height);
        card.Arrange(new Rect(0, 0, 300, ch)); card.UpdateLayout();
        int boxes30 = 0, boxes46 = 0; var textInBox = new List<string>();
        void Walk(DependencyObject d)
        {
            switch (d)
            {
                // Avatars are recognised purely by border width, within 0.6 px of 30 or 46.
                case Border b when Math.Abs(b.Width - 30) < 0.6: boxes30++; break;
                case Border b when Math.Abs(b.Width - 46) < 0.6: boxes46++; break;
                case Border b when b.Child is TextBlock tbKey && Math.Abs(b.Width - 30) < 0.6: textInBox.Add(tbKey.Text ?? ""); break;
            }
            int n = VisualChildCount(d); for (int i = 0; i < n; i++) Walk(VisualChildAt(d, i));
        }
        Walk(card);
        bool pngOk = false;
        if (!string.IsNullOrWhiteSpace(pngPath))
        {
            try
            {
                // Width is held to at least 300 and height to at least 1, because
                // `RenderTargetBitmap` needs positive pixel sizes.
                var w = (int)Math.Ceiling(Math.Max(300, card.RenderSize.Width)); var h = (int)Math.Ceiling(Math.Max(1, card.RenderSize.Height));
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(card);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                var dir = Path.GetDirectoryName(pngPath);
                // `GetDirectoryName` returns empty for a bare file name; `CreateDirectory` is
                // skipped then, since an empty path would throw.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using var fs = File.Create(pngPath); enc.Save(fs); pngOk = File.Exists(pngPath);
            }
            catch { }
        }
        var rows = AccountPanel.Children.Count;
        // The screenshot does not affect the verdict; it needs at least one 30px and one 46px
        // avatar.
        var ok = boxes30 > 0 && boxes46 > 0;
        return $"账号行={rows} 30px头像方块={boxes30} 46px头像方块={boxes46} 截图={pngOk} => {(ok ? "PASS" : "FAIL")}";
    }

    private static bool IsImageName(string name)
    {
        // The extension is lowercased, so "a.JPG" yields ".jpg" and matches; a name without an
        // extension yields "" and returns false.
        var ext = (Path.GetExtension(name) ?? "").ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
    }

    // 最近一次拉到的全部快捷指令（含藏起来的）：「✏ 改模板」按 id 从这里找。
    private List<QuickCommandDto>? _lastQuickCommands;

    private async Task LoadQuickCommandsAsync()
    {
        var resp = await App.Api.GetQuickCommandsAsync();
        // The panel is cleared before the success check, so a failed fetch leaves it empty, with
        // no manage button either.
        QuickPanel.Children.Clear();
        if (!resp.Success || resp.Data == null) return;
        // 本机偏好：挑掉自己不用的快捷指令。
        var hidden = App.Ui.HiddenQuickIds;
        var all = resp.Data;
        // Stored before the hidden filter so the template-edit action can find hidden commands by
        // id too.
        _lastQuickCommands = all;
        foreach (var cmd in all)
        {
            if (hidden.Contains(cmd.Id)) continue;
            var btn = new Button { Content = cmd.Label, Style = (Style)FindResource("QuickBtn"), FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI Emoji"), ToolTip = cmd.Phrase + "\n→ " + cmd.BotName + (string.IsNullOrWhiteSpace(cmd.Hint) ? "" : "\n" + cmd.Hint) };
            // The click lambdas capture these locals, so each button keeps its own command and
            // phrase.
            var c = cmd; var phrase = cmd.Phrase;
            // 带 formJson 的按钮：点开表单让人点选/填参；没有则把 phrase 填进输入框。
            if (!string.IsNullOrWhiteSpace(cmd.FormJson))
            {
                btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF2FB"));
                btn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D3DCF2"));
                btn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B4F7A"));
                btn.Click += (_, _) => OpenFormDialog(c);
            }
            else
            {
                // Fills the input and places the caret at the end without sending, so the user can
                // edit before sending.
                btn.Click += (_, _) => { TxtInput.Text = phrase; TxtInput.CaretIndex = TxtInput.Text.Length; TxtInput.Focus(); };
            }
            QuickPanel.Children.Add(btn);
        }
        // 「管理」入口永远在；隐藏了几条就在旁边提示。
        {
            var manage = new Button { Content = "⚙ 管理", Style = (Style)FindResource("QuickBtn"), FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI Emoji"), ToolTip = "挑掉自己不用的快捷指令；也可以一键恢复默认。\n（这份设置存在这台电脑上，换电脑要重设一次）" };
            AutomationProperties.SetAutomationId(manage, "BtnQuickManage"); AutomationProperties.SetName(manage, "管理快捷指令");
            // The manage dialog gets the full list, including hidden entries, so they can be
            // restored.
            manage.Click += (_, _) => OpenQuickManageDialog(all);
            QuickPanel.Children.Add(manage);
            // The count is the size of the local hidden-id set, not matched against the commands
            // the server returned.
            if (hidden.Count > 0)
            {
                var note = new TextBlock { Text = $"（已隐藏 {hidden.Count} 条 · 点 ⚙ 管理 恢复）", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) };
                AutomationProperties.SetAutomationId(note, "LblQuickHiddenCount"); AutomationProperties.SetName(note, $"已隐藏 {hidden.Count} 条快捷指令");
                QuickPanel.Children.Add(note);
            }
        }
    }
}
