/*
 * Builds the field and body-line rows of the quick-form template editor, and handles its undo,
 * save and cancel buttons. Each row is tracked twice, once in a model list (editorFields or
 * editorLines) and once as a panel in fieldsBox or linesBox, and every add, delete or edit calls
 * UpdateEditorLinePreview so the preview follows. Undo fetches the previous template from the
 * server and rebuilds both lists through the same add methods. Save validates first, collects a
 * definition, hands it to onSave and closes the dialog only on success. The shared
 * autoFillingLabel flag separates label text written by code from label text typed by the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    private sealed partial class QuickFormEditor
    {
        // ─── 表单编辑器：加/删一条字段 ───────────────
        // "init": 编辑时把已有的字段塞回来（新建时为 null=空行）
        internal void AddFieldToEditor(FormField? init)
        {
            // Seq comes from the current count, not a running counter: with three fields, deleting
            // one and then adding another gives Seq 3 again.
            var ef = new FormEditorField { Seq = editorFields.Count + 1 };
            ef.Box = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // One brush per call, shared by the caption text blocks of this field.
            var grayBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675")!);

            // 字段名
            var row1 = ef.Row = new Grid();
            // The 74-pixel caption column matches the 74-pixel left margin of the required/delete
            // row, so all inputs line up in one column.
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l1 = new TextBlock { Text = $"字段 {ef.Seq}", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = grayBrush };
            Grid.SetColumn(l1, 0); row1.Children.Add(l1);
            var keyBox = new TextBox { FontSize = 12.5, Height = 28, Padding = new Thickness(6, 3, 6, 3), Text = init?.Key ?? "" };
            // Seq is part of the AutomationId so UI automation can address each field's boxes
            // separately.
            AutomationProperties.SetAutomationId(keyBox, "TxtFieldKey_" + ef.Seq);
            AutomationProperties.SetName(keyBox, "字段名");
            ef.Key = keyBox;
            Grid.SetColumn(keyBox, 1); row1.Children.Add(keyBox);
            ef.Box.Children.Add(row1);

            // 显示成（带 Label）
            var row2 = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l2 = new TextBlock { Text = "显示成", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = grayBrush };
            Grid.SetColumn(l2, 0); row2.Children.Add(l2);
            var labelBox = new TextBox
            {
                FontSize = 12.5, Height = 28, Padding = new Thickness(6, 3, 6, 3),
                Text = init?.Label ?? "",
            };
            AutomationProperties.SetAutomationId(labelBox, "TxtFieldLabel_" + ef.Seq);
            AutomationProperties.SetName(labelBox, "显示成");
            ef.Label = labelBox;
            // ★ Label 默认跟着「字段名」。
            // 想自己起名（比如字段「地址」而标签写「户籍地址」）—— 只要在键盘焦点下改过一次，
            // 就永久脱钩；脱钩后改字段名不会再覆盖 Label。编辑已有模板时不默认跟（原 Label 才是真源）。
            bool autoFollow = init == null;
            // Text written by the key handler (flag set) or written while the box lacks keyboard
            // focus is ignored, so only the user typing in the label box unlinks it, and once
            // unlinked it never relinks.
            labelBox.TextChanged += (_, _) => { if (!autoFillingLabel && labelBox.IsKeyboardFocused) autoFollow = false; };
            keyBox.TextChanged += (_, _) =>
            {
                if (!autoFollow) return;
                // The flag must be set before assigning, because the label's TextChanged handler
                // runs synchronously during the assignment and must see it, or the auto-fill would
                // unlink itself.
                autoFillingLabel = true;
                // The label gets the trimmed key, e.g. key "  addr " gives label "addr".
                labelBox.Text = (keyBox.Text ?? "").Trim();
                autoFillingLabel = false;
            };
            labelBox.ToolTip = "表单上给用户看的名字。★ 默认跟着字段名；想不一样就自己改（改过就不再自动变）。";
            Grid.SetColumn(labelBox, 1); row2.Children.Add(labelBox);
            ef.Box.Children.Add(row2);

            // 类型
            var row3 = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l3 = new TextBlock { Text = "类型", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = grayBrush };
            Grid.SetColumn(l3, 0); row3.Children.Add(l3);
            var type = new ComboBox { FontSize = 12.5, Height = 28 };
            type.Items.Add("text");    // 默认——用户直接往格子里敲字
            type.Items.Add("select");  // 下拉选择
            type.Items.Add("date");    // 日期
            // Any other stored type, including null for a new field or an unknown value such as
            // "number", falls back to "text".
            type.SelectedItem = init?.Type == "select" || init?.Type == "date" ? init.Type : "text";
            AutomationProperties.SetAutomationId(type, "CmbFieldType_" + ef.Seq);
            ef.Type = type;
            Grid.SetColumn(type, 1); row3.Children.Add(type);
            ef.Box.Children.Add(row3);

            // 选项（下拉才用得上）
            var row4 = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l4 = new TextBlock
            {
                Text = "选项\n（一行一个\n或逗号隔开）",
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0), Foreground = grayBrush,
            };
            Grid.SetColumn(l4, 0); row4.Children.Add(l4);
            var optsPanel = new StackPanel();   // 输入框 + 提示
            // Existing options are shown one per line when editing a loaded field.
            var optBox = new TextBox
            {
                FontSize = 12.5, MinHeight = 52, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6, 4, 6, 4),
                Text = init == null ? "" : string.Join(Environment.NewLine, init.Options),
                ToolTip = "只有选「下拉」才用得上。一行一个，或者用逗号／顿号／分号隔开都行。",
            };
            AutomationProperties.SetAutomationId(optBox, "TxtFieldOptions_" + ef.Seq);
            ef.Options = optBox;
            // The hint starts empty; it is kept in ef.OptionHint so other code can write messages
            // under the options box.
            var optHint = new TextBlock
            {
                FontSize = 10.8, Margin = new Thickness(2, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9480F")!),
            };
            optsPanel.Children.Add(optBox);
            optsPanel.Children.Add(optHint);
            Grid.SetColumn(optsPanel, 1); row4.Children.Add(optsPanel);
            ef.Box.Children.Add(row4);
            ef.OptionHint = optHint;

            // 必填 + 删除
            var row5 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(74, 4, 0, 0) };
            var reqChk = new CheckBox { Content = "这一格必须填", IsChecked = init?.Required ?? false,
                VerticalContentAlignment = VerticalAlignment.Center, FontSize = 12 };
            AutomationProperties.SetAutomationId(reqChk, "ChkFieldRequired_" + ef.Seq);
            ef.Required = reqChk;
            var delBtn = new Button
            {
                Content = "删掉这个字段", Height = 24, FontSize = 11.5,
                Margin = new Thickness(12, 0, 0, 0),
                Style = (Style)owner.FindResource("QuickBtn"),
            };
            AutomationProperties.SetAutomationId(delBtn, "BtnDelField_" + ef.Seq);
            row5.Children.Add(reqChk); row5.Children.Add(delBtn);
            ef.Box.Children.Add(row5);

            // Deleting removes the row from both the panel and the list. The other fields keep
            // their Seq and their "字段 n" caption, so the numbering can have gaps.
            delBtn.Click += (_, _) =>
            {
                fieldsBox.Children.Remove(ef.Box);
                editorFields.Remove(ef);
                UpdateEditorLinePreview();
            };
            // 任一字段格变动，刷新整条行的预览
            keyBox.TextChanged += (s, e) => OnFieldEdited(s, e);
            labelBox.TextChanged += (s, e) => OnFieldEdited(s, e);
            optBox.TextChanged += (s, e) => OnFieldEdited(s, e);
            reqChk.Checked += (s, e) => OnFieldEdited(s, e);
            reqChk.Unchecked += (s, e) => OnFieldEdited(s, e);
            type.SelectionChanged += (s, e) => OnFieldEdited(s, e);

            // The field goes into the list before the refresh so the preview includes it.
            editorFields.Add(ef);
            fieldsBox.Children.Add(ef.Box);
            UpdateEditorLinePreview();
        }

        /// <summary>
        /// Taking EventArgs lets this one method serve TextChanged, Checked/Unchecked and
        /// SelectionChanged through the lambdas above.
        /// </summary>
        internal void OnFieldEdited(object s, EventArgs e) => UpdateEditorLinePreview();

        /// <summary>往表体里加一行。</summary>
        internal void AddBodyLineToEditor(string? text)
        {
            // Same count-based Seq as fields, so a line number can repeat after a delete.
            var el = new FormEditorLine { Seq = editorLines.Count + 1 };
            el.Box = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            var tb = new TextBox
            {
                FontSize = 12.5, Height = 28, Padding = new Thickness(6, 3, 6, 3),
                Text = text, Width = 250,
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI Emoji"),
            };
            AutomationProperties.SetAutomationId(tb, "TxtBodyLine_" + el.Seq);
            el.Input = tb;
            var del = new Button
            {
                Content = "✕", Width = 26, Height = 24, FontSize = 11,
                Margin = new Thickness(6, 0, 0, 0),
                Style = (Style)owner.FindResource("QuickBtn"),
                ToolTip = "删掉这一行",
            };
            AutomationProperties.SetAutomationId(del, "BtnDelLine_" + el.Seq);
            // ★ 插字段在「这一行」里：点 ＋ 选一个，就插进这一行的光标处。
            var insBtn = new Button
            {
                Content = "＋", Width = 26, Height = 24, FontSize = 11,
                Margin = new Thickness(4, 0, 0, 0),
                Style = (Style)owner.FindResource("QuickBtn"),
                ToolTip = "在这一行里插入一个字段（点一下，选一个就自动插进去）",
            };
            AutomationProperties.SetAutomationId(insBtn, "BtnInsField_" + el.Seq);
            AutomationProperties.SetName(insBtn, "插入字段");
            // The menu is rebuilt on every click, so it lists the fields' key and label text as
            // they are at that moment.
            insBtn.Click += (_, _) =>
            {
                var menu = new ContextMenu { PlacementTarget = insBtn, Placement = PlacementMode.Bottom };
                menu.Items.Add(new MenuItem { Header = "本表的字段", IsEnabled = false });
                bool hasFields = false;
                foreach (var f in editorFields)
                {
                    var key = (f.Key.Text ?? "").Trim();
                    // Fields whose key is blank after trimming are left out of the menu.
                    if (key.Length == 0) continue;
                    var lbl = (f.Label.Text ?? "").Trim();
                    // The label is shown in brackets only when it is non-empty and differs from
                    // the key, e.g. key "addr", label "home addr" gives "addr（home addr）" and
                    // inserts "{addr}".
                    AddInsertItem(lbl.Length > 0 && lbl != key ? $"{key}（{lbl}）" : key, "{" + key + "}");
                    hasFields = true;
                }
                if (!hasFields) menu.Items.Add(new MenuItem { Header = "（还没建字段 —— 先在左边「＋ 加一个字段」）", IsEnabled = false });
                menu.Items.Add(new Separator());
                menu.Items.Add(new MenuItem { Header = "不用建字段也能用（系统自带）", IsEnabled = false });
                AddInsertItem("门店名 {_门店}", "{_门店}");
                AddInsertItem("我的名字 {_我}", "{_我}");
                AddInsertItem("今天 {_今天}", "{_今天}");
                AddInsertItem("今天月日 {_今天月日}", "{_今天月日}");
                menu.IsOpen = true;

                // This local function captures menu and tb; C# allows calling a local function
                // above its declaration.
                void AddInsertItem(string header, string insert)
                {
                    var mi = new MenuItem { Header = header, Tag = insert };
                    // ★ AutomationId 必须逐项不同
                    AutomationProperties.SetAutomationId(mi, "InsPick_" + insert);
                    mi.Click += (_, _) =>
                    {
                        var caret = tb.SelectionStart;
                        var cur = tb.Text ?? "";
                        // An out-of-range caret falls back to appending. E.g. text "ab", caret 1,
                        // insert "{x}" gives "a{x}b" with the caret moved to 4, just after the
                        // insert.
                        if (caret < 0 || caret > cur.Length) caret = cur.Length;
                        tb.Text = cur.Insert(caret, insert);
                        tb.SelectionStart = caret + insert.Length;
                        tb.Focus();
                        UpdateEditorLinePreview();
                    };
                    menu.Items.Add(mi);
                }
            };
            el.Box.Children.Add(tb);
            el.Box.Children.Add(insBtn);
            el.Box.Children.Add(del);
            del.Click += (_, _) =>
            {
                linesBox.Children.Remove(el.Box);
                editorLines.Remove(el);
                UpdateEditorLinePreview();
            };
            tb.TextChanged += (_, _) => UpdateEditorLinePreview();
            editorLines.Add(el);
            linesBox.Children.Add(el.Box);
            UpdateEditorLinePreview();
            // Focus and caret go to the end of the new line. When undo rebuilds many lines, each
            // one takes focus in turn and the last one keeps it.
            tb.Focus();
            tb.CaretIndex = (tb.Text ?? "").Length;
        }

        internal void BtnAddField_Click(object sender, RoutedEventArgs e) => AddFieldToEditor(null);

        /// <summary>
        /// New body lines start as an empty string, not null.
        /// </summary>
        internal void BtnAddLine_Click(object sender, RoutedEventArgs e) => AddBodyLineToEditor("");

        internal void BtnEditorCancel_Click(object sender, RoutedEventArgs e) => dlg.Close();

        /// <summary>
        /// As an async void handler, failures must be handled here; the request exception is caught
        /// below, and every failure path re-enables the button.
        /// </summary>
        internal async void BtnUndoEdit_Click(object sender, RoutedEventArgs e)
        {
            // ★ 二次确认：撤销会丢掉这一屏上现在的改动
            if (MessageBox.Show("回到上一次修改之前的模板？\n（★ 只能回一层；这一屏上现在的改动会丢掉）",
                    "撤销上一版", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // Disabled for the whole request so a second click cannot send another undo.
            undoBtn.IsEnabled = false;
            var connBase = $"已连接 {App.Api.BaseUrl}　·　客户端 {App.Api.Version}";
            owner.LblStatusBar.Text = connBase + "　·　正在撤销…";
            resultLine.Text = "正在撤销…（如果你看到这行字，说明按钮那一下已经传到了）";
            // The automation name is reset after every text change so assistive tools read the
            // current message.
            AutomationProperties.SetName(resultLine, resultLine.Text);
            ApiEnvelope<QuickCommandDto> res;
            try
            {
                // existing.Id identifies the template being edited.
                res = await App.Api.UndoQuickFormAsync(existing.Id);
            }
            catch (Exception ex)
            {
                owner.LblStatusBar.Text = connBase + "　·　没能撤销（请求就没发出去）";
                resultLine.Text = "★ 没能撤销：请求没发出去。\n" + ex.Message;
                AutomationProperties.SetName(resultLine, resultLine.Text);
                undoBtn.IsEnabled = true;
                return;
            }
            // The server's message is preferred; the fixed text is used only when it sends none.
            owner.LblStatusBar.Text = connBase + "　·　" + (res.Message ?? (res.Success ? "已撤销" : "没能撤销"));
            // A success reply that carries no data counts as a failure too.
            if (!res.Success || res.Data is null)
            {
                resultLine.Text = "★ 没能撤销：\n" + (res.Message ?? "（没说原因）");
                AutomationProperties.SetName(resultLine, resultLine.Text);
                undoBtn.IsEnabled = true;
                return;
            }
            // TryParseForm yields null when FormJson cannot be read, and that case is reported
            // instead of clearing the editor.
            var fd = ObderelApi.TryParseForm(res.Data.FormJson);
            if (fd is null)
            {
                resultLine.Text = "★ 撤销成功了，但服务端回来的模板读不出来 —— 关掉这个窗口重开会看到新的。";
                AutomationProperties.SetName(resultLine, resultLine.Text);
                undoBtn.IsEnabled = true;
                return;
            }
            tbTitle.Text = fd.Title;
            tbHeader.Text = fd.Header;
            // Lists and panels are cleared together so they stay in step. Re-adding through
            // AddFieldToEditor with non-null fields means the restored labels do not auto-follow
            // their keys.
            editorFields.Clear();
            fieldsBox.Children.Clear();
            editorLines.Clear();
            linesBox.Children.Clear();
            foreach (var f in fd.Fields)
                AddFieldToEditor(f);
            foreach (var line in fd.Body)
                AddBodyLineToEditor(line);
            UpdateEditorLinePreview();
            resultLine.Text = "★ 已撤销到上一版（" + res.Message + "）";
            AutomationProperties.SetName(resultLine, resultLine.Text);
            // Stays disabled after a successful undo, so only one step back is possible.
            undoBtn.IsEnabled = false; // 只能回一层
        }

        /// <summary>校验、收集、保存。</summary>
        internal async void BtnEditorSave_Click(object sender, RoutedEventArgs e)
        {
            // Any returned entries stop the save. The preview is refreshed and nothing is sent.
            if (ValidateFormTemplate(tbTitle.Text ?? "", tbHeader.Text ?? "", editorLines, editorFields) is { Count: > 0 })
            {
                UpdateEditorLinePreview();
                return;
            }
            // def.Bot is carried into the saved definition unchanged.
            var fd = CollectFormDef(tbTitle.Text ?? "", tbHeader.Text ?? "", editorLines, editorFields, def.Bot);
            // Disabled while saving, and re-enabled only if the server refuses.
            ok.IsEnabled = false;
            owner.LblStatusBar.Text = "正在保存…";

            // onSave reports success and a message; the message is shown in the status bar in both
            // cases.
            var (success, msg) = await onSave(fd);
            owner.LblStatusBar.Text = $"已连接 {App.Api.BaseUrl}　·　客户端 {App.Api.Version}　·　{msg}";
            if (!success) { resultLine.Text = "★ 服务端没让保存：\n" + msg;
                AutomationProperties.SetName(resultLine, resultLine.Text);
                ok.IsEnabled = true; return; }
            // The command list reload is started without awaiting, the dialog closes, and
            // savedForm is set only on this success path.
            owner.LoadQuickCommandsAsync();
            dlg.Close();
            savedForm = fd;
        }
    }
}
