/*
 * Builds parts of the main window in code: an off-screen layout pass for the sidebar, a dialog
 * that creates a store account, and the state behind a member or bot profile card.
 * BtnNewAccount_Click builds a NewAccountForm whose Ok_Click validates the login name and name. It
 * then asks for a first password in a separate dialog, calls the API and reloads contacts on
 * success. UserCardState keeps the card's user and avatar container. Choosing an image by click,
 * button or drag all go through PickAdjustAndUploadAsync and then ApplyAvatarAsync.
 */
using System.IO;
using System.Linq; using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // —— 侧栏离屏排版：先量一遍再读每行的分隔线 ——
    private sealed class SidebarLayoutProbe
    {
        /// <summary>
        /// Optional; ForceLayout does nothing while it is null.
        /// </summary>
        public FrameworkElement? Root;
        public List<SidebarItem> Items = null!;

        /// <summary>
        /// Measures and arranges Root at a fixed 1200×760, then updates Root and LstConv, so
        /// ShowsRowLine is read only after a layout pass.
        /// </summary>
        public void ForceLayout(MainWindow owner)
        {
            if (Root == null) return;
            Root.Measure(new System.Windows.Size(1200, 760));
            Root.Arrange(new Rect(0, 0, 1200, 760));
            Root.UpdateLayout();
            owner.LstConv.UpdateLayout();
        }

        /// <summary>
        /// Items must be assigned first; i is not range-checked, so an index outside Items throws.
        /// </summary>
        public bool ShowsRowLine(int i) => Items[i].ShowRowLine;
    }

    // —— 新建账号对话框：登录名 + 姓名 ——
    private sealed class NewAccountForm
    {
        public StackPanel Panel = null!;
        public MainWindow Owner = null!;
        public Window Dialog = null!;
        public System.Windows.Controls.TextBox TbUser = null!;
        public System.Windows.Controls.TextBox TbName = null!;
        public TextBlock Error = null!;

        /// <summary>
        /// Adds a caption and then a box to Panel, so each call stacks a field below the previous
        /// ones. The label also becomes the box's accessible name. Owner must already be set,
        /// because the caption brush is looked up on it.
        /// </summary>
        public System.Windows.Controls.TextBox AddField(string label, string automationId)
        {
            Panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                Margin = new Thickness(0, 14, 0, 4),
                Foreground = (System.Windows.Media.Brush)Owner.FindResource("TextMain"),
            });
            var box = new System.Windows.Controls.TextBox { Height = 30, FontSize = 13.5, Padding = new Thickness(7, 3, 7, 3) };
            AutomationProperties.SetAutomationId(box, automationId);
            AutomationProperties.SetName(box, label);
            Panel.Children.Add(box);
            return box;
        }

        public void Cancel_Click(object sender, RoutedEventArgs e) => Dialog.DialogResult = false;

        /// <summary>
        /// Checks run in order, and the first failure writes Error and leaves the dialog open.
        /// Example: login "a" with an empty name reports only the login length. Only when every
        /// check passes does setting DialogResult close the dialog.
        /// </summary>
        public void Ok_Click(object sender, RoutedEventArgs e)
        {
            string user = TbUser.Text.Trim();
            string name = TbName.Text.Trim();
            if (user.Length < 2 || user.Length > 64) { Error.Text = "登录名要 2~64 个字符。"; return; }
            if (name.Length == 0) { Error.Text = "请填姓名。"; return; }
            if (name.Length > 64) { Error.Text = "姓名太长了（最多 64 字）。"; return; }
            Dialog.DialogResult = true;
        }
    }

    /// <summary>通讯录「新建账号」（门店管理员）：登录名 + 姓名，再像重置密码那样问第一个密码，建在正在看的门店。</summary>
    private async void BtnNewAccount_Click(object sender, RoutedEventArgs e)
    {
        // Owner is set here because AddField reads resources through it.
        var f = new NewAccountForm { Owner = this, Panel = new StackPanel { Margin = new Thickness(18) } };
        f.Dialog = new Window { Title = "新建账号", Width = 400, SizeToContent = SizeToContent.Height, Owner = this, Content = f.Panel,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                                Background = (System.Windows.Media.Brush)FindResource("CardBg") };
        f.TbUser = f.AddField("登录名", "TxtNewAccountUser");
        f.TbName = f.AddField("姓名", "TxtNewAccountName");
        // Added after both fields, so messages show below them and above the buttons.
        f.Panel.Children.Add(f.Error = new TextBlock { Margin = new Thickness(0, 10, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)) });
        // IsDefault makes Enter run Ok_Click, so validation also applies to keyboard submission.
        var ok = new Button { Content = "下一步", MinWidth = 76, Height = 30, Margin = new Thickness(0, 14, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 76, Height = 30, Margin = new Thickness(0, 14, 0, 0) };
        ok.Click += f.Ok_Click;
        cancel.Click += f.Cancel_Click;
        f.Panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Children = { ok, cancel } });
        // Cancel, closing the window and failed validation all stop here. Only a passing Ok_Click
        // yields true.
        if (f.Dialog.ShowDialog() != true) return;
        // Re-trimmed the same way Ok_Click did, so the values sent match what was validated.
        string user = f.TbUser.Text.Trim(), name = f.TbName.Text.Trim();
        var pwd = UiDialogs.InputText(this, $"给「{name}」设第一个登录密码", "密码（至少 4 位）：", isPassword: true, okText: "建账号");
        // null means the password dialog was dismissed. A password shorter than 4 is rejected
        // before any API call.
        if (pwd == null) return;
        if (pwd.Length < 4) { UiDialogs.Info(this, "新建失败", "密码至少 4 位"); return; }
        // The account is created in _viewStoreId, the store being viewed, with an empty collection
        // as the fourth argument.
        var r = await App.Api.CreateStoreMemberAsync(user, name, pwd, [], _viewStoreId);
        // The server message wins. On failure with no message, the body is empty.
        UiDialogs.Info(this, r.Success ? "建好了" : "新建失败", r.Message ?? (r.Success ? $"「{name}」的账号建好了，请把登录名和密码告诉他。" : ""));
        if (r.Success) await LoadContactsAsync();
    }

    // —— 成员/机器人资料卡：私聊、重置密码、换头像、申请私聊机器人 ——
    private sealed partial class UserCardState
    {
        public MainWindow Owner = null!;
        public UserDto User = null!;
        public Border AvatarBox = null!;
        public TextBlock NameTitle = null!;

        public async void OpenChat_Click(object sender, RoutedEventArgs e) => await Owner.OpenDirectChatAsync(User);

        public async void ResetPassword_Click(object sender, RoutedEventArgs e) => await Owner.ResetMemberPasswordAsync(User);

        /// <summary>
        /// Shows an Image when the avatar is an image and a text glyph otherwise. The Image is
        /// placed in AvatarBox before its source loads.
        /// </summary>
        public async Task RefreshAvatarAsync()
        {
            if (MainWindow.IsImageAvatar(User.Avatar))
            {
                var img = new System.Windows.Controls.Image { Width = 72, Height = 72, Stretch = Stretch.UniformToFill };
                AvatarBox.Child = img;
                await Owner.LoadAvatarAsync(User.Avatar, img, MainWindow.AvatarSignature(User.Id, User.Avatar));
            }
            else
            {
                AvatarBox.Child = new TextBlock
                {
                    Text = MainWindow.AvatarTextOf(User),
                    FontSize = 30,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Microsoft YaHei UI"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
            }
        }

        public async Task PickAvatarAsync()
        {
            var path = await Owner.PickAdjustAndUploadAsync(Window.GetWindow(Owner), "选一张图当这个机器人的头像", null);
            if (path == null) return;
            await ApplyAvatarAsync(path);
        }

        public async Task UploadDroppedAvatarAsync(string file)
        {
            // Lowercasing makes the check case-insensitive, so "PHOTO.JPG" passes. Other files get
            // a message and no upload.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp"))
            {
                System.Windows.MessageBox.Show("这不是图片文件，换一张（png / jpg / gif / bmp / webp）", "未名云·枢");
                return;
            }
            // The dropped file is passed as the third argument, where PickAvatarAsync passes null.
            var path = await Owner.PickAdjustAndUploadAsync(Window.GetWindow(Owner), "调整这张拖进来的图", file);
            // null means nothing was uploaded, so the avatar stays unchanged.
            if (path == null) return;
            await ApplyAvatarAsync(path);
        }

        public async void Avatar_MouseDown(object sender, MouseButtonEventArgs e) => await PickAvatarAsync();

        public async void Avatar_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Ignores drops that are not files. Only the first of several files is used.
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files.Length != 0) await UploadDroppedAvatarAsync(files[0]);
        }

        public async void PickAvatar_Click(object sender, RoutedEventArgs e) => await PickAvatarAsync();

        public async void RequestBotDm_Click(object sender, RoutedEventArgs e)
        {
            // Passes null as the second argument and shows the server message, falling back to a
            // success or failure text.
            var res = await App.Api.RequestBotDmAsync(User.Id, null);
            System.Windows.MessageBox.Show(res.Message ?? (res.Success ? "申请已提交" : "没提交成"), "未名云·枢");
        }
    }
}
