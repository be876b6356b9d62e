/*
 * Tests what the client stores under the TELVEVO_HOME folder set by TestHome. It covers the
 * account list in AccountStore, UiSettings saving and its pruning of fold memory, ClientUpdater's
 * version comparison and server choice, IncrementCursor, and AutoUpdater taking up a zip recorded
 * by an earlier run.
 */
using TelveVo.Client.Services;

namespace TelveVo.Client.Tests;

/// <summary>What the client keeps on this machine (TELVEVO_HOME points at a temporary folder).</summary>
public class LocalStateTests
{
    [Fact]
    public void Accounts_are_saved_and_loaded_again()
    {
        var store = new AccountStore();
        // Nine accounts, u0 to u8, go in. The reloaded list holds 8 and has lost u0, the oldest.
        for (int i = 0; i < 9; i++)
            store.Remember(new AccountEntry { Server = "http://s", Username = "u" + i, Token = "t" + i, UserId = i });
        // The same account with another case and a trailing slash replaces the old entry.
        store.Remember(new AccountEntry { Server = "HTTP://S/", Username = "U8", Token = "new", UserId = 8 });

        var again = AccountStore.Load();
        Assert.Equal(8, again.Accounts.Count);
        // The entry that replaced u8 also becomes the current account.
        Assert.Equal("new", again.CurrentAccount.Token);
        Assert.DoesNotContain(again.Accounts, a => a.Username == "u0");

        // Removing the current account makes the most recently remembered one left, u7, current.
        again.Remove(again.CurrentKey);
        Assert.Equal("u7", AccountStore.Load().CurrentAccount.Username);
    }

    [Fact]
    public void Ui_settings_are_saved_and_loaded_again_with_fold_memory_pruned()
    {
        var ui = new UiSettings { Theme = "ink", SidebarWidth = 300, EnterToSend = false };
        ui.FoldedConvIds.Add(12);
        var folds = new Dictionary<long, bool>();
        // 230 fold entries for conversation 12. After reload 200 remain and the smallest key is
        // 31, so ids 1 to 30 were dropped.
        for (long id = 1; id <= 230; id++) folds[id] = true;
        ui.CardFoldOverrides["12"] = folds;
        ui.Save();

        var again = UiSettings.Load();
        Assert.Equal("ink", again.Theme);
        Assert.Equal(300, again.SidebarWidth);
        Assert.False(again.EnterToSend);
        Assert.Equal(new List<long> { 12 }, again.FoldedConvIds);
        Assert.Equal(200, again.CardFoldOverrides["12"].Count);
        Assert.Equal(31, again.CardFoldOverrides["12"].Keys.Min());
        // Current resolves the saved Theme key to its theme.
        Assert.Equal("ink", again.Current.Key);
    }

    [Fact]
    public void Updates_only_go_to_a_newer_readable_version()
    {
        // Versions compare number by number and a leading v is accepted. A trailing .0 counts as
        // equal, so no update. A non-numeric tag or a part too big for an int is refused.
        Assert.True(ClientUpdater.ShouldUpdate("0.1.111", "0.1.112"));
        Assert.True(ClientUpdater.ShouldUpdate("0.1.111", "v0.2"));
        Assert.False(ClientUpdater.ShouldUpdate("0.1.111", "0.1.111.0"));
        Assert.False(ClientUpdater.ShouldUpdate("0.1.111", "0.1.110"));
        Assert.False(ClientUpdater.ShouldUpdate("0.1.111", "latest"));
        Assert.False(ClientUpdater.ShouldUpdate("0.1.111", "0.1.99999999999"));
    }

    [Fact]
    public void The_cursor_only_moves_forward_and_paging_stops()
    {
        // Remember keeps the highest value per conversation, so 10, 10, 7, 0 leaves 10. An unknown
        // conversation reads 0, and Reset sets any value, lower ones included.
        var c = new IncrementCursor();
        c.Remember(1, 10);
        c.Remember(1, 10);
        c.Remember(1, 7);
        c.Remember(1, 0);
        Assert.Equal(10, c.Get(1));
        Assert.Equal(0, c.Get(2));
        c.Reset(1, 3);
        Assert.Equal(3, c.Get(1));
        c.Reset(1, 0);
        Assert.Equal(0, c.Get(1));
        // Pulling goes on only while the server reports more pages and fewer than MaxPages have
        // been pulled.
        Assert.True(IncrementCursor.ShouldContinuePulling(true, IncrementCursor.MaxPages - 1));
        Assert.False(IncrementCursor.ShouldContinuePulling(true, IncrementCursor.MaxPages));
        Assert.False(IncrementCursor.ShouldContinuePulling(false, 1));
    }

    [Fact]
    public void The_update_check_asks_the_current_account_s_server()
    {
        // An empty server argument makes ResolveServer use the server of the current account in
        // the shared store.
        AccountStore.Shared.Remember(new AccountEntry { Server = "http://my-server:5081", Username = "me" });
        Assert.Equal("http://my-server:5081", ClientUpdater.ResolveServer(""));
    }

    [Fact]
    public async Task A_zip_downloaded_earlier_today_can_be_installed_after_a_restart()
    {
        Directory.CreateDirectory(TestHome.Dir);
        var zip = Path.Combine(TestHome.Dir, "client-9.9.9.zip");
        File.WriteAllText(zip, "");
        var state = Path.Combine(TestHome.Dir, "autoupdate.json");
        // The state file records a check made today and a zip made ready for 9.9.9. An empty file
        // is enough, since only its path is compared.
        File.WriteAllText(state, System.Text.Json.JsonSerializer.Serialize(new
            { LastCheckDate = DateTime.Now.ToString("yyyy-MM-dd"), ReadyVersion = "9.9.9", ReadyZipPath = zip }));

        await AutoUpdater.RunOnceAsync("", state);
        Assert.Equal(zip, AutoUpdater.PendingDownload?.ZipPath);
        Assert.Equal("9.9.9", AutoUpdater.PendingVersion);
    }
}
