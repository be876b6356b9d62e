using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
    // ★ 改一条已有快捷指令的表单模板：按 id 找到它（当下拉到的那份里没有就重拉一次）→ 打开编辑器；
    //   保存 = UpdateQuickFormAsync（只改这一条），撤销 = UndoQuickFormAsync。
    private async Task OpenEditFormByIdDialogAsync(long id)
    {
        var cmd = _lastQuickCommands?.FirstOrDefault(x => x.Id == id);
        if (cmd == null)
        {
            await LoadQuickCommandsAsync();
            cmd = _lastQuickCommands?.FirstOrDefault(x => x.Id == id);
        }
        if (cmd == null) { MessageBox.Show(this, "找不到这条快捷指令了（可能已经被删掉）。", "未名云·枢"); return; }
        await OpenFormTemplateDialogAsync("【" + cmd.Label + "】表单", cmd.Label, cmd.Phrase, cmd.FormJson, cmd,
            async fd =>
            {
                var r = await App.Api.UpdateQuickFormAsync(cmd.Id, cmd.Label, cmd.BotName, fd);
                return (r.Success, r.Message ?? (r.Success ? "已保存" : "没保存上"));
            });
    }

    // ★ 表单模板编辑器：左边建字段，右边写拼出来的那段话（每行里 {字段名} = 填的内容），下面实时预览。
    //   existing 为空（系统自带那份）时没有「撤销」；onSave 为空时另存成【新的一条】（不动原本那份）。
    //   保存成功才返回新模板，其余返回 null。
    private async Task<FormDef?> OpenFormTemplateDialogAsync(string title, string label, string phrase, string? formJson,
        QuickCommandDto? existing, Func<FormDef, Task<(bool, string)>>? onSave)
    {
        var ed = new QuickFormEditor
        {
            owner = this,
            existing = existing,
            def = ObderelApi.TryParseForm(formJson) ?? new FormDef { Title = label },
            onSave = onSave ?? (async fd =>
            {
                var r = await App.Api.CreateQuickCommandAsync(label, phrase, fd.Bot, form: fd);
                return (r.Success, r.Message ?? (r.Success ? "已另存成一条新的" : "没保存上"));
            }),
        };
        var dim = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5"));
        var gray = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675"));
        ed.dlg = new Window
        {
            Title = title, Width = 900, Height = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = IsVisible ? this : null,
            Background = Brushes.White, ShowInTaskbar = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        var root = new DockPanel { Margin = new Thickness(18) };

        var intro = new StackPanel();
        intro.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                                           Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
        intro.Children.Add(new TextBlock { Text =
            "左边建字段（表单上要填的格子），右边写填完拼出来的那段话：每一行里用 {字段名} 代表填进来的内容（点行后面的 ＋ 插进去）。",
            FontSize = 11.5, Margin = new Thickness(0, 4, 0, 10), TextWrapping = TextWrapping.Wrap, Foreground = dim });
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        // 底部：结果行 + 按钮条
        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        ed.resultLine = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9480F")) };
        AutomationProperties.SetAutomationId(ed.resultLine, "LblEditorResult");
        bottom.Children.Add(ed.resultLine);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                      Margin = new Thickness(0, 10, 0, 0) };
        ed.undoBtn = new Button { Content = "↶ 撤销上一版", Width = 120, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn"),
                                  IsEnabled = existing != null, ToolTip = "回到上一次保存之前的模板（只能回一层）" };
        AutomationProperties.SetAutomationId(ed.undoBtn, "BtnUndoEdit");
        var cancel = new Button { Content = "取消", Width = 84, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(cancel, "BtnEditorCancel");
        ed.ok = new Button { Content = "保存", Width = 96, Height = 34, Style = (Style)FindResource("MainBtn") };
        AutomationProperties.SetAutomationId(ed.ok, "BtnEditorSave");
        btnRow.Children.Add(ed.undoBtn);
        btnRow.Children.Add(cancel);
        btnRow.Children.Add(ed.ok);
        bottom.Children.Add(btnRow);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // 左：字段
        var left = new DockPanel();
        var leftHead = new TextBlock { Text = "字段（表单上要填的格子）", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6), Foreground = gray };
        DockPanel.SetDock(leftHead, Dock.Top); left.Children.Add(leftHead);
        var addField = new Button { Content = "＋ 加一个字段", Height = 30, Margin = new Thickness(0, 8, 0, 0),
                                    HorizontalAlignment = HorizontalAlignment.Left, Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(addField, "BtnAddField");
        DockPanel.SetDock(addField, Dock.Bottom); left.Children.Add(addField);
        ed.fieldsBox = new StackPanel();
        left.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ed.fieldsBox });
        Grid.SetColumn(left, 0); cols.Children.Add(left);

        // 右：标题 / 开头一行 / 表体 / 预览
        var right = new DockPanel();
        var rightTop = new StackPanel();
        TextBox AddBox(string caption, string value, string uia)
        {
            rightTop.Children.Add(new TextBlock { Text = caption, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4), Foreground = gray });
            var tb = new TextBox { Text = value, FontSize = 13, Height = 30, Margin = new Thickness(0, 0, 0, 8), VerticalContentAlignment = VerticalAlignment.Center,
                                   FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI Emoji") };
            AutomationProperties.SetAutomationId(tb, uia);
            rightTop.Children.Add(tb);
            return tb;
        }
        ed.tbTitle = AddBox("表单标题（弹出来的窗口上写的）", ed.def.Title, "TxtFormTitle");
        ed.tbHeader = AddBox("开头一行（可以空着）", ed.def.Header, "TxtFormHeader");
        rightTop.Children.Add(new TextBlock { Text = "表体（一行一行拼出来）", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4), Foreground = gray });
        DockPanel.SetDock(rightTop, Dock.Top); right.Children.Add(rightTop);
        var rightBottom = new StackPanel();
        var addLine = new Button { Content = "＋ 加一行", Height = 30, Margin = new Thickness(0, 8, 0, 0),
                                   HorizontalAlignment = HorizontalAlignment.Left, Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(addLine, "BtnAddLine");
        rightBottom.Children.Add(addLine);
        rightBottom.Children.Add(new TextBlock { Text = "↓ 预览（「」里是填进来的内容）", FontSize = 11.5, Margin = new Thickness(0, 10, 0, 4), Foreground = dim });
        ed.previewBox = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 150,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), FontSize = 12.5,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F7F9FB")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D7DEE6")),
            BorderThickness = new Thickness(1), Padding = new Thickness(10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetAutomationId(ed.previewBox, "TxtEditorPreview");
        rightBottom.Children.Add(ed.previewBox);
        DockPanel.SetDock(rightBottom, Dock.Bottom); right.Children.Add(rightBottom);
        ed.linesBox = new StackPanel();
        right.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ed.linesBox });
        Grid.SetColumn(right, 2); cols.Children.Add(right);
        root.Children.Add(cols);

        foreach (var f in ed.def.Fields) ed.AddFieldToEditor(f);
        foreach (var line in ed.def.Body) ed.AddBodyLineToEditor(line);
        ed.tbTitle.TextChanged += (_, _) => ed.UpdateEditorLinePreview();
        ed.tbHeader.TextChanged += (_, _) => ed.UpdateEditorLinePreview();
        addField.Click += ed.BtnAddField_Click;
        addLine.Click += ed.BtnAddLine_Click;
        cancel.Click += ed.BtnEditorCancel_Click;
        ed.undoBtn.Click += ed.BtnUndoEdit_Click;
        ed.ok.Click += ed.BtnEditorSave_Click;
        ed.UpdateEditorLinePreview();

        ed.dlg.Content = root;
        ed.dlg.ShowDialog();
        return ed.savedForm;
    }

    private sealed partial class QuickFormEditor
    {
        internal MainWindow owner = null!;
        internal Window dlg = null!;
        internal QuickCommandDto? existing;
        internal FormDef def = null!;
        internal Func<FormDef, Task<(bool, string)>> onSave = null!;
        internal FormDef? savedForm;
        internal readonly List<FormEditorField> editorFields = new();
        internal readonly List<FormEditorLine> editorLines = new();
        internal StackPanel fieldsBox = null!;
        internal StackPanel linesBox = null!;
        internal TextBox tbTitle = null!;
        internal TextBox tbHeader = null!;
        internal TextBox previewBox = null!;
        internal TextBlock resultLine = null!;
        internal Button undoBtn = null!;
        internal Button ok = null!;
        /// <summary>正在把字段名写进「显示成」——这一下不算人改过。</summary>
        internal bool autoFillingLabel;

        /// <summary>刷新预览、各下拉字段的选项提示，以及「保存前还要改」的清单。</summary>
        internal void UpdateEditorLinePreview()
        {
            foreach (var f in editorFields)
                if (f.OptionHint != null)
                    f.OptionHint.Text = f.Type.SelectedItem as string == "select" && SplitOptions(f.Options.Text).Count == 0
                        ? "选了 select（下拉）就得写选项" : "";
            var fd = CollectFormDef(tbTitle.Text ?? "", tbHeader.Text ?? "", editorLines, editorFields, def.Bot);
            // Each {key} shows as the field's label in 「」; builtins such as {_我} stay as written.
            var vals = new Dictionary<string, string>();
            foreach (var f in fd.Fields)
                if (f.Key.Length > 0) vals[f.Key] = "「" + f.Label + "」";
            previewBox.Text = fd.Build(vals);
            var problems = ValidateFormTemplate(tbTitle.Text ?? "", tbHeader.Text ?? "", editorLines, editorFields);
            resultLine.Text = problems.Count == 0 ? "" : "保存前还要改：\n" + string.Join("\n", problems);
            AutomationProperties.SetName(resultLine, resultLine.Text);
        }

        /// <summary>保存前的检查；返回要改的地方（空 = 可以保存）。</summary>
        internal static List<string> ValidateFormTemplate(string title, string header, List<FormEditorLine> lines, List<FormEditorField> fields)
        {
            var problems = new List<string>();
            if (title.Trim().Length == 0) problems.Add("· 表单标题还没写");
            if (fields.Count == 0) problems.Add("· 至少要有一个字段");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in fields)
            {
                var key = (f.Key.Text ?? "").Trim();
                if (key.Length == 0) { problems.Add($"· 字段 {f.Seq} 还没起字段名"); continue; }
                if (!keys.Add(key)) problems.Add($"· 字段名「{key}」重复了");
                if (f.Type.SelectedItem as string == "select" && SplitOptions(f.Options.Text).Count == 0)
                    problems.Add($"· 字段「{key}」是下拉，但还没写选项");
            }
            var texts = new List<string> { header };
            texts.AddRange(lines.Select(l => l.Input.Text ?? ""));
            if (texts.All(t => t.Trim().Length == 0)) problems.Add("· 拼出来的话是空的：开头一行或表体至少写一行");
            // A {name} must be a field of this form or a builtin, which starts with "_".
            foreach (var t in texts)
                foreach (Match m in Regex.Matches(t, @"\{([^{}]+)\}"))
                    if (!keys.Contains(m.Groups[1].Value) && !m.Groups[1].Value.StartsWith("_"))
                        problems.Add($"· {m.Value} 不是本表的字段");
            return problems.Distinct().ToList();
        }

        /// <summary>编辑器里现在的样子 → FormDef（字段名去首尾空白；「显示成」空着就用字段名；只有下拉留选项，第0项是空的占位）。</summary>
        internal static FormDef CollectFormDef(string title, string header, List<FormEditorLine> lines, List<FormEditorField> fields, string bot)
        {
            var fd = new FormDef { Title = title.Trim(), Header = header.Trim(), Bot = bot ?? "" };
            fd.Body.AddRange(lines.Select(l => l.Input.Text ?? ""));
            foreach (var f in fields)
            {
                var key = (f.Key.Text ?? "").Trim();
                var label = (f.Label.Text ?? "").Trim();
                var type = f.Type.SelectedItem as string ?? "text";
                fd.Fields.Add(new FormField
                {
                    Key = key,
                    Label = label.Length > 0 ? label : key,
                    Type = type,
                    Options = type == "select" ? SplitOptions(f.Options.Text).Prepend("").ToList() : new List<string>(),
                    Required = f.Required.IsChecked == true,
                });
            }
            return fd;
        }

        /// <summary>选项：一行一个，或者用逗号／顿号／分号隔开。</summary>
        private static List<string> SplitOptions(string? text)
            => (text ?? "").Split(new[] { '\r', '\n', ',', '，', '、', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }
}
