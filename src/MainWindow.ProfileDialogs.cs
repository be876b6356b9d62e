/*
 * Handles profile edits for the chat window: saving, clearing or pasting another user's avatar by
 * id, renaming that user, and the user's own profile dialog with avatar picking, presets, account
 * switching and logout. The handler classes get the window, dialog and control references through
 * public fields, and these must be set before any event fires. Each save goes through App.Api and
 * writes the server message, or a fallback message, to the status bar. On success, the local user
 * object is updated and the contact list reloads; the user's own avatar also reloads the
 * conversation list.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client;

/// <summary>
/// 聊天主窗口：头像 / 改名 / Ctrl+V 贴图。
/// </summary>
public partial class MainWindow : Window
{
    private sealed partial class ProfileEditState
    {
        /// <summary>
        /// On failure, a message box is shown and u is left unchanged, with no list reload.
        /// </summary>
        internal async Task SaveAvatarAsync(string v)
        {
            var r = await App.Api.SetAvatarAsync(u.Id, v);
            owner.LblStatusBar.Text = r.Message ?? (r.Success ? "头像已保存" : "没保存成");
            if (!r.Success)
            {
                MessageBox.Show(r.Message ?? "没保存成", "未名云·枢");
                return;
            }

            // A blank value clears the avatar to null, and any other value is trimmed, so " a.png
            // " is stored as "a.png". A non-empty avatar returned by the server then replaces it.
            u.Avatar = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            if (r.Data != null && !string.IsNullOrWhiteSpace(r.Data.Avatar))
                u.Avatar = r.Data.Avatar;

            // Contacts reload before the onAvatarSaved callback runs, so the callback sees the
            // refreshed list.
            await owner.LoadContactsAsync();
            await onAvatarSaved();
        }
    }

    /// <summary>
    /// Shared by the avatar text box, its buttons and the name box. savedText holds the last value
    /// sent, so repeated Enter presses or clicks skip a request for the same text.
    /// </summary>
    private sealed class AvatarNameEditor
    {
        public TextBox tb;
        public string savedText;
        public TextBox tbName;
        public ProfileEditState Profile;

        internal async Task SaveAvatarTextAsync()
        {
            string v = (tb.Text ?? "").Trim();
            // Empty text never clears the avatar here; clearing goes only through
            // OnClearAvatarClick.
            if (v.Length == 0)
                return;
            if (v == savedText)
                return;
            await Profile.SaveAvatarAsync(v);
            savedText = v;
        }

        internal async void OnSaveAvatarClick(object sender, RoutedEventArgs e)
        {
            await SaveAvatarTextAsync();
        }

        internal async void OnAvatarKeyDown(object sender, KeyEventArgs ke)
        {
            if (ke.Key == Key.Enter)
            {
                // Marked handled so the Enter press goes no further once the save starts.
                ke.Handled = true;
                await SaveAvatarTextAsync();
            }
        }

        internal async void OnAvatarPreviewKeyDown(object sender, KeyEventArgs ke)
        {
            // Only Ctrl+V with an image on the clipboard is taken over. Any other key, including a
            // plain text paste, is left to the text box because Handled stays false.
            if (ke.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0 || !Clipboard.ContainsImage())
                return;

            // Set before the first await, so the text box does not also paste.
            ke.Handled = true;
            string path = ClipboardImageToTempPng();
            if (path == null)
                return;

            string url = await Profile.owner.PickAdjustAndUploadAsync(Window.GetWindow(Profile.owner), "调整粘贴进来的图", path);
            if (url == null)
                return;

            await Profile.SaveAvatarAsync(url);
            // The avatar is now an uploaded URL, not typed text, so the box and savedText are
            // reset to empty.
            tb.Text = "";
            savedText = "";
        }

        internal async void OnClearAvatarClick(object sender, RoutedEventArgs e)
        {
            tb.Text = "";
            savedText = "";
            // The empty string reaches SaveAvatarAsync, which turns it into a null avatar.
            await Profile.SaveAvatarAsync("");
        }

        internal async void OnSaveNameClick(object sender, RoutedEventArgs e)
        {
            // The name is sent as typed. The user object, box and title all take the server's
            // returned DisplayName instead.
            var r = await App.Api.SetDisplayNameAsync(Profile.u.Id, tbName.Text);
            Profile.owner.LblStatusBar.Text = r.Message ?? (r.Success ? "名字已保存" : "没保存成");
            // A success without Data changes nothing locally.
            if (!r.Success || r.Data == null)
                return;

            Profile.u.DisplayName = r.Data.DisplayName;
            tbName.Text = r.Data.DisplayName;
            Profile.nameTitle.Text = r.Data.DisplayName;
            await Profile.owner.LoadContactsAsync();
        }
    }

    private sealed class SelfProfileDialog
    {
        public MainWindow owner;
        public ContentControl avatarSlot;
        public UserDto me;
        public Window dlg;

        /// <summary>
        /// Also called directly with a null event after a save. A value that is not an image, or a
        /// bitmap that fails to load, leaves the brush null, so the visual falls back to the value
        /// and the first character of the display name.
        /// </summary>
        internal async void OnRefreshAvatar(object sender, MouseButtonEventArgs e)
        {
            string value = SelfAvatarValue();
            ImageBrush brush = null;
            if (IsImageAvatar(value))
            {
                var bmp = await owner.LoadAvatarBitmapAsync(value, SelfAvatarSignature(value));
                if (bmp != null)
                    brush = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            }
            avatarSlot.Content = SelfAvatarVisual(76d, 16d, brush, value, FirstChar(me?.DisplayName ?? "?"), 32d);
        }

        internal async Task SaveMyAvatarAsync(string v)
        {
            owner.LblStatusBar.Text = "正在保存头像…";
            var r = await App.Api.SetMyAvatarAsync(v);
            owner.LblStatusBar.Text = r.Message ?? (r.Success ? "头像已保存" : "没保存成");
            if (!r.Success)
            {
                MessageBox.Show(dlg, r.Message ?? "没保存成", "未名云·枢");
                return;
            }

            // The self avatar is applied before the contact and conversation lists reload. The
            // dialog stays open, so its own avatar slot is redrawn too.
            await owner.ApplySelfAvatarAsync();
            // OnRefreshAvatar is async void, so the slot may finish redrawing while the lists are
            // still reloading.
            OnRefreshAvatar(avatarSlot, null);
            await owner.LoadContactsAsync();
            await owner.LoadConversationsAsync();
        }

        internal async Task PickAvatarAsync()
        {
            string url = await owner.PickAdjustAndUploadAsync(dlg, "选一张图当我的头像", null);
            if (url == null)
                return;
            await SaveMyAvatarAsync(url);
        }

        internal async void OnPickAvatarClick(object sender, RoutedEventArgs e)
        {
            await PickAvatarAsync();
        }

        internal async void OnAvatarSlotClick(object sender, MouseButtonEventArgs e)
        {
            await PickAvatarAsync();
        }

        internal async void OnClearAvatarClick(object sender, RoutedEventArgs e)
        {
            await SaveMyAvatarAsync("");
        }

        internal void OnSwitchAccountClick(object sender, RoutedEventArgs e)
        {
            // The dialog is closed before the account switch starts.
            dlg.Close();
            owner.SwitchAccount();
        }

        internal async void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            dlg.Close();
            // As in LogoutAsync: found before Api.LogoutAsync sets Me to null; only its token is cleared.
            var account = Services.AccountStore.Shared.Accounts.FirstOrDefault(a => a.Key == MeKey(App.Api.BaseUrl, App.Api.Me?.Username ?? ""));
            // Errors from the server logout and from stopping chat are swallowed, so the token
            // clearing and the move to the login window still happen.
            try
            {
                await App.Api.LogoutAsync();
            }
            catch
            {
            }
            try
            {
                await App.Chat.StopAsync();
            }
            catch
            {
            }

            if (account != null)
            {
                // Only the token and its expiry are cleared; the saved account entry stays in the
                // store.
                account.Token = "";
                account.TokenExpiresAt = default;
                Services.AccountStore.Shared.Save();
            }
            owner._reallyExit = true;
            var login = new LoginWindow();
            // The login window becomes the application's main window before the chat window
            // closes.
            Application.Current.MainWindow = login;
            login.Show();
            owner.Close();
        }

        internal async void OnBotDmGrantsClick(object sender, RoutedEventArgs e)
        {
            dlg.Close();
            owner.OpenBotDmRequests();
        }
    }

    /// <summary>
    /// One instance per preset button. Its Value is saved unchanged as the user's own avatar.
    /// </summary>
    private sealed class PresetAvatarChoice
    {
        public string Value;
        public SelfProfileDialog Dialog;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await Dialog.SaveMyAvatarAsync(Value);
        }
    }

    private sealed partial class ListDialogState
    {
        public StackPanel list;
        public MainWindow owner;
        public Window dlg;
    }
}
