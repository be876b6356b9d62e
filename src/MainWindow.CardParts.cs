using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TelveVo.Client.Assets;
using TelveVo.Shared;

namespace TelveVo.Client;

/// <summary>消息卡的零件：解析、配色、行内格式、提交门控、提交回执、整卡纯文字。</summary>
public partial class MainWindow
{
    // ─── 开关（自检 / 预览工具会改） ───
    /// <summary>true = 卡片文字用可选中的 RichTextBox（旧版画法，慢）；默认 TextBlock。</summary>
    internal static bool LegacyRichTextCards;
    /// <summary>true = 所有卡一律展开（App.OnStartup 在非 --cardfold-preview 时置 true）。</summary>
    internal static bool CardFoldAllExpandedForTest;
    /// <summary>点开/收起一张卡时是否立刻把折叠记忆写进 ui.json（自检关掉，不写盘）。</summary>
    internal static bool CardFoldPersistOnToggle = true;

    // ─── 卡片配色 ───
    private static readonly Color CardText = (Color)ColorConverter.ConvertFromString("#22303C");
    private static readonly Color CardDim = (Color)ColorConverter.ConvertFromString("#8B97A5");
    private static readonly Color CardLine = (Color)ColorConverter.ConvertFromString("#E3E8EE");
    /// <summary>系统预填的值用绿字。</summary>
    private static readonly Color CardAutoFg = (Color)ColorConverter.ConvertFromString("#2E9E6B");

    /// <summary>总业绩 = 这几个键的格子相加（实销 + 续订 + 卡余），键名不分大小写。</summary>
    private static readonly string[] CardTotalKeys = { "actualSales", "renewal", "cardBalance" };

    // ─── 解析（消息正文里的 JSON） ───
    /// <summary>服务端发来的是 camelCase，读的时候不分大小写。</summary>
    private static readonly JsonSerializerOptions FileJsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>卡片消息正文 → CardPayload；空或读不出来 → null。</summary>
    internal static CardPayload? ParseCard(string? json) => ParseJson<CardPayload>(json);

    /// <summary>图片/文件消息正文 → FileRefPayload；空或读不出来 → null。</summary>
    internal static FileRefPayload? ParseFile(string? json) => ParseJson<FileRefPayload>(json);

    /// <summary>提交回执消息正文 → CardSubmitDto；空或读不出来 → null。</summary>
    internal static CardSubmitDto? ParseSubmit(string? json) => ParseJson<CardSubmitDto>(json);

