/*
 * Builds the WPF visual tree for a message card from a CardPayload: a colored top strip, an
 * optional tinted header, a body rendered element by element, and an optional footer. BuildCard
 * walks the card's elements and hands tables to BuildCardTable and fill-in items to
 * BuildCardInput. Each fill-in item appends a FillSlot to a list that BuildCard owns; that list is
 * later passed to the submit hook and the totals helper. Slot values and statuses are read back
 * through static helpers that only inspect controls, so they can run without a window instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TelveVo.Shared;

namespace TelveVo.Client;

/// <summary>
/// 消息卡（v0.1.111）：卡片化 UI，样式继承自旧版 v43 / app_new.py。
/// 元素类型：text 段落 · divider 分隔线 · note 小字 · fields 键值列表(两列)
///  · table 表格 · date/select/input/textarea/multiselect 填写项 · submit 提交按钮
/// 顶部 5px 主题色条 + 抬头(标题粗体 + 副标题灰字) + 内容区 + 浅底注脚。
/// </summary>
public partial class MainWindow
{
    /// <summary>一个填写槽：绑定的控件 + 键 + 是人工改的吗。</summary>
    internal sealed class FillSlot
    {
        public string Key = "";
        public string Label = "";
        public string InputType = "text"; // text/date/select/textarea/multiselect
        public Control Ctrl = null!;
        public string Initial = "";
        private bool _touched;
        /// <summary>
        /// Touched is true once the flag is set explicitly, or while a TextBox or ComboBox value
        /// differs from Initial. For any other control type, such as the multiselect
        /// ContentControl, only the explicit flag counts.
        /// </summary>
        public bool Touched
        {
            set => _touched = value;
            get => _touched ||
            (Ctrl is TextBox tb ? (tb.Text ?? "") != Initial
          : Ctrl is ComboBox cb ? ReadFillControl(cb) != Initial
          : false);
        }
        public bool IsCombo = false;
        public TextBlock? AutoMark = null;
        /// <summary>字段来源："auto"=系统预填（提交时 source 照原填）/"human"=留空待人填（改后标 human）。</summary>
        public string Source = "auto";
        /// <summary>最多选几项（multiselect 用；0=不限）。</summary>
        public int MaxSelected = 0;
        /// <summary>复选框槽（multiselect 用；Ctrl 同时指向容器面板）。</summary>
        public List<CheckBox>? Checks = null;
    }

    /// <summary>构造消息卡控件。owner 非空时回填模式（提交回到原消息）。</summary>
    private UIElement BuildCard(CardPayload card, MessageDto? owner = null)
    {
        // The automation-id prefix keeps control ids unique per message. An owner with Id 42 gives
        // "card.42.", and a card with no owner uses "card.0.".
        var prefix = owner != null ? $"card.{owner.Id}." : "card.0.";
        // An empty Color falls back to the default green; a non-empty string that is not a valid
        // color makes ConvertFromString throw.
        var accent = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(card.Color) ? "#2E9E6B" : card.Color)!;
        // Each channel moves 86% of the way toward 255, and the cast truncates. For #2E9E6B: R
        // 46+209*0.86=225.74→225, G 158+97*0.86=241.42→241, B 107+148*0.86=234.28→234.
        var accentLight = Color.FromArgb(0xFF, (byte)Math.Min(255, accent.R + (255 - accent.R) * 0.86),
            (byte)Math.Min(255, accent.G + (255 - accent.G) * 0.86), (byte)Math.Min(255, accent.B + (255 - accent.B) * 0.86)); // JS getAccentLightColor 0.86 插值
        // The card is never narrower than 360, even when WideBubbleMax is smaller.
        var wrap = new StackPanel { Width = Math.Max(360, WideBubbleMax) };
        // 顶部 5px 主题色条
        wrap.Children.Add(new Border { Height = 5, Background = new SolidColorBrush(accent) });
        var inner = new StackPanel { Margin = new Thickness(0) };
        // 抬头
        if (!string.IsNullOrWhiteSpace(card.Title) || !string.IsNullOrWhiteSpace(card.Subtitle))
        {
            var head = new StackPanel { Margin = new Thickness(16, 12, 16, 10) };
            if (!string.IsNullOrWhiteSpace(card.Title))
                head.Children.Add(CardTextEl(card.Title, 16, accent, FontWeights.Bold));
            if (!string.IsNullOrWhiteSpace(card.Subtitle))
            { var sub = CardTextEl(card.Subtitle, 12, CardDim, null, 0, 4); head.Children.Add(sub); }
            inner.Children.Add(new Border { Background = new SolidColorBrush(accentLight), Child = head });
        }
        // 内容区
        var body = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
        // Collects one slot per fill-in element in document order. The submit hook and
        // AttachCardTotal both read this same list.
        var fill = new List<FillSlot>();
        // These are filled by a "submit" element. If several submit elements exist, the last one
        // wins for the hook after the loop, although every button is still added to the body.
        Button? submitBtn = null; string submitId = ""; bool locked = false; string lockSubmitter = "";
        foreach (var el in card.Elements)
        {
            // A missing type is treated as "text", and matching ignores case. Unknown types fall
            // to the default branch.
            var type = (el.Type ?? "text").ToLowerInvariant();
            switch (type)
            {
                case "divider":
                    body.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(CardLine), Margin = new Thickness(0, 11, 0, 11) });
                    break;
                case "note":
                    body.Children.Add(CardTextEl(el.Text ?? "", 11.5, CardDim, null, 0, 8));
                    break;
                case "fields":
                    var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // fr and fc place fields left-to-right in two columns. A new row is added
                    // whenever fc returns to 0, so three fields land at (0,0), (0,1) and (1,0).
                    int fr = 0, fc = 0;
                    foreach (var f in el.Fields)
                    {
                        if (fc == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
                        if (!string.IsNullOrWhiteSpace(f.Label))
                            cell.Children.Add(CardTextEl(f.Label, 11.5, CardDim));
                        var val = CardTextEl(f.Value, f.Bold ? 17 : 13.5, f.Bold ? CardText : CardText, f.Bold ? FontWeights.Bold : null, 0, 2);
                        cell.Children.Add(val);
                        Grid.SetRow(cell, fr); Grid.SetColumn(cell, fc);
                        grid.Children.Add(cell);
                        fc++;
                        if (fc == 2) { fc = 0; fr++; }
                    }
                    body.Children.Add(grid);
                    break;
                case "table":
                    body.Children.Add(BuildCardTable(el, accent, accentLight));
                    break;
                case "date":
                case "select":
                case "input":
                case "textarea":
                case "multiselect":
                    body.Children.Add(BuildCardInput(el, accent, fill, prefix));
                    break;
                case "submit":
                    // 防重复提交：已提交过的卡 → 锁住按钮并显示提交人。
                    submitBtn = BuildCardSubmit(el, accent, prefix);
                    submitId = el.SubmitId ?? "";
                    (locked, lockSubmitter, string onBehalfLabel) = CardSubmitGate(card, App.Api.Me?.Id ?? 0, App.Api.Me?.Username, App.Api.Me?.IsStoreAdmin ?? false);
                    if (locked) BlockSubmitButton(submitBtn, lockSubmitter);
                    else if (!string.IsNullOrWhiteSpace(onBehalfLabel))
                    {
                        // 这张卡是分给团队里别的同事填的：店管理员可代交——显式标"代 <名> 提交"。
                        body.Children.Add(MdSel("这张卡指定给 " + onBehalfLabel + "，你是店管理员，可以代交",
                            12, (Color)ColorConverter.ConvertFromString("#B45309")!, null, 0, 2));
                        // The button text and tooltip are replaced only on the unlocked, on-behalf
                        // path. A locked button is handled by BlockSubmitButton instead.
                        submitBtn.Content = "代 " + onBehalfLabel + " 提交";
                        submitBtn.ToolTip = "点这里 = 替 " + onBehalfLabel + " 提交（会留痕：谁代谁交）";
                    }
                    body.Children.Add(submitBtn);
                    // For a locked card, the submitter text returned by the gate is shown under
                    // the disabled button.
                    if (locked)
                        body.Children.Add(MdSel(lockSubmitter, 11.5, (Color)ColorConverter.ConvertFromString("#8B97A5")!, null, 0, 2));
                    break;
                default:
                    if (!string.IsNullOrWhiteSpace(el.Text))
                        body.Children.Add(CardTextEl(el.Text, 13.5, CardText, null, 21, 8));
                    break;
            }
        }
        // A click handler is attached only when the card belongs to a message and is not already
        // submitted. Cards built without an owner therefore render a button that does nothing.
        if (submitBtn != null && owner != null && !locked)
            HookCardSubmit(submitBtn, fill, owner, submitId);
        // Runs even when fill is empty, since the slots are passed through together with the same
        // prefix used for their automation ids.
        AttachCardTotal(body, fill, prefix);
        inner.Children.Add(body);
        // 注脚
        if (!string.IsNullOrWhiteSpace(card.Footer))
            inner.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xFF, 0xF6, 0xF8, 0xFA)),
                Padding = new Thickness(16, 8, 16, 8),
                Child = CardTextEl(card.Footer, 10.5, CardDim),
            });
        wrap.Children.Add(inner);
        AttachCardCopy(wrap, card);
        return wrap;
    }

    /// <summary>表格 block：header 行 + 数据行；widths 非空则 Star 比例列。</summary>
    private UIElement BuildCardTable(CardElement el, Color accent, Color accentLight)
    {
        // Without a header, the column count comes from the first data row. With neither a header
        // nor rows, the table collapses to a placeholder text.
        var cols = el.Columns.Count > 0 ? el.Columns.Count : (el.Rows.FirstOrDefault()?.Count ?? 0);
        if (cols == 0) return new TextBlock { Text = "（空表格）", FontSize = 12 };
        // 比例列带（Widths[i]>0 用它；契约 widths 与 columns 数不一致当无效）
        var proportional = el.Widths is { Count: > 0 } ws && ws.Count == cols && ws.All(x => x > 0) ? el.Widths : null;
        var grid = new Grid();
        for (int i = 0; i < cols; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = proportional == null ? new GridLength(1, GridUnitType.Star) : new GridLength(proportional[i], GridUnitType.Star) });
        int row = 0;
        if (el.Columns.Count > 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cols; c++)
            {
                var hd = new Border
                {
                    Background = new SolidColorBrush(accentLight),
                    BorderBrush = new SolidColorBrush(CardLine), BorderThickness = new Thickness(0, 0, c < cols - 1 ? 1 : 0, 1),
                    Padding = new Thickness(9, 7, 9, 7),
                    Child = CardTextEl(c < el.Columns.Count ? el.Columns[c] : "", 15.5, accent, FontWeights.Bold),
                };
                Grid.SetRow(hd, 0); Grid.SetColumn(hd, c);
                grid.Children.Add(hd);
            }
            // Data rows start under the header, so zebra shading below starts on a white row.
            // Without a header, the first data row is at 0 and gets the tinted background.
            row = 1;
        }
        foreach (var r in el.Rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cols; c++)
            {
                var cell = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(row % 2 == 0 ? "#FAFBFC" : "#FFFFFF")!),
                    BorderBrush = new SolidColorBrush(CardLine), BorderThickness = new Thickness(0, 0, c < cols - 1 ? 1 : 0, 1),
                    Padding = new Thickness(9, 7, 9, 7),
                    Child = CardTextEl(c < r.Count ? r[c] : "", 13.5, CardText),
                };
                Grid.SetRow(cell, row); Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            row++;
        }
        return new Border
        {
            BorderBrush = new SolidColorBrush(CardLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 10, 0, 0),
            Child = grid,
        };
    }

    /// <summary>读一个填写项的当前输入值。静态可读（纯控件读取）。单选占位项（序号 0）读成空。</summary>
    internal static string ReadFillControl(Control c) => c switch
    {
        ComboBox cb => cb.SelectedIndex > 0 ? (cb.SelectedItem?.ToString() ?? "") : "",
        TextBox tb => tb.Text ?? "",
        _ => "",
    };
    /// <summary>
    /// This reads only the control. For multiselect slots it returns "", because Ctrl there is a
    /// ContentControl.
    /// </summary>
    private static string ReadFill(FillSlot s) => ReadFillControl(s.Ctrl);

    /// <summary>空状态：由控件文本 + Touched + 来源推导 (status, source, value)。
    /// 单选默认"（请选择）"读成空值（防误判已填）。
    /// source：Touched→"human"；否则槽原 Source（auto/human）。
    /// status：value 去首尾空白后空 → empty（已 Touched）/ missing（未碰）；
    ///        命中占位词 → placeholder；其余 → filled。
    /// 静态可调用（无需窗体）。</summary>
    internal static void ComputeStatus(Control ctrl, bool touched, string source,
        out string status, out string sourceOut, out string value)
    {
        // The value is kept untrimmed for the caller; trimming is used only to classify it.
        value = ReadFillControl(ctrl);
        sourceOut = touched ? "human" : source;
        var trimmed = value.Trim();
        // An untouched blank value is "missing" and a touched blank value is "empty". For example,
        // "  " with touched=false gives missing, and with touched=true gives empty.
        if (trimmed.Length == 0) { status = touched ? "empty" : "missing"; return; }
        if (Shared.CardFieldStatus.IsPlaceholder(trimmed)) { status = "placeholder"; return; }
        status = "filled";
    }

    /// <summary>槽 → 状态（委托给静态 ComputeStatus）。</summary>
    private static void StatusOf(FillSlot s, out string status, out string source, out string value)
        => ComputeStatus(s.Ctrl, s.Touched, s.Source, out status, out source, out value);

    /// <summary>读一个槽的值：复选槽（Checks != null）把勾选项用顿号连成字符串；
    /// multiselect 槽外壳 Ctrl 是 ContentControl 而非 ComboBox/TextBox，ReadFillControl 读不到。</summary>
    internal static string ReadFillSlot(FillSlot s)
    {
        // Only checked boxes with non-empty content are joined. Checks set to an empty list falls
        // through to ReadFillControl, which yields "" for the ContentControl.
        if (s.Checks is { Count: > 0 })
            return string.Join("、", s.Checks.Where(c => c.IsChecked == true).Select(c => c.Content?.ToString() ?? "").Where(x => x.Length > 0));
        return ReadFillControl(s.Ctrl);
    }

    /// <summary>槽 → 状态：multiselect / 复选槽走 ReadFillSlot 算值。</summary>
    internal static void ComputeStatusForSlot(FillSlot s, out string status, out string source, out string value)
    {
        // This follows the same rules as ComputeStatus, but reads the value through ReadFillSlot,
        // so multiselect slots report their joined choices instead of "".
        value = ReadFillSlot(s);
        source = s.Touched ? "human" : s.Source;
        var trimmed = value.Trim();
        if (trimmed.Length == 0) { status = s.Touched ? "empty" : "missing"; return; }
        if (Shared.CardFieldStatus.IsPlaceholder(trimmed)) { status = "placeholder"; return; }
        status = "filled";
    }

    /// <summary>填写项 block：标签 + 输入控件（旧版 letter.py _render_config_field 输出形态）。
    /// 系统预填的值用绿字并标「自动填的，可改」，人工改动后隐藏该标记。</summary>
    private UIElement BuildCardInput(CardElement el, Color accent, List<FillSlot> fill, string idPrefix = "card.0.")
    {
        // An element without Input becomes a plain text field labelled by the element's text, with
        // an empty key.
        var input = el.Input ?? new CardInput { Key = "", Label = el.Text ?? "", InputType = "text" };
        // Key and Label fall back to the element text when blank. Source defaults to "auto", so a
        // field is treated as prefilled unless the payload says otherwise.
        var slot = new FillSlot
        {
            Key = string.IsNullOrWhiteSpace(input.Key) ? (el.Text ?? "") : input.Key,
            Label = string.IsNullOrWhiteSpace(input.Label) ? (el.Text ?? "") : input.Label,
            InputType = (input.InputType ?? "text").ToLowerInvariant(),
            Source = string.IsNullOrWhiteSpace(input.Source) ? "auto" : input.Source,
            Initial = input.Value ?? "",
        };
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
        // There is a fixed 104-unit label column; the input takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // 多选 / 文本框的 label 与输入行上下居中对齐会渲染错位（label 落到两行之间）——
        // 这两类垂直贴顶。
        var tall = slot.InputType == "textarea" || slot.InputType == "multiselect";
        var lbl = new TextBlock
        {
            Text = slot.Label + (input.Required ? " *" : ""),
            FontSize = 12.5,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, tall ? 6 : 0, 10, 0),
            VerticalAlignment = tall ? VerticalAlignment.Top : VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(CardDim),
        };
        Grid.SetColumn(lbl, 0);
        grid.Children.Add(lbl);
        // 容器：控件 + 「自动填的可改」标记
        var stack = new StackPanel();
        Control ctrl;
        // A multiselect with no options skips this branch. Since tall is still true, it renders as
        // a multi-line TextBox.
        if (slot.InputType == "multiselect" && input.Options.Count > 0)
        {
            // config 元数据驱动的复选框组（对标旧 @multiselect）。已有值按分隔符拆开、精确匹配选项判勾选。
            var checks = new List<CheckBox>();
            slot.Checks = checks;
            slot.MaxSelected = input.MaxSelected > 0 ? input.MaxSelected : 0;
            // Ordinal, exact matching: an initial value of "高" checks only the option "高" and
            // never "高端".
            var initSel = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(slot.Initial))
                foreach (var p in slot.Initial.Split(new[] { '、', ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
                { var t = p.Trim(); if (t.Length > 0) initSel.Add(t); } // 精确选项匹配（勿 Contains：「高」会误命中「高端」）
            var chkPanel = new StackPanel();
            if (slot.MaxSelected > 0)
                chkPanel.Children.Add(new TextBlock { Text = "最多选 " + slot.MaxSelected + " 项", FontSize = 10.5, Foreground = new SolidColorBrush(CardDim), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 3) });
            // 选项数≥7 排两列——竖排会把卡撑长。两列时按序号交错落格。
            Panel optPanel = input.Options.Count > 6 ? new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } } : new StackPanel();
            int oi = 0;
            foreach (var opt in input.Options)
            {
                var chk = new CheckBox { Content = opt, FontSize = 12.5, Foreground = new SolidColorBrush(CardText), IsChecked = initSel.Contains(opt), Margin = new Thickness(0, 2, 12, 2), VerticalContentAlignment = VerticalAlignment.Center };
                // Each checkbox id extends the slot id with its option position, for example
                // "card.42.colors.opt3".
                AutomationProperties.SetAutomationId(chk, idPrefix + slot.Key + ".opt" + oi);
                AutomationProperties.SetName(chk, slot.Label + "：" + opt);
                if (optPanel is Grid g) { if (oi % 2 == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(chk, oi / 2); Grid.SetColumn(chk, oi % 2); g.Children.Add(chk); }
                else (optPanel as StackPanel)!.Children.Add(chk);
                checks.Add(chk);
                oi++;
            }
            chkPanel.Children.Add(optPanel);
            var cc = new ContentControl { Content = chkPanel };
            // The wrapper takes no focus, so keyboard navigation goes straight to the checkboxes.
            cc.Focusable = false; cc.IsTabStop = false;
            cc.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            foreach (var chk in checks)
            {
                chk.Checked += OnMultiChkVisual;
                chk.Unchecked += OnUnchkVisual;
            }
            // Called once with a null sender so the selection limit is applied to the initial
            // checks without marking the slot as touched.
            OnMultiChkVisual(null, null!);
            ctrl = cc;

            // 勾/去勾：第一次动过就算人工改过（去掉「自动」标记），并按上限把未勾的置灰/恢复。
            void OnMultiChkVisual(object? sender, RoutedEventArgs e)
            {
                // Only real user clicks carry a sender. The limit is re-applied after every check
                // and uncheck.
                if (sender != null) MarkSlotTouched(slot);
                EnforceMaxSelected(slot, checks);
            }
            void OnUnchkVisual(object sender, RoutedEventArgs e) => OnMultiChkVisual(sender, e);
        }
        else if (slot.InputType == "select" && input.Options.Count > 0)
        {   // config 元数据驱动的单选框：首项为占位「（请选择）」，其后为选项。
            var cmb = new ComboBox { FontSize = 12.5, Height = 32, MinWidth = 220 };
            // The placeholder sits at index 0, which is why readers treat index 0 as empty. Empty
            // option strings are shown as "（空）".
            cmb.Items.Add(CardComboSentinel);
            foreach (var opt in input.Options) cmb.Items.Add(string.IsNullOrEmpty(opt) ? "（空）" : opt);
            // An initial value not found among the items gives IndexOf -1, which is clamped to 0,
            // the placeholder.
            cmb.SelectedIndex = string.IsNullOrWhiteSpace(slot.Initial) ? 0 : Math.Max(0, cmb.Items.IndexOf(slot.Initial));
            slot.IsCombo = true;
            ctrl = cmb;
        }
        else if (slot.InputType == "date")
        {
            // 只渲染输入框，不带日历弹窗；空值默认今天。
            var tb = new TextBox { FontSize = 12.5, Height = 32, Padding = new Thickness(8, 5, 8, 5),
                Text = string.IsNullOrWhiteSpace(slot.Initial) ? DateTime.Now.ToString("yyyy-MM-dd") : slot.Initial };
            // Without this, a field defaulted to today would differ from an empty Initial and
            // count as touched at once.
            slot.Initial = tb.Text; // 默认日期计入初值：未改动时不算人工改过。
            ctrl = tb;
        }
        else if (tall)
        {
            var tb = new TextBox
            {
                FontSize = 12.5, MinHeight = 56, MaxHeight = 120,
                Padding = new Thickness(8, 6, 8, 6), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Text = slot.Initial,
            };
            ctrl = tb;
        }
        else
        {
            // 单行文本框（input / text 类型）。
            ctrl = new TextBox { FontSize = 12.5, Height = 32, Padding = new Thickness(8, 5, 8, 5), Text = slot.Initial };
        }
        slot.Ctrl = ctrl;
        // The control id is the prefix plus the slot key. Duplicate keys in one card therefore
        // produce duplicate automation ids.
        AutomationProperties.SetAutomationId(ctrl, idPrefix + slot.Key);
        AutomationProperties.SetName(ctrl, slot.Label);
        // Only auto-sourced fields get the green text and the hint. The hint is created even when
        // the value is empty, but the green text applies only to a non-empty TextBox.
        if (slot.Source == "auto")
        {
            if (ctrl is TextBox stb && stb.Text.Length > 0)
                stb.Foreground = new SolidColorBrush(CardAutoFg);
            var mark = new TextBlock { Text = "（自动填的，可改）", FontSize = 10.5, Margin = new Thickness(6, 3, 0, 0), Foreground = new SolidColorBrush(CardAutoFg) };
            slot.AutoMark = mark;
            stack.Children.Add(mark);
        }
        // The hint hides once Touched turns true. It is collapsed rather than removed, and it does
        // not reappear if the text is changed back.
        if (ctrl is TextBox tbAuto) tbAuto.TextChanged += (_, _) =>
        {
            if (slot.AutoMark != null && slot.Touched) slot.AutoMark.Visibility = Visibility.Collapsed;
        };
        if (ctrl is ComboBox cbAuto) cbAuto.SelectionChanged += (_, _) =>
        {
            if (slot.AutoMark != null && slot.Touched) slot.AutoMark.Visibility = Visibility.Collapsed;
        };
        // The control is inserted at the top, so the hint added earlier sits below it.
        stack.Children.Insert(0, ctrl);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        // The slot is registered only after Ctrl is assigned, so readers of the fill list always
        // see a bound control.
        fill.Add(slot);
        return grid;
    }
}
