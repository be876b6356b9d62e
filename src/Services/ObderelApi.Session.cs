/*
 * Exposes Token as AuthToken, reading a null token as an empty string.
 */
namespace TelveVo.Client.Services;

public sealed partial class ObderelApi
{
    /// <summary>请求带的登录令牌（同 Token；没有时读出来是 ""）。写入就换成这个令牌。</summary>
    public string AuthToken
    {
        get => Token ?? "";
        set => Token = value;
    }
}
