using System.Collections.Generic;

namespace TelveVo.Client.Services;

public sealed partial class UiSettings
{
    /// <summary>命令前缀托盘：收到的消息里出现过的命令前缀（主窗口收消息时同步，有变化才存）。</summary>
    public List<string> TrayPrefixes { get; set; } = new();
}
