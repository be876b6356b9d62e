/*
 * Exception whose message carries the reason a server operation failed.
 */
namespace TelveVo.Client.Services;

/// <summary>服务端没办成一件事（Message 是给人看的原因）。</summary>
public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}
