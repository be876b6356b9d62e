using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

// 账号弹层的配色，弹层的开关，以及换账号时要做的几件事：清掉上一个账号的数据、令牌不能用就回登录页、拉门店。
public partial class MainWindow
{
    private static readonly Color AccTextMain = (Color)ColorConverter.ConvertFromString("#22303C");
    private static readonly Color AccTextDim = (Color)ColorConverter.ConvertFromString("#8B97A5");
    private static readonly Color AccGreen = (Color)ColorConverter.ConvertFromString("#2E9E6B");
    private static readonly Color AccHairLine = (Color)ColorConverter.ConvertFromString("#E3E8EE");

    private void CloseAccountOverlay() => AccountOverlay.Visibility = Visibility.Collapsed;

    /// <summary>「我的资料」里点「切换账号」：打开账号弹层，在里面点要切的那个账号。</summary>
    private void SwitchAccount()
    {
        BuildAccountOverlay();
        AccountOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>要切的账号令牌没有了 / 不能用了：带着原因回登录页（服务器和名字都填好），和自动登录失败时一样。</summary>
    private void BackToLoginBecauseExpired(string who, string reason)
    {
        CloseAccountOverlay();
        _reallyExit = true;          // 换登录页不关服务 / 不问"最小化还是退出"
        var notice = "「" + who + "」的登录已经不能用了（" + reason + "）。重新输一次密码就能继续用，其它账号不受影响。";
        var login = new LoginWindow(true, App.Api.BaseUrl, who, notice);
        System.Windows.Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>同一个窗口换号：上一个账号的会话、消息、名册、草稿、已提交卡片都清掉，界面回到"还没选会话"。</summary>
    private void ResetForNewAccount(UserDto me)
    {
        _currentConvId = 0;
        _currentConv = null;
        App.Chat.SetCurrentConversation(0);
        _allConvs.Clear();
        _rows.Clear();
        _pinTileRows.Clear();
        _msgs.Clear();
        _drafts.Clear();
        _imgCache.Clear();
        _incrementCursor.Clear();
        _openedConvIds.Clear();
        _avatarsByUser.Clear();
        _rosterById.Clear();
        _nameToId.Clear();
        _nameToIds.Clear();
        _idToUsername.Clear();
        _chatMembersCache.Clear();
        _chatMemberById.Clear();
        _groupConvCache.Clear();
        _contacts.Clear();
        _submittedCardIds.Clear();
        _submitMsgToCardIds.Clear();
        _submittedManualExpanded.Clear();
        _pendingMentions.Clear();
        BtnCancelReply_Click(this, new RoutedEventArgs());   // _replyTo 清掉，回复条收起
        _unreadDividerAfterId = 0;
        _unreadTotal = 0;
        _convSignature = "";
        _avatarSigAll = "";
        _favorites = null;
        _viewStoreId = 0;
        MsgPanel.Children.Clear(); _rxHosts.Clear();
        SetRich(LblConvTitle, "（请选择左边一个会话）"); LblConvSub.Text = "";
        BtnMembers.Visibility = Visibility.Collapsed;
        HeadAvatarImg.Visibility = Visibility.Collapsed;
        HeadAvatarText.Visibility = Visibility.Visible;
        HeadAvatarText.Text = "";
        ShowAnnouncement(null);
        RefreshTrayUnread();
        _ = ApplySelfAvatarAsync();
    }

    /// <summary>门店列表（换看别的店用）；拉不到就留着手上那份。</summary>
    private async Task LoadStoresAsync()
    {
        var r = await App.Api.GetStoresAsync();
        if (r.Success && r.Data != null) _stores = r.Data.ToList();
    }
}
