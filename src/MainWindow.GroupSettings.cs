/*
 * Holds the state classes for the group settings dialog and its member-row actions, plus helpers
 * for the avatar preview and the store labels. Each small scope class keeps a reference to the
 * shared GroupSettingsScope and forwards its button click to a MainWindow method, passing the
 * settings dialog along. TryFillGroupAvatar resets the image and text parts, then renders the
 * avatar as an image, as colour plus text, or as the default. IsOutOfStore and StoreBadgeOfUserId
 * both classify a user id against the user's own account and the store roster, which is keyed by
 * user id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
    /// <summary>群设置弹窗的状态（ConvSettings_Click 建它）；保存、加人、成员列表的处理都在 MainWindow.GroupSettingsScopes.cs。</summary>
    private sealed partial class GroupSettingsScope
    {
        public MainWindow window = null!;
        public ConversationDto c = null!;
        public Window dlg = null!;
        public Button save = null!;
        public Border statusRow = null!;
        public TextBlock saveStatus = null!;
        public TextBox tbTitle = null!;
        public TextBox tbAnn = null!;
        /// <summary>"" = 群名首字＋自动配色；点「保存」才发给服务端。</summary>
        public string uploadedAvatar = "";
        public StackPanel memberBox = null!;
    }

    /// <summary>「加人进群」勾选窗。</summary>
    private sealed class AddMemberPickerScope
    {
        public GroupSettingsScope settings = null!;
        public Window pick = null!;
        public List<CheckBox> boxes = null!;

        public void OnCancelClick(object sender, RoutedEventArgs e) => pick.Close();

        /// <summary>
        /// The handler passes the picker window, the settings dialog and the checkbox list, so the
        /// helper gets both windows and every box.
        /// </summary>
        public async void OnConfirmClick(object sender, RoutedEventArgs e)
            => await settings.window.AddCheckedMembersAsync(pick, settings.dlg, boxes);
    }

    /// <summary>成员行上的「设为管理员 / 取消管理员」。</summary>
    private sealed class SetAdminScope
    {
        public GroupSettingsScope settings = null!;
        public ConversationMemberDto member = null!;

        /// <summary>
        /// ReloadMembersAsync is passed in as a callback, so ToggleAdminAsync receives a way to
        /// rebuild the member list.
        /// </summary>
        public async void OnSetAdminClick(object sender, RoutedEventArgs e)
            => await settings.window.ToggleAdminAsync(settings.dlg, member, settings.ReloadMembersAsync);
    }

    /// <summary>成员行上的「转让群主」。</summary>
    private sealed class TransferOwnerScope
    {
        public GroupSettingsScope settings = null!;
        public ConversationMemberDto member = null!;

        public async void OnTransferClick(object sender, RoutedEventArgs e)
            => await settings.window.TransferOwnerFromDialogAsync(settings.dlg, member);
    }

    /// <summary>成员行上的「移除 / 退出」。</summary>
    private sealed class RemoveMemberScope
    {
        public GroupSettingsScope settings = null!;
        public ConversationMemberDto member = null!;

        public async void OnRemoveClick(object sender, RoutedEventArgs e)
            => await settings.window.RemoveMemberFromDialogAsync(settings.dlg, member);
    }

    /// <summary>
    /// 群设置里的头像预览：图片 → 拉图；「颜色 + 文字」→ 那个颜色配白字；空 → 群名首字＋自动配色。
    /// </summary>
    private void TryFillGroupAvatar(Border box, Image img, TextBlock text, string avatar, string title)
    {
        var av = (avatar ?? "").Trim();
        // Every visible part is reset first, so no branch below leaves an earlier image, text or
        // colour showing.
        img.Source = null;
        img.Visibility = Visibility.Collapsed;
        text.Visibility = Visibility.Visible;
        text.Foreground = Brushes.White;
        if (IsImageAvatar(av))
        {
            text.Visibility = Visibility.Collapsed;
            box.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF2F6"));
            // LoadAvatarAsync makes the image visible once the bitmap arrives.
            _ = LoadAvatarAsync(av, img, AvatarSignature(_currentConvId, av));
            return;
        }
        if (ParseColorTextAvatar(av) is { } swatch)
        {
            box.Background = new SolidColorBrush(swatch.Item1);
            var shown = AvatarDisplayText(swatch.Item2);
            // An empty text part falls back to the title's first character.
            text.Text = shown.Length > 0 ? shown : TitleInitial(title);
            // The font size is derived from the shown text and the box width.
            text.FontSize = AvatarFontSizeFor(text.Text, box.Width, 30);
            return;
        }
        // When the value is neither an image nor colour plus text, the default brush and the
        // initial both come from the title.
        box.Background = GroupDefaultAvatarBrush(title);
        text.Text = TitleInitial(title);
        text.FontSize = AvatarFontSizeFor(text.Text, box.Width, 30);
    }

    /// <summary>
    /// 跨店成员：不在本店名册里、也不是我自己。名册只给本店的人，所以名册里查不到的都算。
    /// </summary>
    private static bool IsOutOfStore(int userId, UserDto? me, Dictionary<int, UserDto> roster)
        => userId != (me?.Id ?? 0) && !roster.ContainsKey(userId);

    /// <summary>成员名字下面那行小字：本店的人写店名，全局账号写「全局账号」，名册里没有的写「跨店成员」。</summary>
    private string StoreBadgeOfUserId(int userId, UserDto? me, Dictionary<int, UserDto> roster)
    {
        // The user's own account is checked before the roster, so it gets a real badge even when
        // the roster lacks it.
        UserDto? u = me != null && userId == me.Id ? me : roster.TryGetValue(userId, out var r) ? r : null;
        if (u == null) return "跨店成员";
        // StoreId 0 marks a global account. Otherwise a blank store name falls back to 本店.
        if (u.StoreId == 0) return "全局账号";
        return string.IsNullOrWhiteSpace(u.StoreName) ? "本店" : u.StoreName;
    }
}
