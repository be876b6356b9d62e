/*
 * Builds the AI assistant view. The constructor creates an AiQaService over
 * ResourceManager.Instance, puts the app version into the history header, loads settings, then
 * calls LoadChatHistory and LoadHistoryExportList. It sets the chat scrollbar state once, and
 * again on every later scroll. The fields hold the last question with its hits, and a cancellable
 * answer task.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TelveVo.Client;

/// <summary>
/// AI 资源和图谱助手页面：
/// - 左侧：问题输入 + 会话记录
/// - 右侧：命中的知识库条目（卡片视图）
/// </summary>
public sealed partial class AIChatView : System.Windows.Controls.UserControl
{
    private readonly AiQaService _qa;

    private string? _lastQuestion;
    private List<QaHit>? _lastTop;

    private CancellationTokenSource? _aiCts;
    private Task? _aiAnswerTask;

    private SettingsConfig _settings = new();

    public AIChatView()
    {
        InitializeComponent();

        _qa = new AiQaService(ResourceManager.Instance);

        txtHistoryVersion.Text = $"历史会话记录（版本={AppConstants.AppVersion}）";

        // The settings are loaded before the two history loaders run, so that both of them see the
        // loaded settings rather than the default instance.
        _settings = SettingsService.Load();
        LoadChatHistory();
        LoadHistoryExportList();

        // 初始化滚动条状态并监听滚动变化
        try { UpdateChatScrollBarVisibility(); } catch { }
        try
        {
            // The scroll handler is attached only when spHistory sits directly inside a
            // ScrollViewer. Otherwise the scrollbar state is set just once, and any failure is
            // swallowed.
            if (spHistory.Parent is ScrollViewer sv)
            {
                sv.ScrollChanged += (s, e) => { try { UpdateChatScrollBarVisibility(); } catch { } };
            }
        }
        catch { }
    }
}
