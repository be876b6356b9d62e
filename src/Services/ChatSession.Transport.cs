namespace TelveVo.Client.Services;

/// <summary>长连接传输抽象（Hub 连接）。</summary>
internal interface IHubTransport : IAsyncDisposable
{
    /// <summary>是否已连接。</summary>
    bool IsConnected { get; }

    /// <summary>连接关闭。</summary>
    event Action Closed;

    /// <summary>注册服务端推送处理。</summary>
    void On<T>(string methodName, Action<T> handler);

    /// <summary>启动连接。</summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>加入会话。</summary>
    Task JoinConversationAsync(long conversationId, CancellationToken cancellationToken);
}
