/*
 * Keeps remembered logins, with their tokens, in a JSON file under the app data directory.
 * AccountEntry identifies an account by a Key built from the trimmed, lower-cased server and
 * username, ignoring a trailing slash on the server. AccountStore keeps entries most recent first
 * along with CurrentKey. Remember and Remove save straight after each change. Load and Save
 * swallow every exception, so an unreadable file yields an empty store and a failed write goes
 * unnoticed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TelveVo.Client.Services;

/// <summary>记住的账号条目：连同其 token 保存，切换时无需再次输入密码。</summary>
public sealed class AccountEntry {
    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>JWT。</summary>
    public string Token { get; set; } = "";
    public int UserId { get; set; }
    public int StoreId { get; set; }
    public string StoreName { get; set; }
    public string Avatar { get; set; }
    /// <summary>
    /// Left at default it means "unknown", and TokenExpired then reports false.
    /// </summary>
    public DateTime TokenExpiresAt { get; set; }
    public DateTime LastLoginAt { get; set; }

    /// <summary>账号唯一键（服务器+用户名）。</summary>
    public string Key => $"{Server.Trim().TrimEnd('/').ToLowerInvariant()}|{Username.Trim().ToLowerInvariant()}";

    /// <summary>令牌是否已失效（或距失效不足 1 分钟）。</summary>
    public bool TokenExpired => TokenExpiresAt != default && TokenExpiresAt <= DateTime.Now.AddMinutes(1);
}

/// <summary>已记住账号的本地存储（数据目录下的 accounts.json）。</summary>
public sealed class AccountStore {
    /// <summary>
    /// Loaded once, on first access, and shared by every caller.
    /// </summary>
    public static AccountStore Shared { get; } = Load();

    public List<AccountEntry> Accounts { get; set; } = new();
    /// <summary>当前账号键。</summary>
    public string CurrentKey { get; set; }

    static string CfgFile => AppPaths.File("accounts.json");

    /// <summary>当前账号（若无则返回第一个）。</summary>
    public AccountEntry CurrentAccount => Accounts.FirstOrDefault(a => a.Key == CurrentKey) ?? Accounts.FirstOrDefault();

    public static AccountStore Load() {
        try {
            if (!System.IO.File.Exists(CfgFile)) return new AccountStore();
            // A file holding JSON null deserializes to null, which also falls back to an empty
            // store.
            return JsonSerializer.Deserialize<AccountStore>(System.IO.File.ReadAllText(CfgFile)) ?? new AccountStore();
        } catch { return new AccountStore(); }
    }

    public void Save() {
        try {
            // The default data directory is not created when it is resolved, so it must exist
            // before the write.
            System.IO.Directory.CreateDirectory(AppPaths.Dir);
            System.IO.File.WriteAllText(CfgFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        } catch { /* 忽略 */ }
    }

    /// <summary>记住（新增/更新）一个账号并设为当前；最多保留 8 个。</summary>
    public AccountEntry Remember(AccountEntry e) {
        // Dropping any entry with the same key first means re-login moves the account to the front
        // instead of duplicating it: [A,B,C] plus B' gives [B',A,C].
        Accounts.RemoveAll(a => a.Key == e.Key);
        e.LastLoginAt = DateTime.Now;
        Accounts.Insert(0, e);
        CurrentKey = e.Key;
        // Trims the oldest entries from the tail; with 9 entries, index 8 is removed.
        if (Accounts.Count > 8) Accounts.RemoveRange(8, Accounts.Count - 8);
        Save();
        return e;
    }

    /// <summary>从已记住列表中移除指定账号。</summary>
    public void Remove(string key) {
        Accounts.RemoveAll(a => a.Key == key);
        // Falls back to the most recent remaining account, or null when the list is now empty.
        if (CurrentKey == key) CurrentKey = Accounts.FirstOrDefault()?.Key;
        Save();
    }
}
