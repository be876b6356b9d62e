namespace TelveVo.Client.Services;

public sealed partial class UiSettings
{
    /// <summary>左栏「已折叠」是否展开（展开时列出全部折叠的会话；收起时只留当前那条）</summary>
    public bool FoldedExpanded { get; set; }
}
