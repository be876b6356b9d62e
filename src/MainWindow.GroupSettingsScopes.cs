/*
 * Holds the click handlers and refresh methods for the group-settings dialog and its avatar
 * editor. GroupSettingsScope saves the title, avatar and announcement through the API, rebuilds
 * the member list with per-member action buttons, and opens a modal picker for adding colleagues.
 * For each member button and for the picker it creates a small scope object that points back to
 * these settings, so each handler knows which member or dialog it acts on. GroupAvatarEditorScope
 * keeps the avatar editor's state in public fields: auto or chosen colour and two text lines. Its
 * handlers change that state and then call RefreshSwatches and RefreshPreview to redraw the
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    private sealed partial class GroupSettingsScope
    {
        internal async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Disables the button before the first await so a second click can't start another
            // save while this one is pending. Every failure path below turns it back on and
            // restores the saved content.
            save.IsEnabled = false;
            object? originalContent = save.Content;
            save.Content = "保存中…";
            statusRow.Visibility = Visibility.Visible;
            saveStatus.Visibility = Visibility.Visible;
            saveStatus.Text = "正在保存…";
            saveStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675"));
            try
            {
                // Sends the raw text box values, but the local copy in c is trimmed later. Both
                // failure shapes end the same way: an envelope with Success false, or a thrown
                // exception caught below.
                ApiEnvelope<ConversationDto> result = await App.Api.UpdateConversationAsync(window._currentConvId, tbTitle.Text, uploadedAvatar, tbAnn.Text);
                if (!result.Success)
                {
                    // ConvSaveFailText builds the dialog text from the server message. The inline
                    // status line shows the raw message, or a fallback when the message is blank.
                    string failText = ConvSaveFailText(result.Message);
                    saveStatus.Text = "✗ 没保存上：" + (string.IsNullOrWhiteSpace(result.Message) ? "服务端没说原因" : result.Message);
                    saveStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0392B"));
                    System.Windows.MessageBox.Show(dlg, failText, "没保存上", MessageBoxButton.OK, MessageBoxImage.Warning);
                    save.IsEnabled = true;
                    save.Content = originalContent;
                    return;
                }
                saveStatus.Text = "✓ 已保存";
                saveStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#157A45"));
                // Keeps the dialog open briefly so the success status can be seen before it
                // closes.
                await Task.Delay(600);
                dlg.Close();
                // Reloads the conversation list from the server, then re-renders it. If the search
                // box has text, the rows are filtered with the same trimmed, case-insensitive
                // title match; otherwise every conversation is shown.
                await window.LoadConversationsAsync();
                IEnumerable<ConversationDto> renderList = (window.TxtSearch != null && !string.IsNullOrWhiteSpace(window.TxtSearch.Text))
                    ? window._allConvs.Where((ConversationDto x) => x.Title.Contains(window.TxtSearch.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    : window._allConvs;
                window.RenderConvRows(renderList);
                // Updates the open conversation object and the chat header in place with the
                // trimmed values, so they change without reopening the chat.
                c.Title = tbTitle.Text.Trim();
                c.Avatar = uploadedAvatar;
                c.Announcement = tbAnn.Text.Trim();
                SetRich(window.LblConvTitle, c.Title);
                window.SetHeadAvatar(c);
                window.UpdateMembersEntry(c);
                window.ShowAnnouncement(c.Announcement);   // v0.17：保存后立刻给右栏公告块
                // Recomputes the signature from the list just loaded, so it matches what is now on
                // screen.
                window._convSignature = SignatureOf(window._allConvs);
                window.LblStatusBar.Text = "群设置已保存（左边列表的头像也跟着更新了）";
            }
            catch (Exception ex)
            {
                // Catches everything, because an async void handler has no caller to pass an
                // exception to. The button is restored here just as in the failure branch.
                saveStatus.Text = "✗ 没保存上：" + ex.Message;
                saveStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0392B"));
                System.Windows.MessageBox.Show(dlg, "没保存上：\n\n" + ex.Message, "没保存上", MessageBoxButton.OK, MessageBoxImage.Warning);
                save.IsEnabled = true;
                save.Content = originalContent;
            }
        }

        internal async void OnAddMembersClick(object sender, RoutedEventArgs e)
        {
            // The picker scope holds the picker window and its checkboxes, so its confirm and
            // cancel handlers can read the choices after this method returns.
            AddMemberPickerScope picker = new AddMemberPickerScope();
            picker.settings = this;
            ApiEnvelope<List<UserDto>> result = await App.Api.GetUsersAsync(window._viewStoreId);
            if (!result.Success || result.Data == null)
            {
                System.Windows.MessageBox.Show(dlg, "拉同事列表失败");
                return;
            }
            // Leaves out users whose display name is already in the group's member names, so the
            // match is by name, not by id.
            List<UserDto> candidates = result.Data.Where((UserDto u) => !c.MemberNames.Contains(u.DisplayName)).ToList();
            if (candidates.Count == 0)
            {
                System.Windows.MessageBox.Show(dlg, "没有可以加的人了", "未名云·枢");
                return;
            }
            picker.pick = new Window
            {
                Title = "加人进群",
                Width = 360.0,
                Height = 460.0,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = dlg,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White,
                ShowInTaskbar = false,
                FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei")
            };
            // The button row is docked to the bottom and added before the list. The DockPanel's
            // last child fills the remaining space, so the list takes the rest of the height.
            DockPanel dockPanel = new DockPanel
            {
                Margin = new Thickness(16.0)
            };
            ListBox listBox = new ListBox
            {
                FontSize = 13.0
            };
            picker.boxes = new List<CheckBox>();
            foreach (UserDto item in candidates)
            {
                // Each checkbox keeps its UserDto in Tag, so the confirm handler can get the
                // selected users back from picker.boxes.
                CheckBox checkBox = new CheckBox
                {
                    Content = (item.IsBot ? (item.DisplayName + "　[机器人]") : item.DisplayName),
                    Tag = item,
                    FontSize = 13.0,
                    Margin = new Thickness(6.0, 5.0, 6.0, 5.0)
                };
                picker.boxes.Add(checkBox);
                listBox.Items.Add(checkBox);
            }
            StackPanel stackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            };
            Button cancelBtn = new Button
            {
                Content = "取消",
                Width = 76.0,
                Height = 30.0,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                Style = (Style)window.FindResource("QuickBtn")
            };
            Button confirmBtn = new Button
            {
                Content = "加进去",
                Width = 90.0,
                Height = 30.0,
                Style = (Style)window.FindResource("MainBtn")
            };
            stackPanel.Children.Add(cancelBtn);
            stackPanel.Children.Add(confirmBtn);
            DockPanel.SetDock(stackPanel, Dock.Bottom);
            dockPanel.Children.Add(stackPanel);
            dockPanel.Children.Add(listBox);
            cancelBtn.Click += picker.OnCancelClick;
            confirmBtn.Click += picker.OnConfirmClick;
            picker.pick.Content = dockPanel;
            // ShowDialog blocks until the picker closes, and the picker is owned by the settings
            // dialog.
            picker.pick.ShowDialog();
        }

        internal async Task ReloadMembersAsync()
        {
            // Clears the box first, so the old rows are gone even if loading fails.
            memberBox.Children.Clear();
            // Loads the roster before any rows are built, because the store badge and the
            // out-of-store check read window._rosterById.
            await window.EnsureRosterAsync(false);
            ApiEnvelope<List<ConversationMemberDto>> result = await App.Api.GetMembersAsync(window._currentConvId);
            if (!result.Success || result.Data == null)
            {
                // On failure the box shows only the server message, or a fallback when it is null.
                memberBox.Children.Add(new TextBlock
                {
                    Text = result.Message ?? "拉成员失败",
                    FontSize = 12.0,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B4232A"))
                });
                return;
            }
            foreach (ConversationMemberDto mem in result.Data)
            {
                StackPanel stackPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
                };
                // Out-of-store members get their badge in a warning colour, with OutOfStoreTip as
                // a tooltip.
                bool isOutOfStore = IsOutOfStore(mem.UserId, App.Api.Me, window._rosterById);
                StackPanel nameCol = new StackPanel
                {
                    Width = 180.0,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                nameCol.Children.Add(new TextBlock
                {
                    Text = (mem.IsBot ? "🤖 " : "") + mem.DisplayName,
                    FontSize = 13.0,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                nameCol.Children.Add(new TextBlock
                {
                    Text = window.StoreBadgeOfUserId(mem.UserId, App.Api.Me, window._rosterById),
                    FontSize = 10.5,
                    Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isOutOfStore ? "#B4232A" : "#8B97A5")),
                    ToolTip = (isOutOfStore ? OutOfStoreTip : null)
                });
                stackPanel.Children.Add(nameCol);
                // Role wins over the bot flag. For example, a bot whose role is "admin" shows the
                // admin label, and only a bot with some other role shows the bot label.
                string roleText = ((mem.Role == "owner") ? "群主" : ((mem.Role == "admin") ? "管理员" : (mem.IsBot ? "机器人" : "成员")));
                stackPanel.Children.Add(new TextBlock
                {
                    Text = roleText,
                    FontSize = 11.5,
                    Width = 52.0,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString((mem.Role == "owner") ? "#B4690E" : ((mem.Role == "admin") ? "#2F7D5B" : "#8B97A5")))
                });
                // Only the owner sees the admin and transfer buttons, and only on human members
                // who are not the owner. An admin's button reads as removing the admin role.
                if (c.MyRole == "owner" && !mem.IsBot && mem.Role != "owner")
                {
                    // A new scope for each button keeps this row's member, so the shared handler
                    // method acts on the right person.
                    SetAdminScope adminScope = new SetAdminScope();
                    adminScope.settings = this;
                    Button adminBtn = new Button
                    {
                        Content = ((mem.Role == "admin") ? "取消管理员" : "设为管理员"),
                        Width = 92.0,
                        Height = 26.0,
                        FontSize = 11.5,
                        Style = (Style)window.FindResource("QuickBtn"),
                        Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
                    };
                    adminScope.member = mem;
                    adminBtn.Click += adminScope.OnSetAdminClick;
                    stackPanel.Children.Add(adminBtn);
                }
                if (c.MyRole == "owner" && !mem.IsBot && mem.Role != "owner")
                {
                    TransferOwnerScope transferScope = new TransferOwnerScope();
                    transferScope.settings = this;
                    Button transferBtn = new Button
                    {
                        Content = "转让群主",
                        Width = 80,
                        Height = 26.0,
                        FontSize = 11.5,
                        Style = (Style)window.FindResource("QuickBtn"),
                        Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
                    };
                    transferScope.member = mem;
                    transferBtn.Click += transferScope.OnTransferClick;
                    stackPanel.Children.Add(transferBtn);
                }
                // The server's CanRemove flag decides whether this button exists, but the owner's
                // own row never gets one. The label changes to a leave-group text when the row is
                // the current user.
                if (mem.CanRemove && mem.Role != "owner")
                {
                    RemoveMemberScope removeScope = new RemoveMemberScope();
                    removeScope.settings = this;
                    Button removeBtn = new Button
                    {
                        Content = (mem.IsBot ? "移除机器人" : ((mem.UserId == App.Api.Me?.Id) ? "退出" : "移除")),
                        Width = (mem.IsBot ? 84.0 : 56.0),
                        Height = 26.0,
                        FontSize = 11.5,
                        Style = (Style)window.FindResource("QuickBtn")
                    };
                    removeScope.member = mem;
                    removeBtn.Click += removeScope.OnRemoveClick;
                    stackPanel.Children.Add(removeBtn);
                }
                memberBox.Children.Add(stackPanel);
            }
        }
    }

    private sealed partial class GroupAvatarEditorScope
    {
        /// <summary>
        /// Preview square whose background RefreshPreview repaints.
        /// </summary>
        public Border preview = null!;

        /// <summary>
        /// When true, the preview uses the brush derived from the group title, not chosenColor.
        /// </summary>
        public bool autoMode;

        /// <summary>
        /// Last colour picked from the swatches. Auto mode leaves it unchanged.
        /// </summary>
        public Color chosenColor;

        /// <summary>
        /// Last accepted text of the first line. ClampLine writes it and restores it when input
        /// goes over the limit.
        /// </summary>
        public string? line1;

        public string? line2;

        public TextBlock previewText = null!;

        /// <summary>
        /// Contains the colour swatches plus the auto button, which is marked with the "AUTO" tag.
        /// </summary>
        public List<Button> swatchButtons = null!;

        public TextBlock hintText = null!;

        public TextBox tb1 = null!;

        public TextBox tb2 = null!;

        public Window dlg = null!;

        public Button ok = null!;

        public GroupSettingsScope settings = null!;

        /// <summary>每次类型变化后调一次，把预览方块刷成当前这套配置的样子。</summary>
        public void RefreshPreview()
        {
            // Text choice: an empty first line shows the title's initial and ignores any second
            // line. An empty second line shows just the truncated first line. Otherwise both
            // truncated lines are joined with a newline.
            preview.Background = (autoMode ? GroupDefaultAvatarBrush(settings.c.Title) : new SolidColorBrush(chosenColor));
            string first = (line1 ?? "").Trim();
            string second = (line2 ?? "").Trim();
            string avatarText = ((first.Length == 0) ? TitleInitial(settings.c.Title) : ((second.Length == 0) ? TruncateAvatarLine(first, AvatarLine1MaxUnits) : (TruncateAvatarLine(first, AvatarLine1MaxUnits) + "\n" + TruncateAvatarLine(second, AvatarLineMaxUnits))));
            previewText.Text = avatarText;
            // Font size comes from the final text, so a two-line or wider label can get a
            // different size than a single initial.
            previewText.FontSize = AvatarFontSizeFor(avatarText, 64.0, 24.0);
        }

        /// <summary>色块高亮：最后选着了哪个就格色描边（「自动判断」按钮也算上）。</summary>
        public void RefreshSwatches()
        {
            foreach (Button swatchButton in swatchButtons)
            {
                // Buttons with no string Tag are never highlighted.
                string? tag = swatchButton.Tag as string;
                // A colour swatch counts as chosen only outside auto mode, matched by comparing
                // its solid background's colour string with chosenColor.
                bool isChosen = tag != null && !autoMode && !string.Equals(tag, "AUTO") && string.Equals(((SolidColorBrush)swatchButton.Background).Color.ToString(), chosenColor.ToString());
                bool isAutoButton = tag != null && tag == "AUTO";
                // The highlighted button gets the Accent resource brush and a 2-pixel border; all
                // others get a neutral 1-pixel border.
                swatchButton.BorderBrush = ((isAutoButton && autoMode) || isChosen) ? (Brush)settings.window.FindResource("Accent") : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C9C2B6"));
                swatchButton.BorderThickness = new Thickness((isAutoButton && autoMode) || isChosen ? 2 : 1);
            }
        }

        public void OnAutoClick(object sender, RoutedEventArgs e)
        {
            autoMode = true;
            RefreshSwatches();
            RefreshPreview();
        }

        public void ShowHint(string s)
        {
            hintText.Text = s;
            hintText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Accepts the box text into field if it fits within maxUnits. The 0.001 margin allows for
        /// floating-point error in the unit sum.
        /// </summary>
        public void ClampLine(TextBox tb, ref string? field, double maxUnits, bool isFirst)
        {
            if (AvatarTextUnits(tb.Text) <= maxUnits + 0.001)
            {
                field = tb.Text;
                return;
            }
            // Otherwise it rolls back to the last accepted text. Setting tb.Text raises
            // TextChanged again, and that nested call sees text that fits, so it stores it and
            // returns.
            int caretIndex = tb.CaretIndex;
            tb.Text = field;
            // Moves the caret back one step from where it was, kept inside 0 and the restored
            // length. Example: accepted text has length 4, typing at caret 4 makes it 5, the
            // rollback restores length 4 and the caret goes to 4.
            tb.CaretIndex = Math.Min(field!.Length, Math.Max(0, caretIndex - 1));
            ShowHint((isFirst ? "第一行" : "第二行") + "最多 4 个字（英文/数字按半个算），再多头像上就画不下了 —— 到上限就打不进去。");
        }

        public void OnLine1Changed(object sender, TextChangedEventArgs e)
        {
            // The first line is checked against AvatarLine1MaxUnits and the second against
            // AvatarLineMaxUnits. Both handlers redraw the preview after every change.
            ClampLine(tb1, ref line1, AvatarLine1MaxUnits, isFirst: true);
            RefreshPreview();
        }

        public void OnLine2Changed(object sender, TextChangedEventArgs e)
        {
            ClampLine(tb2, ref line2, AvatarLineMaxUnits, isFirst: false);
            RefreshPreview();
        }

        /// <summary>回车：第一行按了 Enter 直接跳到第二行。</summary>
        public void OnLine1KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            // Marks Enter as handled so the key is not processed further. Focus then moves to the
            // second line with the caret at its end.
            e.Handled = true;
            tb2.Focus();
            tb2.CaretIndex = tb2.Text.Length;
        }

        public void OnLine2KeyDown(object sender, KeyEventArgs e)
        {
            // 第二行已经顶格：Enter 不会真的换出第三行；给一个提示让用户知道为什么没动。
            if (e.Key != Key.Return)
            {
                return;
            }
            e.Handled = true;
            ShowHint("头像最多两行，已经到第二行了（再按 Enter 不会加第三行）。");
        }

        public void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Closes the editor without calling anything in settings.
            dlg.Close();
        }
    }
}
