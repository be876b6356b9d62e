/*
 * Builds two modal WPF dialogs in code for the quick-command buttons: one manages visibility and
 * deletion, and the other creates a new personal command. OpenQuickManageDialog splits the
 * supplied commands into a system group and the user's own group, and gives each a checkbox whose
 * initial state comes from App.Ui.HiddenQuickIds. Nothing in that shared set changes until OK,
 * Reset-then-OK or a delete, so cancelling leaves the saved settings as they were. The add button
 * awaits AddMyQuickCommandAsync, a nested modal that returns true only after the server accepts
 * the new command. Edit, delete and OK all close the manage dialog and then reload the list
 * through LoadQuickCommandsAsync or an editor dialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
    // ★ 管理快捷指令：勾上 = 显示、去掉勾 = 藏起来。
    //   系统自带的可以藏、不可以删；我自己加的可以藏，也可以删。
    private void OpenQuickManageDialog(List<QuickCommandDto> all)
    {
        // The dialog is owned by the main window and hidden from the taskbar, so it centres on the
        // owner and stays above it while ShowDialog blocks.
        var dlg = new Window
        {
            Title = "管理快捷指令", Width = 580, Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            Background = Brushes.White, ShowInTaskbar = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        // DockPanel layout: intro docked top, button row docked bottom, and the scrolling list
        // added last so it fills whatever height remains.
        var root = new DockPanel { Margin = new Thickness(18) };

        var intro = new StackPanel();
        intro.Children.Add(new TextBlock { Text = "★ 勾上 = 显示、去掉勾 = 藏起来", FontSize = 14, FontWeight = FontWeights.SemiBold,
                                           Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
        intro.Children.Add(new TextBlock { Text =
            "上面那段是【系统自带的】——可以藏起来，不能删（删了那条业务就没入口了）。\n" +
            "下面那段是【我自己加的】——可以藏，也可以删（只删我自己的，别人看不到、也删不到）。\n" +
            "★ 这份设置存在【这台电脑】上、不上传，★【而且【不分账号】】——\n" +
            "　 也就是：★ 你用哪个账号登进来，看到的都是这一份（★ 换电脑要重设一次）。",
            FontSize = 11.5, Margin = new Thickness(0, 4, 0, 10), TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        // 底部按钮条（自带「取消」：确定=应用并落盘；取消=关窗、什么都不写，原设置原样）
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                      Margin = new Thickness(0, 12, 0, 0) };
        // Reset only ticks every box on screen; nothing is written until OK is pressed.
        var reset  = new Button { Content = "全部显示（一条都不藏）", Width = 186, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(reset, "BtnQuickReset");
        var cancel = new Button { Content = "取消", Width = 84, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(cancel, "BtnQuickCancel");
        AutomationProperties.SetName(cancel, "取消");
        var ok     = new Button { Content = "确定", Width = 96, Height = 34, Style = (Style)FindResource("MainBtn") };
        AutomationProperties.SetAutomationId(ok, "BtnQuickOk");
        btnRow.Children.Add(reset);
        btnRow.Children.Add(cancel);
        btnRow.Children.Add(ok);
        DockPanel.SetDock(btnRow, Dock.Bottom);
        root.Children.Add(btnRow);

        // ★ 勾选框收集起来 → 确定时落盘
        var list  = new StackPanel();
        // Pairs each command id with its checkbox so the OK handler can rebuild the hidden set
        // from the final check states.
        var boxes = new List<(long Id, CheckBox Cb)>();
        // The current user's id, or 0 when App.Api.Me is null.
        long myId = App.Api.Me?.Id ?? 0;

        // Local helper that appends a bold title and a grey subtitle to the list, used once per
        // group.
        void AddGroupHeader(string title, string sub)
        {
            var header = new StackPanel { Margin = new Thickness(0, 14, 0, 4) };
            header.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                                                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
            header.Children.Add(new TextBlock { Text = sub, FontSize = 11, Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap,
                                                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA5B1")) });
            list.Children.Add(header);
        }

        // Grouping by owner: with myId 7 and owners 0, 7 and 12, the owner-0 and owner-12 commands
        // land in the system group (the 12 appended after the 0s) and only owner-7 goes to mine.
        var natives  = all.Where(q => q.OwnerUserId == 0).ToList();
        var mine     = all.Where(q => q.OwnerUserId == myId).ToList();                    // ★ 只看得到自己的(别人看不到、也删不到)
        natives.AddRange(all.Where(q => q.OwnerUserId != 0 && q.OwnerUserId != myId));    // ★ 别人名下的也算"系统自带"：可藏不可删
        AddGroupHeader("系统自带的（可以藏，不能删）", $"{natives.Count} 条 —— 跟机器人配套；藏起来只是你自己不看见，不影响别人。");

        // Store admins get an extra template-edit button on system commands that carry a form.
        bool isAdmin = App.Api.Me?.IsStoreAdmin ?? false;
        foreach (var n in natives)
        {
            // A command counts as a form when FormJson holds any non-whitespace text.
            bool hasForm = !string.IsNullOrWhiteSpace(n.FormJson);
            // Checked means visible: a box starts unchecked only when its id is already in
            // HiddenQuickIds.
            var cb = new CheckBox { IsChecked = !App.Ui.HiddenQuickIds.Contains(n.Id),
                                    Margin = new Thickness(0, 7, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(cb, "ChkQuick_" + n.Id);
            var panel = new StackPanel();
            // The suffix is appended only for form commands; plain ones show just the label.
            panel.Children.Add(new TextBlock { Text = n.Label + (hasForm ? "　（系统自带 · 可藏不可删）" : ""), FontSize = 13,
                                               Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
            panel.Children.Add(new TextBlock { Text = "→ " + n.BotName + "　" + n.Phrase, FontSize = 11, Margin = new Thickness(0, 2, 0, 0),
                                               Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
            cb.Content = panel;
            boxes.Add((n.Id, cb));
            // Only an admin sees the edit button, and only on a form command; that case needs a
            // horizontal row to hold it beside the checkbox, while every other case adds the
            // checkbox alone.
            if (hasForm && isAdmin)
            {
                var edit = new Button { Content = "✏ 改模板", FontSize = 11.5, Height = 26, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                                        Style = (Style)FindResource("QuickBtn"),
                                        ToolTip = "改这个表单有哪些字段、下拉有哪些选项、拼出来是什么话（改完对全店生效）" };
                AutomationProperties.SetAutomationId(edit, "BtnEditForm_" + n.Id);
                AutomationProperties.SetName(edit, "改模板");
                var editCmd = n;
                edit.Click += (_, _) =>
                {
                    // Closes the manage dialog first, so the editor opens on its own and any
                    // unapplied checkbox changes are discarded.
                    dlg.Close();
                    var all2 = _lastQuickCommands ?? new List<QuickCommandDto>();
                    // Looks the command up by id in the latest fetched list, falling back to the
                    // captured copy when that list is null or lacks the id.
                    var target = all2.FirstOrDefault(x => x.Id == editCmd.Id) ?? editCmd;
                    // Non-builtin commands are edited by id; builtin ones open the template dialog
                    // with their phrase, label and FormJson.
                    _ = !target.Builtin
                        ? OpenEditFormByIdDialogAsync(target.Id)
                        : OpenFormTemplateDialogAsync("【" + target.Phrase + "】表单（对全店生效）", target.Label, target.Phrase, target.FormJson, null, null);
                };
                var rowP = new StackPanel { Orientation = Orientation.Horizontal };
                rowP.Children.Add(cb);
                rowP.Children.Add(edit);
                list.Children.Add(rowP);
            }
            else
            {
                list.Children.Add(cb);
            }
        }

        // ★ 「我自己加的」：能增、能删
        AddGroupHeader("我自己加的（可以藏，也可以删）", "只你自己看得见；删也只删你自己的。");

        // The add button sits at the top of the user's group, above the existing rows.
        var addBtn = new Button { Content = "＋ 新增我自己的", Height = 32, Margin = new Thickness(0, 10, 0, 0),
                                  HorizontalAlignment = HorizontalAlignment.Left, Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(addBtn, "BtnQuickAdd");
        AutomationProperties.SetName(addBtn, "新增我自己的快捷指令");
        addBtn.Click += async (_, _) =>
        {
            // The manage dialog closes only when a command was actually created; cancelling the
            // add dialog returns here with the list unchanged.
            if (await AddMyQuickCommandAsync()) dlg.Close();   // ★ 真加了才关窗 —— 取消就还留在这里挑
        };
        list.Children.Add(addBtn);

        // Placeholder text shown in place of rows when the user owns no commands.
        if (mine.Count == 0)
            list.Children.Add(new TextBlock { Text = "（还没有你自己加的）", FontSize = 11.5, Margin = new Thickness(0, 8, 0, 0),
                                              Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA5B1")) });
        foreach (var q in mine)
        {
            bool hasForm = !string.IsNullOrWhiteSpace(q.FormJson);
            // ★ 带表单模板的 → 多一个「✏ 改模板」；每条后面跟着它自己的删除钮。
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
            // Same visibility rule as the system group: the box starts unchecked when the id is
            // already hidden.
            var mineCb = new CheckBox { IsChecked = !App.Ui.HiddenQuickIds.Contains(q.Id), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(mineCb, "ChkQuick_" + q.Id);
            var minePanel = new StackPanel();
            minePanel.Children.Add(new TextBlock { Text = q.Label + "　（我加的）", FontSize = 13,
                                                   Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
            minePanel.Children.Add(new TextBlock { Text = "→ " + q.BotName + "　" + q.Phrase, FontSize = 11, Margin = new Thickness(0, 2, 0, 0),
                                                   Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
            mineCb.Content = minePanel;
            boxes.Add((q.Id, mineCb));
            // Every own command gets a delete button, placed after the checkbox in its row.
            var del = new Button { Content = "删掉", Height = 26, Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("QuickBtn") };
            AutomationProperties.SetAutomationId(del, "BtnQuickDel_" + q.Id);
            // Id and label copied into locals for the delete handler's confirmation text and API
            // call.
            long delId = q.Id; string delLabel = q.Label;
            // Form commands get an edit button; it is added to the row first, so it appears to the
            // left of the checkbox.
            if (hasForm)
            {
                var edit = new Button { Content = "✏ 改模板", Height = 26, Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("QuickBtn") };
                AutomationProperties.SetAutomationId(edit, "BtnEditForm_" + q.Id);
                AutomationProperties.SetName(edit, "改模板");
                var myFormCmd = q;
                edit.Click += (_, _) =>
                {
                    dlg.Close();
                    // ★ 用当下拉到的那份(_lastQuickCommands)按 id 找出来
                    var all2 = _lastQuickCommands ?? new List<QuickCommandDto>();
                    var cmd = all2.FirstOrDefault(x => x.Id == myFormCmd.Id) ?? myFormCmd;
                    // Own commands always go to the by-id form editor, unlike the builtin branch
                    // of the system group.
                    _ = OpenEditFormByIdDialogAsync(cmd.Id);
                };
                row.Children.Add(edit);
            }
            del.Click += async (_, _) =>
            {
                // Anything other than OK in the confirmation box leaves the command untouched.
                if (MessageBox.Show($"把「{delLabel}」删掉？\n删了以后点不到它了（这是你自己加的，删了就真没了）。",
                        "删自己的快捷指令", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                try
                {
                    // A returned error is shown as a toast and stops the handler, leaving the
                    // dialog open and the hidden set unchanged.
                    var (_, err) = await App.Api.DeleteQuickCommandAsync(delId);
                    if (err != null) { App.Ui.Toast(err); return; }
                    // ★ 删掉的那条隐藏选择也一并摘掉，免得以后同名的冒出来莫名其妙自己隐藏。
                    App.Ui.HiddenQuickIds.Remove(delId);
                    // Order after a successful delete: drop the id from the hidden set, close,
                    // reload the buttons, then save settings with any save exception ignored.
                    dlg.Close();
                    await LoadQuickCommandsAsync();
                    try { App.Ui.Save(); } catch { }
                }
                catch (ApiException ex) { App.Ui.Toast(ex.Message); }
            };
            row.Children.Add(mineCb);
            row.Children.Add(del);
            list.Children.Add(row);
        }

        // Added last to the DockPanel so it takes the middle space between the docked intro and
        // button row.
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        reset.Click += (_, _) =>
        {
            foreach (var b in boxes) b.Cb.IsChecked = true;   // 立刻在界面上全勾——确定再写
        };
        // Cancel only closes the window, since the handlers above are the only places that change
        // HiddenQuickIds.
        cancel.Click += (_, _) => dlg.Close();   // ★ 取消：关窗、没人写过 HiddenQuickIds → 原设置原样
        ok.Click += async (_, _) =>
        {
            // The hidden set is rebuilt from scratch, so ids that have no checkbox in this dialog
            // are dropped from it.
            App.Ui.HiddenQuickIds.Clear();
            foreach (var b in boxes)
                if (b.Cb.IsChecked != true) App.Ui.HiddenQuickIds.Add(b.Id);
            dlg.Close();
            try
            {
                // Settings are saved before the reload, so the reloaded buttons follow the new
                // hidden set.
                App.Ui.Save();
            }
            catch (ApiException ex) { App.Ui.Toast(ex.Message); }
            // Reloads the quick commands after the dialog has closed.
            await LoadQuickCommandsAsync();   // 立刻按新设置换一轮
        };

        dlg.Content = root;
        // ShowDialog blocks until a handler or the user closes the window, so the method returns
        // only after that.
        dlg.ShowDialog();
    }

    // ★ 新增我自己的快捷指令（弹窗）：填「按钮文字」+ 发给【哪个机器人】的「那句话」；真加上了才返回 true。
    private async Task<bool> AddMyQuickCommandAsync()
    {
        // Second modal, opened from the manage dialog's add button; its return value tells that
        // caller whether to close.
        var dlg = new Window
        {
            Title = "新增我自己的快捷指令", Width = 560, Height = 470,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            Background = Brushes.White, ShowInTaskbar = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        var root = new DockPanel { Margin = new Thickness(18) };

        var intro = new StackPanel();
        intro.Children.Add(new TextBlock { Text = "加一条只有你自己看得见的快捷指令", FontSize = 14, FontWeight = FontWeights.SemiBold,
                                           Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
        intro.Children.Add(new TextBlock { Text =
            "点一下它，就会把「那句话」填进输入框（★ 不直接发送，你还能改）。\n" +
            "只有你自己看得见；以后不要了就在「⚙ 管理」里删掉。",
            FontSize = 11.5, Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
        // ★ 两种形态: 普通按钮(点一下就填一句话) / 表单(点一下弹一张表 · 填完自动拼出那句话)
        var rbNormal = new RadioButton { Content = "普通按钮（点一下，把一句话填进输入框）", IsChecked = true, FontSize = 12.5,
                                         GroupName = "addkind" };
        AutomationProperties.SetAutomationId(rbNormal, "RbAddKindNormal");
        var rbForm = new RadioButton { Content = "表单（点一下弹出一张表，能加几十行；填完自动拼好一段话）", FontSize = 12.5,
                                       GroupName = "addkind", Margin = new Thickness(0, 6, 0, 0) };
        AutomationProperties.SetAutomationId(rbForm, "RbAddKindForm");
        intro.Children.Add(new TextBlock { Text = "要加哪一种？", FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6),
                                           Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675")) });
        intro.Children.Add(rbNormal);
        intro.Children.Add(rbForm);
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                      Margin = new Thickness(0, 12, 0, 0) };
        var cancel = new Button { Content = "取消", Width = 84, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
        AutomationProperties.SetAutomationId(cancel, "BtnAddQuickCancel");
        var ok = new Button { Content = "加上去", Width = 110, Height = 34, Style = (Style)FindResource("MainBtn") };
        AutomationProperties.SetAutomationId(ok, "BtnAddQuickOk");
        btnRow.Children.Add(cancel);
        btnRow.Children.Add(ok);
        DockPanel.SetDock(btnRow, Dock.Bottom);
        root.Children.Add(btnRow);

        // Stacked field area that AddField appends to, in call order.
        var form = new StackPanel();

        // Appends a caption, a textbox holding the given value, a grey tip and an optional extra
        // TextBlock restyled to match, then returns the textbox so callers can read it.
        TextBox AddField(string label, string value, string tip, TextBlock? extra = null)
        {
            form.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Margin = new Thickness(0, 10, 0, 4),
                                              Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675")) });
            var tb = new TextBox { Text = value, FontSize = 13.5, Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            form.Children.Add(tb);
            form.Children.Add(new TextBlock { Text = tip, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
                                              Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA5B1")) });
            if (extra != null)
            {
                extra.FontSize = 11;
                extra.Margin = new Thickness(0, 2, 0, 0);
                extra.TextWrapping = TextWrapping.Wrap;
                extra.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5"));
                form.Children.Add(extra);
            }
            return tb;
        }

        // The label textbox has no length check here; the 64-character limit appears only as tip
        // text.
        var tbLabel  = AddField("按钮上写什么（例：📞 我的回访话术）", "", "最多 64 个字符");
        AutomationProperties.SetAutomationId(tbLabel, "TxtAddQuickLabel");
        var lblPhrase = new TextBlock();
        // lblPhrase is passed as the extra block, so RefreshAdds text appears right under the
        // phrase tip.
        var tbPhrase = AddField("点一下要填进输入框的那句话（例：我要回访名单）", "", "最多 512 个字符。★ 这句话得是那个机器人认得的说法", lblPhrase);
        AutomationProperties.SetAutomationId(tbPhrase, "TxtAddQuickPhrase");
        form.Children.Add(new TextBlock { Text = "发给哪个机器人", FontSize = 12.5, Margin = new Thickness(0, 10, 0, 4),
                                          Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675")) });
        // ★ 机器人名单（名 + 别名）：
        //     ① 拉到了 → 下拉选（显示「名 + 别名」）—— 不用记登录名；
        //     ② 没拉到 → 退化成文本框。
        var bots = new List<UserDto>();
        try
        {
            // Only bot accounts from the roster, sorted by Username with ordinal comparison so the
            // order does not depend on culture.
            bots = [.. (await EnsureRosterAsync()).Where(u => u.IsBot).OrderBy(u => u.Username, StringComparer.Ordinal)];
        }
        catch { /* 拿不到 → 走下面的文本框备份 */ }
        ComboBox? cbBot = null;
        TextBox? tbBot = null;
        // With at least one bot the user picks from a drop-down; with none, a free-text login-name
        // box is shown instead.
        if (bots.Count > 0)
        {
            cbBot = new ComboBox { FontSize = 13.5, Height = 32 };
            foreach (var b in bots)
            {
                // Shows the username alone when the display name is blank or equal to it,
                // otherwise e.g. bot1（Helper）.
                var text = string.IsNullOrWhiteSpace(b.DisplayName) || b.DisplayName == b.Username
                    ? b.Username : $"{b.Username}（{b.DisplayName}）";
                // The Tag keeps the bare username, which is what the OK handler sends as botName.
                cbBot.Items.Add(new ComboBoxItem { Content = text, Tag = b.Username });
            }
            // Preselecting the first entry means a drop-down choice is always present when OK is
            // pressed.
            cbBot.SelectedIndex = 0;
            AutomationProperties.SetAutomationId(cbBot, "CmbAddQuickBot");
            AutomationProperties.SetName(cbBot, "发给哪个机器人");
            form.Children.Add(cbBot);
        }
        else
        {
            tbBot = AddField("发给哪个机器人（填机器人的【登录名】，例：xiaoyi）", "",
                             "★ 要填登录名、不是通讯录里显示的昵称。例：xiaoyi / 永州-小忆");
            AutomationProperties.SetAutomationId(tbBot, "TxtAddQuickBot");
        }
        var hint = new TextBlock { Text = "★ 这句话得是那个机器人【认得】的说法 —— 填错了它不会理你（跟手打一样）。",
                          FontSize = 11, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
                          Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) };
        form.Children.Add(hint);
        // Added last to the DockPanel so the form scrolls in the space left between the intro and
        // buttons.
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form });

        // Updates lblPhrase for the chosen kind; called once up front so the text is set before
        // the dialog shows, and again whenever either radio button becomes checked.
        void RefreshAdds()
        {
            if (lblPhrase.Text == "（选了「表单」后，就不用自己填这句话，交给模板自动算）") return;
            bool newMode = !rbForm.IsChecked == true;
            lblPhrase.Text = newMode ? "（选了「表单」后，就不用自己填这句话，交给模板自动算）"
                                     : "（同上，选了「表单」后这句话就自动算了）";
            lblPhrase.Text += "\n" + (newMode ? "★ 手机端「快捷声明」也会多一张与此名一样的小卡片（你机器人的所有人只需让他重新登录一次），拿起手机点一下就弹出来填一遍。"
                                              : "★ 它已经存在过的 → ④ 把它存成【新的一条】（不动系统存储里那份原本的），然后把它作为最新结果提交到服务端，");
        }
        rbNormal.Checked += (_, _) => RefreshAdds();
        rbForm.Checked += (_, _) => RefreshAdds();
        RefreshAdds();

        // Set only after a successful create; read after ShowDialog returns.
        bool created = false;
        cancel.Click += (_, _) => dlg.Close();
        ok.Click += async (_, _) =>
        {
            // The label is trimmed, and an empty result keeps the dialog open with a message.
            string label = tbLabel.Text.Trim();
            if (label == "") { MessageBox.Show(dlg, "按钮上写什么不能是空的。", "还没填完", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // ★ 发给哪个机器人 = 下拉里选的、或（没拉到名单时）文本框里填的登录名
            string botName = (cbBot?.SelectedItem as ComboBoxItem)?.Tag as string
                             ?? (tbBot?.Text.Trim() ?? "");
            if (botName == "") { MessageBox.Show(dlg, "发给哪个机器人不能是空的 —— 填的是那个机器人的【登录名】(账号名),不是通讯录里显示的昵称（昵称 ≠ 账号名）。", "还没填完", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            bool isForm = rbForm.IsChecked == true;   // 表单
            // In form mode the phrase is sent as null, and a FormDef titled with the label and
            // naming the bot goes along instead.
            string? phrase = isForm ? null : tbPhrase.Text.Trim();   // 表单模板的话术留空 → 服务端代填
            var (cmd, err) = await App.Api.CreateQuickCommandAsync(label, phrase, botName, form: isForm ? new FormDef { Title = label, Bot = botName } : null);
            // A server error is shown and the dialog stays open, so the user can correct the input
            // and try again.
            if (err != null) { MessageBox.Show(dlg, err, "没加上", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            created = true;
            dlg.Close();
        };

        dlg.Content = root;
        dlg.ShowDialog();
        // ShowDialog has returned by now, so this reports whether the OK handler got as far as a
        // successful create.
        return created;
    }
}