    private static T? ParseJson<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json, FileJsonOpts); }
        catch { return null; }
    }

    // ─── 行内格式：`代码`、**加粗**、emoji 图 ───
    /// <summary>把一段卡片文字填进 inlines：先拆出反引号代码段（里面的 ** 不算），再拆 **加粗**；
    /// EmojiPainter 有图的 emoji 画成图，其余照字输出。</summary>
    private static void MdFill(InlineCollection inl, double fontSize, string text, Color fg, FontWeight? weight)
    {
        if (string.IsNullOrEmpty(text)) return;
        foreach (var part in Regex.Split(text, @"(`[^`]*`)"))
        {
            if (part.Length == 0) continue;
            // "``" (length 2) stays plain text.
            if (part.Length > 2 && part[0] == '`' && part[^1] == '`') { Pieces(part[1..^1], code: true, bold: false); continue; }
            foreach (var seg in Regex.Split(part, @"(\*\*[^*]+\*\*)"))
            {
                if (seg.Length == 0) continue;
                bool bold = seg.Length > 4 && seg.StartsWith("**") && seg.EndsWith("**");
                Pieces(bold ? seg[2..^2] : seg, code: false, bold: bold);
            }
        }

        void Pieces(string body, bool code, bool bold)
        {
            foreach (var piece in EmojiPainter.Split(body))
            {
                if (piece.IsEmoji && EmojiPainter.Inline(piece.Text, fontSize) is { } pic) { inl.Add(pic); continue; }
                var run = new Run(piece.Text) { Foreground = new SolidColorBrush(fg) };
                if (bold) run.FontWeight = FontWeights.Bold;
                else if (weight != null) run.FontWeight = weight.Value;
                if (code)
                {
                    run.FontFamily = new FontFamily("Consolas, Microsoft YaHei UI");
                    run.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF1F4"));
                }
                inl.Add(run);
            }
        }
    }

    // ─── 提交门控：这张卡指定给谁交 ───
    /// <summary>卡上带 submitterUserId / submitterUsername 时，只有对得上的人能交（两个都写就两个都要对）。
    /// 返回 (拦住吗, 拦住原因, 代交对象)：店管理员看别人的卡不拦，带出被代交人的名字。
    /// 老卡（两个都没写）谁都能交。纯函数，不碰界面。</summary>
    internal static (bool Blocked, string? Reason, string? OnBehalfOf) CardSubmitGate(CardPayload card, int myUserId, string? myUsername, bool isStoreAdmin = false)
    {
        int? wantId = card.SubmitterUserId is > 0 ? card.SubmitterUserId : null;
        string? wantName = string.IsNullOrWhiteSpace(card.SubmitterUsername) ? null : card.SubmitterUsername.Trim();
        if (wantId == null && wantName == null) return (false, null, null);
        bool idOk = wantId == null || wantId == myUserId;
        bool nameOk = wantName == null || string.Equals(wantName, myUsername?.Trim(), StringComparison.OrdinalIgnoreCase);
        if (idOk && nameOk) return (false, null, null);
        string who = wantName ?? "#" + wantId;
        if (isStoreAdmin) return (false, null, who);
        if (wantName != null && wantId != null) who = wantName + "（#" + wantId + "）";
        return (true, "这张卡指定给 " + who + " 提交，别人交不了", null);
    }

    /// <summary>锁住提交按钮：置灰 + 悬停提示原因（置灰的按钮也要能弹提示）。</summary>
    private static void BlockSubmitButton(Button btn, string reason)
    {
        btn.IsEnabled = false;
        btn.ToolTip = reason;
        ToolTipService.SetShowOnDisabled(btn, true);
        System.Windows.Automation.AutomationProperties.SetHelpText(btn, reason);
    }

    // ─── 提交回执（CardSubmit 消息的气泡内容） ───
    /// <summary>头牌「阿文 已提交」/「张三 已代 荣荣 提交」+ 时间，下面逐项「标签 / 值」，没填的写（空）。</summary>
    internal UIElement BuildSubmitReceipt(CardSubmitDto? s, string who, DateTime at, bool dark = false)
    {
        if (s == null)
            return new TextBlock { Text = "[提交回执]（坏了）", FontSize = 13.5, Foreground = Brushes.Gray };
        var fg = (Color)ColorConverter.ConvertFromString(dark ? "#E4EAF2" : "#22303C");
        var ok = (Color)ColorConverter.ConvertFromString(dark ? "#6FE0A8" : "#1F8A5C");
        var stack = new StackPanel();
        string head = string.IsNullOrWhiteSpace(s.OnBehalfOfName)
            ? who + " 已提交"
            : who + " 已代 " + s.OnBehalfOfName.Trim() + " 提交";
        stack.Children.Add(MdSel("✓ " + head, 13.5, ok, FontWeights.SemiBold));
        stack.Children.Add(MdSel(at.ToString("MM-dd HH:mm"), 11, CardDim, null, 0, 2));
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        foreach (var f in s.Fields)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = MdSel(string.IsNullOrWhiteSpace(f.Label) ? f.Key : f.Label, 12.5, CardDim, null, 0, 4);
            bool blank = string.IsNullOrWhiteSpace(f.Value);
            var value = MdSel(blank ? "（空）" : f.Value, 13, blank ? CardDim : fg, null, 0, 4);
            Grid.SetRow(label, r); Grid.SetColumn(label, 0); grid.Children.Add(label);
            Grid.SetRow(value, r); Grid.SetColumn(value, 1); grid.Children.Add(value);
            r++;
        }
        stack.Children.Add(grid);
        return stack;
    }

    // ─── 整卡纯文字（右键「复制这张卡的全部文字」/ 双击复制） ───
    /// <summary>标题、副标题、各段文字、键值「标签：值」、表格一行一行（Tab 隔开）、填写项「标签：预填值」、注脚；
    /// 去掉 ** 和反引号，一段一行。</summary>
    private static string CardPlainText(CardPayload card)
    {
        var lines = new List<string>();
        void Add(string? t) { if (!string.IsNullOrWhiteSpace(t)) lines.Add(StripMd(t.Trim())); }
        Add(card.Title);
        Add(card.Subtitle);
        foreach (var el in card.Elements)
        {
            switch ((el.Type ?? "text").ToLowerInvariant())
            {
                case "divider":
                case "submit":
                    break;
                case "fields":
                    foreach (var f in el.Fields)
                        Add(string.IsNullOrWhiteSpace(f.Label) ? f.Value : f.Label + "：" + f.Value);
                    break;
                case "table":
                    if (el.Columns.Count > 0) Add(string.Join("\t", el.Columns));
                    foreach (var row in el.Rows) Add(string.Join("\t", row));
                    break;
                case "date":
                case "select":
                case "input":
                case "textarea":
                case "multiselect":
                    var label = string.IsNullOrWhiteSpace(el.Input?.Label) ? el.Text : el.Input.Label;
                    Add(label + "：" + (el.Input?.Value ?? ""));
                    break;
                default:
                    Add(el.Text);
                    break;
            }
        }
        Add(card.Footer);
        return string.Join("\n", lines);
    }
}
