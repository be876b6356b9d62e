/*
 * Main chat window state, plus a ten-second poll that refreshes the conversation list, the roster
 * and message avatars. The conversation list is redrawn only when a signature string built from it
 * changes. Also here: Win32 interop declarations, a constructor that can skip full UI
 * initialization, an instance-lock check once the window handle exists, a message hook that starts
 * screenshot capture, a drag grip that resizes the input box and saves the height, and message
 * copying. Copying puts text on the clipboard, or downloads an image or file to a per-message temp
 * folder first.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using TelveVo.Client.Services;
using TelveVo.Shared;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    internal static string SignatureOf(IEnumerable<ConversationDto> src) => string.Join("\u0001",
    src.Select(c => // 含最后一条消息 id + 成员数：有人发言/入群都会触发重绘
        $"{c.Id}|{c.Title}|{c.Avatar}|{c.UnreadCount}|{c.LastMessage?.Id ?? 0}|{c.MemberCount}|{c.IsPinned}|{c.IsMuted}|{c.GroupTag}|{string.Join(",", c.MemberAvatars ?? new())}|{(c.LastMessage?.IsRecalled == true ? "R" : "-")}"));

    /// <summary>
    /// Each tick refreshes the conversation list when its signature changes, then always refreshes
    /// the roster, then refreshes message avatars when their signature changes.
    /// </summary>
    private void StartConversationAutoRefresh()
    {
        _convTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _convTimer.Tick += async (_, _) =>
        {
            // A hidden or minimized window skips the whole tick, including the roster and avatar
            // refreshes.
            if (Visibility != Visibility.Visible || WindowState == WindowState.Minimized) return;
            // A conversation switch blocks refresh for at most 15 seconds after it started, so a
            // switch flag left set cannot stop polling for good.
            if (_convSwitching && (DateTime.Now - _convSwitchStarted).TotalSeconds < 15) return;
            // 滚轮正在滚就跳过这一拍
            if (IsWheelScrolling) return;
            try
            {
                var r = await App.Api.GetConversationsAsync();
                if (r.Success && r.Data != null)
                {
                    var sig = SignatureOf(r.Data);
                    // The list and rows are rebuilt only on a signature mismatch, so an unchanged
                    // list costs a fetch but no redraw.
                    if (sig != _convSignature)
                    {
                        _convSignature = sig;
                        // Clear plus AddRange refills the existing list rather than replacing it,
                        // so code holding _allConvs keeps seeing current data.
                        _allConvs.Clear();
                        _allConvs.AddRange(r.Data);
                        // With a non-empty list query the search is re-run instead of showing all
                        // rows, so the filtered view stays filtered after a refresh.
                        if (_convListQuery.Length > 0) await RunGlobalSearchAsync(); else RenderConvRows(_allConvs);

                        // The open conversation is looked up in the fresh data to update its
                        // header and members entry. The announcement is re-shown only when
                        // _currentConv is set and is not the same object as the fresh entry.
                        var cur = _allConvs.FirstOrDefault(x => x.Id == _currentConvId);
                        if (cur != null) { SetRich(LblConvTitle, cur.Title); SetHeadAvatar(cur); UpdateMembersEntry(cur); if (_currentConv != null && cur != _currentConv) ShowAnnouncement(cur.Announcement); }
                        RefreshTrayUnread();   // 未读总数跟着新列表走（托盘红点）
                    }
                }
                // Runs on every visible tick, even when the conversation signature matched, so
                // roster additions and removals still reach mention and filter lists.
                await EnsureRosterAsync(true);          // 成员列表有增删也要反映到 @ / 筛选
                var asig = AvatarSignatureAll();
                if (asig != _avatarSigAll)
                {
                    _avatarSigAll = asig;
                    // _currentConvId of 0 means no conversation is open, so there are no message
                    // avatars to refresh.
                    if (_currentConvId != 0) await RefreshMessageAvatarsAsync();
                }
            }
            catch { /* 网络抖动：下一拍 10s 后再来，自愈 */ }
        };
        _convTimer.Start();
    }
    /// <summary>
    /// The interval is ten seconds, so a failed tick is retried ten seconds later by the next one.
    /// </summary>
    private DispatcherTimer? _convTimer;              // 会话行头像/预览自愈：10s 对不上签名就重画
    private long _currentConvId;
    private readonly ObservableCollection<SidebarItem> _rows = new();
    private readonly ObservableCollection<ConvRow> _pinTileRows = new();          // 置顶宫格的磁贴
    private DispatcherTimer? _offlinePullTimer;       // 掉线补偿
    private ChatConnState _lastChatState;
    private int _newSinceScroll;                       // 在上翻/回退阅读时，别人发来的新消息数（未回底前计数，回底清零）
    private readonly List<ConversationDto> _allConvs = new();
    /// <summary>
    /// Loaded messages per conversation id.
    /// </summary>
    private readonly Dictionary<long, List<MessageDto>> _msgs = new();
    private readonly Dictionary<int, string> _avatarsByUser = new();
    private readonly Dictionary<long, string> _drafts = new();               // 每会话的输入草稿（切走不丢）
    private readonly Dictionary<long, ImageSource> _imgCache = new();        // messageId → 已解码、已缩小的图片（省重复下载/解码）
    /// <summary>
    /// Together with _hasMoreHistory, tracks where the next older-history page starts and whether
    /// one exists.
    /// </summary>
    private long _oldestMsgId;
    private bool _hasMoreHistory;
    private bool _busy;
    private string _convSignature = "";
    private string _avatarSigAll = "";
    private readonly IncrementCursor _incrementCursor = new();   // 增量拉取的游标 + 去重集（逻辑在 Services.IncrementCursor）

    private bool _dragging;
    private bool _loadingHistory;   // 正在拉历史（防止触顶反复触发）
    /// <summary>
    /// Static, so the guard is shared by every MainWindow instance in the process.
    /// </summary>
    private static bool _inWheelHandler;                          // 就算偶发重入也不会重复拉

    private long _chatSearchConvId;
    private bool _chatSearchLoading;
    private bool _chatSearchHasMore;
    private long _chatSearchOldestId;
    private readonly List<MessageDto> _chatSearchHits = new();
    private readonly Dictionary<long, List<ConversationMemberDto>> _chatMembersCache = new();
    private readonly Dictionary<int, ConversationMemberDto> _chatMemberById = new();
    private string _chatSearchKeyword = "";
    private string _chatSearchLastDateKey = "";
    private string _chatSearchTab = "msg";

    private bool _jumpedAwayFromLatest;   // 这条会话我跳到阅读位置了——有新消息就别自动跟随回底；回到最新时归位
    private bool _multiSelect;            // 多选模式：点选计入，勾完一起 复制/转发
    private readonly HashSet<long> _multiSelIds = new();
    /// <summary>
    /// Zero means no unread anchor.
    /// </summary>
    private long _unreadDividerAfterId;   // 进会话时记下的"上次读到哪"；0 ⇒ 没有锚点
    private System.Windows.Forms.NotifyIcon? _tray;   // 托盘：闭窗最小化到这里（点托盘还原，右键"退出"才真退）
    private bool _reallyExit;                         // true 才放行真正退出
    private int _unreadTotal;                         // 当前账号下所有会话的未读总数（托盘气泡/图标用）
    private bool _headless;
    private DispatcherTimer? _shotPollTimer;          // 截图回来后轮询"剪贴板里是不是被我们写了图"
    private int _shotClipSeqBefore;                   // 开截图前的剪贴板 Sequence
    private string? _pendingShotPath;                 // 已贴到输入框、待发送的截图文件
    private HwndSource? _shotHwndSource;              // 全局热键消息钩子
    private nint _shotHwnd = IntPtr.Zero;             // 本窗口句柄（注销/发消息要用）
    /// <summary>
    /// Only "off" is ever assigned here; it stays "off" even after the handle is captured.
    /// </summary>
    private string _shotHotkeyMode = "off";           // ok=注册成了 / off=没注册——关闭态不暗示能截
    private bool _inputDragging;                      // 输入框上边缘：按住拖动改高度
    private double _inputDragStartY, _inputDragStartH;

    /// <summary>
    /// Sidebar width limits: 140 for the full layout, 80 for the narrow one, 256 as the default
    /// width.
    /// </summary>
    private const double SideFullMin = 140;
    private const double SideNarrowMin = 80;
    private const double SideDefaultWidth = 256;
    private bool _sideCollapsed;
    private bool _sideNarrow;
    private bool _autoCollapsedByWindow;
    private bool _pinnedAreaHasTiles;
    private bool _foldedExpanded;
    private List<ConversationDto>? _previewConvs;
    private bool _sideDragging;
    private double _dragStartWidth;
    private double _dragTotal;
    private double _lastSideWidth = SideDefaultWidth;
    private double _lastNarrowWidth = 110;
    private double _dragMinActual = double.MaxValue;
    private bool _probeMode;
    private Stopwatch? _convClickWatch;
    private readonly HashSet<long> _openedConvIds = new();
    /// <summary>
    /// Window width of 700, the threshold constant for the window-narrow checks.
    /// </summary>
    private const double WindowNarrowThreshold = 700;

    private const string TrayIconResource = "TelveVo.Client.Assets.obderel-tray.ico";
    private System.Drawing.Icon? _trayIcon;
    private nint _trayBadgeIcon = IntPtr.Zero;
    private const uint FLASHW_TRAY = 2;
    private const uint FLASHW_TIMERNOFG = 12;

    private readonly ObservableCollection<ContactRow> _contacts = new();
    private string _navPage = "msg";
    private readonly Dictionary<int, UserDto> _rosterById = new();
    private List<StoreDto> _stores = new();
    private List<ConversationDto> _groupConvCache = new();
    private int _viewStoreId;
    private const string OutOfStoreTip = "他是别的店的人（跨店成员）。\n未名云·枢 只把【你本店】的人的名册给你看 ⇒ 看不到他所在门店和岗位。\n（本店的人显示店名；全局账号会写「全局账号」。）";
    private readonly Dictionary<long, string> _pendingLocalFiles = new();

    private List<FavoriteItem>? _favorites;
    internal const string AvatarColorTextSep = "|";
    internal const int AvatarCustomTextMax = 12;
    internal const int AvatarLine1MaxUnits = 4;
    internal const int AvatarLineMaxUnits = 4;
    private bool _pinGridExpanded;
    /// <summary>
    /// At most 8 pinned tiles are shown in the pinned area.
    /// </summary>
    private const int MaxPinnedTiles = 8;   // 置顶区最多展示几个磁贴

    private DispatcherTimer? _searchTimer;            // 全局搜索防抖
    private int _searchSeq;
    private long _searchHitMsgId;                    // 点搜索结果前记下
    private string _convListQuery = "";
    private string[] _searchHitTerms = Array.Empty<string>();
    internal string? PreviewAvatarStubFile;
    /// <summary>
    /// In-flight avatar loads keyed by string, so concurrent requests for the same key can share
    /// one task.
    /// </summary>
    private readonly Dictionary<string, Task<BitmapSource>> _avatarLoads = new();
    private bool _emojiPanelReady;                              // 仅首次展开才建全部表情按钮

    private ConversationDto? _currentConv;
    private MessageDto? _replyTo;
    private readonly List<(string, int)> _pendingMentions = new();
    private readonly Dictionary<string, int> _nameToId = new();
    private readonly Dictionary<string, List<int>> _nameToIds = new();
    private readonly Dictionary<int, string> _idToUsername = new();
    /// <summary>
    /// First screen and each older chunk both hold 12 messages.
    /// </summary>
    private const int FirstScreenMessages = 12;
    private const int OlderChunkMessages = 12;
    private int _renderGeneration;
    private bool _restRendering;
    private long _restConvId;
    private bool _convSwitching;
    private DateTime _convSwitchStarted;
    internal const int OfflinePullIntervalSeconds = 10;
    private readonly Dictionary<long, WrapPanel> _rxHosts = new();
    /// <summary>
    /// 120 pixels per wheel notch; _wheelResidue keeps the leftover fraction between events.
    /// </summary>
    private const double WheelPixelsPerNotch = 120;
    private double _wheelResidue;
    private DateTime _lastWheelAt = DateTime.MinValue;
    internal static int WheelTraversalHits;
    internal int? SelfUserIdForTest;
    private readonly Dictionary<long, string> _myRecalledDrafts = new();

    private bool _voiceRecording;
    private DateTime _voiceStart;
    private DispatcherTimer? _voiceTimer;
    private string _voiceTempPath = "";
    private readonly Dictionary<long, MediaPlayer> _voicePlayers = new();
    private readonly Dictionary<long, DispatcherTimer> _voiceProgressTimers = new();
    internal string? FormDialogCapturePng;
    internal string? FormDialogCapturedText;

    private const double MsgSideMargin = 36;
    private const double MsgAvatarCol = 34;
    private double _lastRelayoutWidth = -1;
    private bool _reflowPending;
    private double _lastReflowMs = -1;
    private double _lastReflowLatencyMs = -1;
    private Stopwatch? _reflowLatencyWatch;

    private readonly HashSet<long> _submittedCardIds = new();
    private readonly Dictionary<long, long> _submitMsgToCardIds = new();
    private readonly HashSet<long> _submittedManualExpanded = new();
    /// <summary>
    /// Placeholder text for card combo boxes, used when nothing has been chosen yet.
    /// </summary>
    private const string CardComboSentinel = "（请选择）";
    internal static Func<MainWindow>? CardHostFactory;         // 无头容器注入

    /// <summary>
    /// Sequential layout matches the Win32 FLASHWINFO structure; cbSize must hold the structure's
    /// size before FlashWindowEx is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string cmd, System.Text.StringBuilder ret, int retLen, nint hwnd);

    /// <summary>
    /// With headless set, only the XAML components are built and InitAfterUi is skipped, leaving
    /// the window without its runtime setup.
    /// </summary>
    internal MainWindow(bool headless)
    {
        InitializeComponent();
        if (headless)
        {
            _headless = true;
            return;
        }
        InitAfterUi();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // A window created without the single-instance lock logs the violation and ends the
        // process with exit code 2 before anything else is set up.
        if (!App.InstanceLockHeld)
        {
            App.LogInstance("VIOLATION pid=" + Environment.ProcessId + " 没锁却建了主窗口 ⇒ 自退(exit 2)");
            Environment.Exit(2);
        }
        try
        {
            // The handle is stored for later use with the hotkey and for posting messages; a
            // failure to get it leaves the mode "off".
            _shotHwnd = new WindowInteropHelper(this).Handle;
            _shotHotkeyMode = "off";
        }
        catch { _shotHotkeyMode = "off"; }
    }

    /// <summary>
    /// Both the hotkey message carrying this window's registered id and the app-defined shot
    /// message start a capture. Either one is marked handled, and zero is returned in every case.
    /// </summary>
    private nint ShotHotkeyHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == ScreenshotCapture.WmHotKey && wParam.ToInt64() == 0xB501)   // WM_HOTKEY：截图热键
        {
            handled = true;
            BeginScreenshotCapture();
        }
        else if (msg == ScreenshotCapture.WmAppShot)   // WM_APP + 1
        {
            handled = true;
            BeginScreenshotCapture();
        }
        return IntPtr.Zero;
    }

    private void InputDragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _inputDragging = true;
        _inputDragStartY = e.GetPosition(this).Y;
        _inputDragStartH = TxtInput.ActualHeight;
        // Capturing the mouse keeps move and up events coming to the grip even when the pointer
        // leaves it mid-drag.
        InputDragGrip.CaptureMouse();
        e.Handled = true;
    }

    private void InputDragGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_inputDragging || e.LeftButton != MouseButtonState.Pressed) return;
        // Start minus current Y is positive when dragging up, so dragging up grows the box.
        // Example: start height 100 and 40 pixels up gives 140; 300 pixels up clamps to 320, and
        // dragging down stops at 56.
        var dy = _inputDragStartY - e.GetPosition(this).Y;
        TxtInput.Height = Math.Clamp(_inputDragStartH + dy, 56, 320);
        e.Handled = true;
    }

    private void InputDragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_inputDragging) return;
        _inputDragging = false;
        InputDragGrip.ReleaseMouseCapture();
        // The height is saved only on release, so settings are written once per drag and not on
        // every move.
        App.Ui.InputBoxHeight = TxtInput.Height;
        App.Ui.Save();
        e.Handled = true;
    }

    /// <summary>
    /// Returns whether something reached the clipboard and reports the outcome in the status bar.
    /// Images and files fall back to copying their preview text when parsing or downloading fails.
    /// </summary>
    private async Task<bool> CopyMessageAsync(MessageDto m)
    {
        if (m.Kind != MessageKind.Image && m.Kind != MessageKind.File)
        {
            // Text messages copy their raw content (null becomes empty); other non-file kinds copy
            // their preview text.
            var text = m.Kind != MessageKind.Text ? PreviewText(m) : m.Content ?? "";
            if (!ClipboardFast.TrySetText(text, out var err))
            {
                LblStatusBar.Text = "复制失败：" + err;
                return false;
            }
            LblStatusBar.Text = "已复制";
            return true;
        }

        var file = ParseFile(m.Content);
        if (file == null)
        {
            var ok = ClipboardFast.TrySetText(PreviewText(m), out var err);
            LblStatusBar.Text = ok ? "已复制（这条内容坏了，只复制了文字）" : "复制失败：" + err;
            return ok;
        }

        // The folder is keyed by message id, so a repeat copy finds the earlier download and skips
        // the network.
        var dir = Path.Combine(Path.GetTempPath(), "TelveVo", "clipboard", m.Id.ToString());
        Directory.CreateDirectory(dir);
        // Path.GetFileName drops any directory part of the server-supplied name. A blank name
        // falls back to a generated one, e.g. message 42 becomes clip-42.png.
        var name = string.IsNullOrWhiteSpace(file.Name) ? "clip-" + m.Id + ".png" : Path.GetFileName(file.Name);
        var path = Path.Combine(dir, name);
        if (!File.Exists(path))
        {
            var dlErr = await App.Api.DownloadAsync(file.Url, path);
            // A non-empty error string from DownloadAsync means failure; the preview text is
            // copied instead, and the result reflects that text copy.
            if (!string.IsNullOrWhiteSpace(dlErr))
            {
                var textOk = ClipboardFast.TrySetText(PreviewText(m), out var textErr);
                LblStatusBar.Text = textOk ? "复制文件失败（已改为复制文字）：" + dlErr : "复制失败：" + textErr;
                return textOk;
            }
        }

        try
        {
            // Images and other files are packed differently; any exception while packing reports
            // failure and returns false.
            if (m.Kind == MessageKind.Image) MessageClipboard.PackImageFile(path);
            else MessageClipboard.PackFile(path);
        }
        catch (Exception ex)
        {
            LblStatusBar.Text = "复制失败：" + ex.Message;
            return false;
        }
        LblStatusBar.Text = m.Kind == MessageKind.Image ? "已复制图片（可直接粘进飞书/微信）" : "已复制文件";
        return true;
    }
}
