/*
 * Resolves the data directory once, from TELVEVO_HOME or else %AppData%\TelveVo, and builds file
 * paths inside it. It also classifies a server URL as development by substring matching.
 */
using System;
using System.IO;

namespace TelveVo.Client.Services;

/// <summary>
/// 应用数据目录（store/账号 等本地状态）。
/// <para>
/// 解析顺序：<br/>
/// 1. 环境变量 <c>TELVEVO_HOME</c>（显式覆盖，用于自定义或本地调试）；<br/>
/// 2. 否则默认 <c>%AppData%\TelveVo</c>。<br/>
/// </para>
/// </summary>
public static class AppPaths {
    /// <summary>数据根目录。</summary>
    public static string Dir { get; } = ResolveDir();

    static string ResolveDir() {
        // 1) 显式环境变量
        try {
            var env = Environment.GetEnvironmentVariable("TELVEVO_HOME");
            // The override directory is created eagerly; if that throws, resolution falls back to
            // the default path.
            if (!string.IsNullOrWhiteSpace(env)) { Directory.CreateDirectory(env); return env; }
        } catch { /* 忽略 */ }
        // 2) 默认位置
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveVo");
    }

    public static string File(string name) => Path.Combine(Dir, name);

    /// <summary>判定为开发模式的服务器地址（地址为空或含这些片段即算 dev）。</summary>
    public static bool IsDevServer(string url) {
        var u = (url ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(u)) return true;
        return u.Contains("127.0.0.1") || u.Contains("localhost") || u.Contains("://0.0.0.0")
            || u.Contains("192.168.") || u.Contains("10.0.") || u.Contains("172.16.");
    }
}
