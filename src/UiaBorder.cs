using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace TelveVo.Client;

/// <summary>
/// 一个会出现在 UI 自动化树里的 Border：普通 Border 没有自动化对等体，设了 AutomationId 也找不到。
/// 消息头像格、表情回应芯片用它，自测和读屏才能按 AutomationId / Name 找到。
/// </summary>
public class UiaBorder : Border
{
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
