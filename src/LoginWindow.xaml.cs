using System;
using System.Linq;
using System.Windows;
using TelveVo.Client.Services;

namespace TelveVo.Client;

/// <summary>登录页：填服务器地址、账号、密码（可选门店），登进去后记住这个账号、连上聊天、打开主窗口。</summary>
public partial class LoginWindow : Window
{
    public LoginWindow() : this(false) { }

    /// <summary>addAccount = 从账号弹层「添加账号」进来：账号栏留空，登进来的账号和已有的并列。</summary>
    public LoginWindow(bool addAccount) : this(addAccount, "", "", "") { }

    /// <summary>带着服务器地址、是谁、为什么回到这里（自动登录没成功 / 令牌过期）打开。</summary>
    public LoginWindow(bool addAccount, string baseUrl, string who, string notice)
    {
        InitializeComponent();
        var current = AccountStore.Shared.CurrentAccount;
        if (addAccount) { Title = "添加账号"; LblTitle.Text = "添加账号"; }
        TxtServer.Text = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl
            : !string.IsNullOrWhiteSpace(current?.Server) ? current!.Server : App.Api.BaseUrl;
        if (!string.IsNullOrWhiteSpace(who))
        {
            // who 可能是显示名（AutoLogin 先用显示名）：本机记过这个人就填他的账号名。
            var known = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Username == who || a.DisplayName == who);
            TxtUser.Text = known?.Username ?? who;
        }
        else if (!addAccount) TxtUser.Text = current?.Username ?? "";
        if (!string.IsNullOrWhiteSpace(notice))
        {
            LblNotice.Text = notice;
            LblNotice.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => { if (TxtUser.Text.Length == 0) TxtUser.Focus(); else PwdBox.Focus(); };
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        var user = (TxtUser.Text ?? "").Trim();
        var pwd = PwdBox.Password ?? "";
        // 账号、密码有一个空着就不发请求。
        if (user.Length == 0 || pwd.Length == 0) { LblError.Text = "账号和密码都要填。"; return; }
        int? storeId = null;
        var storeText = (TxtStore.Text ?? "").Trim();
        if (storeText.Length > 0)
        {
            if (!int.TryParse(storeText, out var sid)) { LblError.Text = "门店编号只能填数字（不知道就空着）。"; return; }
            storeId = sid;
        }

        LblError.Text = "";
        BtnLogin.IsEnabled = false;
        BtnLogin.Content = "正在登录…";
        try
        {
            App.Api.SetBaseUrl(TxtServer.Text);
            var r = await App.Api.LoginAsync(user, pwd, storeId);
            if (!r.Success || r.Data is null)
            {
                LblError.Text = r.Message ?? "登录没成功。";
                return;
            }
            var me = r.Data.User;
            // 记进本机账号列表并设为当前：下次启动 AutoLogin 就用这条（令牌 8 小时后要重输密码）。
            AccountStore.Shared.Remember(new AccountEntry
            {
                Server = App.Api.BaseUrl,
                Username = string.IsNullOrWhiteSpace(me.Username) ? user : me.Username,
                DisplayName = me.DisplayName,
                UserId = me.Id,
                StoreId = me.StoreId,
                StoreName = me.StoreName,
                Avatar = me.Avatar,
                Token = r.Data.Token,
                TokenExpiresAt = DateTime.Now.AddHours(8),
            });
            // 实时通道由主窗口（InitAfterUi）连上；连不上也照样进，连接条会显示状态、能点重连。
            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        finally
        {
            BtnLogin.IsEnabled = true;
            BtnLogin.Content = "登录";
        }
    }
}
