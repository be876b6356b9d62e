/*
 * Holds the state fields of a SignalR chat page. These cover the hub connection, and two
 * cancellation sources: one for the reconnect loop and one for the current connection's heartbeat.
 * They also cover the last pong time, reconnect bookkeeping, chat and per-project message
 * collections, the set of accessible projects, and selected attachments. The rest are state for
 * copying text selected across several messages, and the session identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO.Compression;
using Microsoft.AspNetCore.SignalR.Client;

namespace TelveVo.Client;

/// <summary>
/// SignalR 聊天页面的界面与逻辑实现类。
/// </summary>
/// <remarks>
/// 负责处理 UI 事件、SignalR 通道初始化、断线重连、消息展示与状态同步等逻辑。
/// </remarks>
public partial class SignalRChatPage : System.Windows.Controls.UserControl
{
    #region 成员变量

    /// <summary>
    /// Read-only, so it can be assigned only in a constructor.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Nullable, so a caller may give no project code. It is kept apart from _currentProjectCode.
    /// </summary>
    private readonly string? _projectCodeFromCaller;
    /// <summary>
    /// An ObservableCollection, so bound list controls update as items are added or removed.
    /// </summary>
    private readonly ObservableCollection<ChatMessageItem> _messages = new();

    /// <summary>
    /// Null until a connection is built.
    /// </summary>
    private HubConnection? _connection;

    // 重连 CTS（重连循环使用）
    private CancellationTokenSource? _reconnectCts;

    // 当前连接绑定的 CTS（心跳使用）
    private CancellationTokenSource? _connectionCts;

    // 心跳（Ping/Pong + timeout 判断）
    private DateTime _lastPongUtc = DateTime.UtcNow;

    // 断线后是否自动重连
    private bool _autoReconnect = true;

    // 防止“隔壁项目断开影响本项目重连”
    private string? _currentProjectCode;

    // 简单的连接状态标记（供输入框发送时判断）
    private bool _isConnected;

    // 小红点（表示有未读消息）
    private System.Windows.Shapes.Ellipse? _chatUnreadDot;

    /// <summary>
    /// These start in the never-disconnected state: false, null, zero attempts and no attempt time.
    /// </summary>
    private bool _wasConnectedBeforeDisconnect = false;
    private string? _lastDisconnectReason = null;
    /// <summary>
    /// Starts at zero, with no attempts made.
    /// </summary>
    private int _reconnectAttemptCount = 0;
    /// <summary>
    /// Null means no reconnect attempt has been recorded yet.
    /// </summary>
    private DateTime? _lastReconnectAttemptTime = null;

    // 项目消息映射
    private readonly Dictionary<string, ProjectMessage> _projectMessages = new();

    // 项目消息集合，用于ListBox绑定
    private readonly ObservableCollection<ProjectMessage> _projectMessageCollection = new();

    // 可访问的项目列表
    private readonly HashSet<string> _accessibleProjects = new();

    // 附件管理字段
    private List<Attachment> _selectedAttachments = new();        // 当前选中的附件列表

    // 斜杠话题处理
    private bool _suppressSlashInput = false;  // 是否抑制斜杠输入事件处理

    // 拖选文本跨多条消息：临时监听鼠标左键抬起时补复制一次
    private DateTime _lastChatSelectionChangedUtc = DateTime.MinValue;
    /// <summary>
    /// A System.Threading.Timer runs its callback on a thread-pool thread, so any UI access from
    /// that callback has to go through the dispatcher.
    /// </summary>
    private System.Threading.Timer? _chatTextCopyDebounceTimer;
    private Window? _chatMouseCopyProbeWindow;
    /// <summary>
    /// Starts as an empty string rather than null, so comparisons against it need no null check.
    /// </summary>
    private string _chatLastSelectedTextCache = "";

    // 附件搜索相关
    private string _gifSearchText = "";

    // 项目资源树（本地JSON）
    private string? _lastResourceTreeSignature = null;
    /// <summary>
    /// 会话相关标识符，包括用户ID、显示名和签名
    /// </summary>
    private string? _sessionSid;     // 会话ID
    /// <summary>
    /// The user ID may be null, while the display name and signature default to empty strings.
    /// </summary>
    private string? _sessionUserID;  // 用户ID
    private string _sessionDisplayName = "";  // 显示名称
    private string _sessionSignature = "";    // 用户签名
    #endregion
}
