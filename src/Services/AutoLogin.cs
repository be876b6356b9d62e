/*
 * Decides at startup whether the last-used account can be re-entered without a password. If so, it
 * shows a splash window whose Loaded handler starts an async resume. The resume adopts the saved
 * token and probes the server within an 8-second cap. On success it refreshes the stored account
 * fields, saves the store and opens MainWindow before closing the splash. Failures inside the
 * resume, and the splash's switch button, route through Fail to a login window carrying a notice.
 * A closed flag makes a resume that finishes after the splash has already closed stop without
 * touching any window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

/// <summary>启动时自动进入：回到「上次用的那个账号」，不问密码（用户要求「不要问，就记住」）。</summary>
public static class AutoLogin
{
    /// <summary>探活超时（ms）。</summary>
    private const int ProbeTimeoutMs = 8_000;

    /// <summary>纯选路（可离线单测）：能不能用、为什么不能用。</summary>
    public static ResumeVerdict Decide(AccountEntry? acc, bool autoLogin)
    {
        // Check order decides the verdict. For example, an account with neither token nor server
        // yields NoToken, not NoAccount, and expiry is checked only once token and server are both
        // present.
        if (!autoLogin)                          return ResumeVerdict.Disabled;
        if (acc is null)                         return ResumeVerdict.NoAccount;
        if (string.IsNullOrWhiteSpace(acc.Token)) return ResumeVerdict.NoToken;
        if (string.IsNullOrWhiteSpace(acc.Server)) return ResumeVerdict.NoAccount;  // 记不住「去哪一台」= 没法连，等于没记住
        if (acc.TokenExpired)                    return ResumeVerdict.Expired;
        return ResumeVerdict.Resume;
    }

    /// <summary>不能直接进时，登录页要不要显示一句说明。</summary>
    public static string? NoticeFor(ResumeVerdict v, AccountEntry? acc) => v switch
    {
        ResumeVerdict.NoToken => "这台电脑上「" + acc?.Username + "」那条记录里没有登录凭据，重新输一次密码就能继续用。",
        ResumeVerdict.Expired => "「" + (acc?.DisplayName ?? acc?.Username) + "」的登录已经过期了（超过 8 小时）。重新输一次密码就能继续用，其它账号不受影响。",
        _ => null,
    };

    /// <summary>一次自动进入：能用就显示「正在登录…」小窗并在后台续登，返回 true；不能用返回 false（调用方照常显示登录窗）。</summary>
    public static bool TryResume(UiSettings ui)
    {
        var acc = AccountStore.Shared.CurrentAccount;
        var v = AutoLogin.Decide(acc, ui.AutoLogin);
        // Resume is returned only for a non-null account, which is why acc! below is sound.
        if (v is not ResumeVerdict.Resume) return false;
        var splash = BuildSplash(acc!, ui);
        // Starting on Loaded puts the splash on screen before any network work. The task is
        // discarded, so ResumeAsync handles its own exceptions.
        splash.Loaded += (_, __) => { _ = ResumeAsync(splash, acc!); };
        splash.Show();
        return true;
    }

    private static async Task ResumeAsync(Window splash, AccountEntry acc)
    {
        var who = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Username : acc.DisplayName!;
        // Trailing slashes are trimmed so the base URL has a single canonical form.
        var baseUrl = acc.Server!.Trim().TrimEnd('/');
        var closed = false;
        splash.Closed += (_, __) => closed = true;
        try
        {
            // The session is adopted with the token and no user first, so GetMeAsync can
            // authenticate. It is adopted again with the returned user after the probe succeeds.
            App.Api.AdoptSession(baseUrl, acc.Token, null);
            // 探活（有超时）：超时/拒绝 → 退回登录页并说明；token 失效 → 同样退回登录页（不黑屏、可见原因）
            var probe = App.Api.GetMeAsync();
            // The timeout only stops the wait; the probe task itself keeps running.
            var done  = await Task.WhenAny(probe, Task.Delay(AutoLogin.ProbeTimeoutMs));
            // Closing the splash, including through the switch button whose Fail closes it, sets
            // closed, so a late probe result is dropped here.
            if (closed) return;
            if (!ReferenceEquals(done, probe))
            {
                Fail(splash, who, baseUrl, "连不上服务器（等了 8 秒没回应）—— 请手动登录");
                return;
            }
            var me = await probe;
            if (!me.Success || me.Data is null)
            {
                // Keeps only the first line of the server message, with CR removed, and caps it at
                // 60 characters plus an ellipsis. A null message falls back to a default text.
                var why = (me.Message ?? "令牌已失效").Replace("\r", "").Split('\n')[0].Trim();
                if (why.Length > 60) why = why.Substring(0, 60) + "…";
                Fail(splash, who, baseUrl, "「" + who + "」的登录已经不能用了（" + why + "）。重新输一次密码就能继续用，其它账号不受影响。");
                return;
            }
            var user = me.Data;
            App.Api.AdoptSession(baseUrl, acc.Token, user);
            acc.DisplayName = user.DisplayName;
            acc.StoreId = user.StoreId;
            acc.StoreName = user.StoreName;
            acc.Avatar = user.Avatar;
            // Marking this account current and saving makes the next start resume the same
            // account.
            AccountStore.Shared.CurrentKey = acc.Key;
            AccountStore.Shared.Save();
            OnUi(() =>
            {
                var main = new MainWindow();
                Application.Current.MainWindow = main;
                main.Show();
                splash.Close();
            });
        }
        catch (Exception e) { if (!closed) Fail(splash, who, baseUrl, "自动登录没成功（" + e.Message + "）—— 请手动登录"); }
    }

    /// <summary>
    /// Runs the action directly when there is no dispatcher or the caller is already on its thread.
    /// Otherwise it blocks on a synchronous Invoke.
    /// </summary>
    private static void OnUi(Action act)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            act();
            return;
        }
        dispatcher.Invoke(act);
    }

    /// <summary>自动进入没成功：带着原因回登录窗，再关掉小窗；登录窗开不了就退成普通登录窗，再不行才弹框指路。</summary>
    private static void Fail(Window splash, string who, string baseUrl, string notice)
    {
        // Falls back in three steps: a prefilled login window, then a plain one, then a message
        // box. Each step runs only if the previous one threw. The splash closes last, once a login
        // window is up, because closing the only window shuts the application down.
        OnUi(() =>
        {
            try
            {
                var lw = new LoginWindow(true, baseUrl, who, notice);
                Application.Current.MainWindow = lw;
                lw.Show();
            }
            catch (Exception e1)
            {
                try
                {
                    var plain = new LoginWindow();
                    Application.Current.MainWindow = plain;
                    plain.Show();
                }
                catch (Exception e2)
                {
                    try
                    {
                        // Both exception messages are included so the two failed window attempts
                        // stay visible.
                        MessageBox.Show(
                            "自动登录没成功，登录窗口也没能打开。\n\n请把客户端重新打开一次。\n\n（" + e1.Message + " / " + e2.Message + "）",
                            "星桥工作台",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    catch { }
                }
            }
            // Errors from closing are ignored, for example when the splash is already closed.
            try { splash.Close(); } catch { }
        });
    }

    /// <summary>
    /// The switch button passes this splash to Fail, which opens a login window and then closes the
    /// splash, cutting short any resume still waiting.
    /// </summary>
    private static Window BuildSplash(AccountEntry acc, UiSettings ui)
    {
        var who = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Username : acc.DisplayName!;

        var host = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };
        host.Children.Add(new TextBlock { Text = "正在登录…", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(34, 48, 60)) });
        host.Children.Add(new TextBlock { Text = "用「" + who + "」上次留下的登录凭据进去。\n★ 超过 8 小时会要你重输密码；★ 连不上也会【自己退回来】让你手动登。\n★ 要是它一直停在这儿 —— ★【点右下角「换个账号登录…」就能进去】。", FontSize = 12, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 360, Foreground = new SolidColorBrush(Color.FromRgb(139, 151, 165)) });
        var switchBtn = new Button { Content = "换个账号登录…", FontSize = 12.5, Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
        // Stable automation IDs and names let UI automation find the splash and its button.
        AutomationProperties.SetAutomationId(switchBtn, "BtnAutoLoginCancel");
        AutomationProperties.SetName(switchBtn, "换个账号登录");
        host.Children.Add(switchBtn);
        // SizeToContent lets the height follow the wrapped notice text at a fixed 420 width.
        var root = new Window { Title = "星桥工作台", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = true, Background = Brushes.White, FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei"), Content = host };
        AutomationProperties.SetAutomationId(root, "AutoLoginSplash");
        switchBtn.Click += (_, __) => Fail(root, who, acc.Server!.Trim().TrimEnd('/'), "请重新输一次密码（你刚才选了换个账号登录）。");
        return root;
    }
}
