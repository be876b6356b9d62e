/*
 * Builds and wires the interactive parts of a form card shown inside a message bubble: a live
 * total row, number reading from input slots, a submit button, and its click handler.
 * AttachCardTotal watches the slots whose keys are in CardTotalKeys and redraws the total through
 * UpdateSlotTotal on each change. It places the row after the card-balance row, which CardRowOf
 * finds by walking up to the enclosing two-column Grid. BuildCardSubmit only creates the button;
 * HookCardSubmit must then be called to attach the click that turns every slot into a
 * CardSubmitDto. After a successful send, HookCardSubmit records the message as submitted, redraws
 * the bubble and locks the inputs.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TelveVo.Shared;
using Clipboard = System.Windows.Clipboard;

namespace TelveVo.Client;

public partial class MainWindow
{
    private void AttachCardTotal(System.Windows.Controls.Panel bodySp, List<FillSlot> fill, string idPrefix)
    {
        // Key matching ignores case, so "CardBalance" and "cardBalance" both count; with no
        // matching slot the method adds nothing and hooks no events.
        var parts = fill.Where(s => CardTotalKeys.Contains(s.Key, StringComparer.OrdinalIgnoreCase)).ToList();
        if (parts.Count == 0) return;
        System.Windows.Controls.TextBlock tbTotal;
        tbTotal = new System.Windows.Controls.TextBlock
        {
            FontSize = 15, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(CardText),
            VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        var tbHint = new System.Windows.Controls.TextBlock
        {
            Text = "（自动算的：实销 + 续订 + 卡余；老卡不算）", FontSize = 10.5, Margin = new System.Windows.Thickness(0, 3, 0, 0),
            Foreground = new System.Windows.Media.SolidColorBrush(CardDim),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        // 右侧：总业绩数字 + 下方小字。放一个竖排小面板，让大数字单独占一行、小字独占一行。
        var rightStack = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        rightStack.Children.Add(tbTotal);
        rightStack.Children.Add(tbHint);

        // ── 总业绩行：左侧"总业绩"标签 + 右侧「大数字 + 下方小字」的竖排小面板
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 2, 0, 9) };
        // The label column is a fixed 104 units wide and the value stack takes all remaining
        // width.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(104) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        var tbLabel = new System.Windows.Controls.TextBlock
        {
            Text = "总业绩", FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = System.Windows.TextAlignment.Right, Margin = new System.Windows.Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = new System.Windows.Media.SolidColorBrush(CardText),
        };
        // Ids are built from idPrefix, so with "card.0." the total is "card.0.cardtotal" and its
        // row "card.0.cardtotal.row".
        System.Windows.Automation.AutomationProperties.SetAutomationId(tbTotal, idPrefix + "cardtotal");
        System.Windows.Automation.AutomationProperties.SetName(tbTotal, "总业绩（自动求和）");
        System.Windows.Automation.AutomationProperties.SetAutomationId(grid, idPrefix + "cardtotal.row");
        System.Windows.Controls.Grid.SetColumn(tbLabel, 0);
        grid.Children.Add(tbLabel);
        System.Windows.Controls.Grid.SetColumn(rightStack, 1);
        grid.Children.Add(rightStack);

        foreach (var s in parts)
        {
            // Only TextBox and ComboBox edits trigger a recompute; a slot holding another control
            // type still feeds the sum but is never watched.
            if (s.Ctrl is System.Windows.Controls.TextBox tb)
                tb.TextChanged += (_, _) => RecalcTotal();
            else if (s.Ctrl is System.Windows.Controls.ComboBox cb)
                cb.SelectionChanged += (_, _) => RecalcTotal();
        }
        // The first computation runs immediately so values that are already filled show a total
        // before any edit.
        RecalcTotal();
        void RecalcTotal() => UpdateSlotTotal(parts, tbTotal);

        // 插入位置：卡余那行之后，没有卡余就插在最后一个求和字段那行之后。
        var cardBalancePart = parts.FirstOrDefault(s => s.Key.Equals("cardBalance", StringComparison.OrdinalIgnoreCase))
                              ?? parts[^1];
        // parts is non-empty at this point because of the early return, so parts[^1] is always
        // available; if no row is found or it is not a direct child of bodySp, IndexOf gives -1
        // and the total row is appended at the end.
        var cbRow = CardRowOf(cardBalancePart.Ctrl);
        var idxAfter = cbRow != null ? bodySp.Children.IndexOf(cbRow) : -1;
        if (idxAfter >= 0)
            bodySp.Children.Insert(idxAfter + 1, grid);
        else
            bodySp.Children.Add(grid);
    }

    /// <summary>读一个卡片表单格里填的数字：取文字里第一段数字（可带负号和小数），取不到算 0。</summary>
    private static double CardSlotNumber(FillSlot s)
    {
        // A ComboBox at index 0 (or with nothing selected) reads as empty text and therefore
        // counts as 0.
        string t = s.Ctrl switch
        {
            System.Windows.Controls.TextBox tb => tb.Text,
            System.Windows.Controls.ComboBox cb => cb.SelectedIndex > 0 ? cb.SelectedItem?.ToString() ?? "" : "",
            _ => "",
        };
        if (string.IsNullOrWhiteSpace(t)) return 0;
        // Only the first match is used: "约 -12.5 万" yields -12.5, while "1,200" yields 1 because
        // the comma ends the match.
        var m = System.Text.RegularExpressions.Regex.Match(t, @"-?\d+(\.\d+)?");
        if (!m.Success) return 0;
        // A parse failure, NaN or an infinite value counts as 0, so a single bad slot never breaks
        // the sum.
        if (!double.TryParse(m.Value, out double v) || double.IsNaN(v) || double.IsInfinity(v)) return 0;
        return v;
    }

    /// <summary>逐级往上找这个输入格所在的那一行（<b>2 列</b>的 Grid：标签格 + 输入格），最多找 12 层。</summary>
    private static System.Windows.Controls.Panel? CardRowOf(System.Windows.Controls.Control ctrl)
    {
        System.Windows.DependencyObject? p = ctrl;
        // Each step moves to the logical Parent when one is set, and otherwise falls back to
        // ParentOf. The control itself is checked first, and i++ < 12 stops the walk after twelve
        // elements.
        for (int i = 0; p != null && i++ < 12; p = p is System.Windows.FrameworkElement fe && fe.Parent != null ? fe.Parent : ParentOf(p))
            if (p is System.Windows.Controls.Grid g && g.ColumnDefinitions.Count == 2) return g;
        return null;
    }

    /// <summary>
    /// When el.Text is blank, both the caption and the automation name fall back to "提交"; the id
    /// becomes idPrefix + "submit".
    /// </summary>
    private System.Windows.Controls.Button BuildCardSubmit(CardElement el, System.Windows.Media.Color accent, string idPrefix = "card.0.")
    {
        // 「提交」按钮，靠右。背景用 accent，白字。
        var btn = new System.Windows.Controls.Button
        {
            Content = string.IsNullOrWhiteSpace(el.Text) ? "提交" : el.Text,
            Height = 36, Padding = new System.Windows.Thickness(18, 0, 18, 0), Margin = new System.Windows.Thickness(0, 8, 0, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = System.Windows.Media.Brushes.White,
            Background = new System.Windows.Media.SolidColorBrush(accent),
            BorderThickness = new System.Windows.Thickness(0),
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(btn, idPrefix + "submit");
        System.Windows.Automation.AutomationProperties.SetName(btn, string.IsNullOrWhiteSpace(el.Text) ? "提交" : el.Text);
        return btn;
    }

    private void HookCardSubmit(System.Windows.Controls.Button btn, List<FillSlot> fill, MessageDto owner, string submitId)
    {
        // The button is disabled before any await so repeated clicks cannot send the form twice
        // while the request is in flight.
        btn.Click += async (_, _) =>
        {
            btn.IsEnabled = false;
            // The current caption is saved so both failure paths can restore it.
            var oldText = btn.Content?.ToString() ?? "提交";
            btn.Content = "正在提交…";
            try
            {
                var dto = new CardSubmitDto
                {
                    CardMessageId = owner.Id,
                    SubmitId = submitId,
                    SubmittedAt = DateTime.Now,
                    Fields = new List<CardFieldValue>(),
                };
                foreach (var s in fill)
                {
                    // Every slot becomes one field, in fill order, including untouched ones;
                    // ComputeStatusForSlot supplies its status, source and value.
                    ComputeStatusForSlot(s, out var status, out var source, out var value);
                    dto.Fields.Add(new CardFieldValue { Key = s.Key, Label = s.Label, Value = value, Status = status, Source = source });
                }
                var env = await App.Api.SubmitCardFormAsync(dto);
                // Success requires a non-null envelope with Success set; a null envelope shows the
                // default "提交失败" text.
                if (env!= null && env.Success)
                {
                    btn.Content = "✅ 已提交";
                    // 最终作数的一版：记下来（以便下一次重新拉消息/刷新气泡时按已提交展示）。
                    _submittedCardIds.Add(owner.Id);
                    _submittedManualExpanded.Remove(owner.Id);   // 提交之后就别再强制"手动展开"了
                    ClearCardFoldOverride(owner);
                    // 就地重画这条消息的气泡。
                    ReplaceBubbleInPlace(owner);
                    // 原来表单里的控件逐个锁上。
                    foreach (var s in fill)
                        if (s.Ctrl != null)
                            s.Ctrl.IsEnabled = false;
                    // 状态栏告知"已提交（n 项：没碰过 k 项 / 填了空 m 项）"
                    int miss = dto.Fields.Count(f => f.Status == "missing");
                    // For example, 5 fields with 2 "missing" and 1 "empty" show "已提交给机器人（5 项：没碰过 2
                    // 项 / 填了空 1 项）".
                    int emptyF = dto.Fields.Count(f => f.Status == "empty");
                    LblStatusBar.Text = $"已提交给机器人（{dto.Fields.Count} 项：" +
                                        $"没碰过 {miss} 项 / 填了空 {emptyF} 项）";
                }
                else
                {
                    // On a rejected submit the inputs were never disabled, so the user can click
                    // again with the same values.
                    btn.Content = oldText;
                    btn.IsEnabled = true;
                    System.Windows.MessageBox.Show(this, (env?.Message ?? "提交失败") + "\n\n（内容没丢，可以再点一次提交。）", "未名云·枢");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the fields or from the API call take the same restore
                // path as a rejected response.
                btn.Content = oldText;
                btn.IsEnabled = true;
                System.Windows.MessageBox.Show(this, "提交失败：" + ex.Message + "\n\n（内容没丢，可以再点一次提交。）", "未名云·枢");
            }
        };
    }
}
