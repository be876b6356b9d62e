namespace TelveVo.Client;

public partial class App
{
    /// <summary>当前登录的会话：账号（用户名）和令牌。两样都跟着 Api 走，登录 / 切账号之后自然就是新账号的。</summary>
    internal static class Session
    {
        /// <summary>我的账号（用户名），和消息上的 SenderAccount 比；没登录为 null。</summary>
        internal static string? Account => Api.Me?.Username;

        /// <summary>当前令牌；没登录为 null。</summary>
        internal static string? Token => Api.Token;
    }
}
