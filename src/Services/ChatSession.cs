namespace TelveVo.Client.Services;

/// <summary>连接生命周期状态。</summary>
public enum ChatConnState
{
    /// <summary>正在连接/重连。</summary>
    Connecting,
    /// <summary>已连接。</summary>
    Connected,
    /// <summary>断开且不可用。</summary>
    Offline,
    /// <summary>断线后等待下一次重试。</summary>
    Reconnecting
}

/// <summary>
/// 帧截图编辑工具：
/// 画笔 / 箭头 / 矩形 / 椭圆 / 文字 / 马赛克。
/// </summary>
public enum ShotTool
{
    /// <summary>自由画笔。</summary>
    Pen,
    /// <summary>箭头。</summary>
    Arrow,
    /// <summary>矩形。</summary>
    Rect,
    /// <summary>椭圆。</summary>
    Ellipse,
    /// <summary>文字标注。</summary>
    Text,
    /// <summary>马赛克。</summary>
    Mosaic
}

/// <summary>截图预览「完成器」按钮动作。</summary>
public enum ShotEditorAction
{
    /// <summary>无（关闭/无结果）。</summary>
    None,
    /// <summary>复制。</summary>
    Copy,
    /// <summary>存为文件。</summary>
    Save,
    /// <summary>完成。</summary>
    Complete,
    /// <summary>立即发送。</summary>
    SendNow,
    /// <summary>重新选取。</summary>
    Reselect
}

/// <summary>重连判定结果。</summary>
public enum ResumeVerdict
{
    /// <summary>可续传。</summary>
    Resume,
    /// <summary>续传已关。</summary>
    Disabled,
    /// <summary>无本地账号。</summary>
    NoAccount,
    /// <summary>无续传令牌。</summary>
    NoToken,
    /// <summary>令牌已过期。</summary>
    Expired,
}
