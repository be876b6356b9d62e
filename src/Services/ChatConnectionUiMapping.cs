/*
 * Holds the connection-state snapshot and UI text records, plus the retry delay policy. That
 * policy grows the delay exponentially with random jitter and caps it at 30 seconds.
 */
using System;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

public readonly record struct ChatConnSnapshot(ChatConnState State, int Attempt, int NextDelaySeconds);

public readonly record struct ChatUiText(string DotColor, string StatusText, string BannerText, bool BannerVisible);

internal static class ChatRetryPolicy
{
    public const int MaxDelaySeconds = 30;
    const int BaseCapSeconds = 24; // ±20% 抖动后的硬上限不超过 30
    public const double MaxDelayCeilingSeconds = 30.0;

    /// <summary>
    /// attempt=1 是首次连接（不等）；attempt=2.. 指数退避，抖动 ±20%。
    /// 显式带 Random.Shared —— 多个窗口/进程不应该在同一个毫秒起跳（惊群）。
    /// </summary>
    public static TimeSpan DelayForAttempt(int attempt)
    {
        if (attempt <= 1) return TimeSpan.Zero;
        // The shift is capped to avoid overflow. Attempts 2, 3 and 6 give base delays of 1, 2 and
        // 16 seconds; attempt 7 would give 32 and is capped at 24, and 24×1.2 stays under 30.
        var exp = Math.Min(1 << Math.Min(attempt - 2, 10), BaseCapSeconds);
        var jitter = 0.8 + Random.Shared.NextDouble() * 0.4; // [0.8, 1.2]
        return TimeSpan.FromSeconds(Math.Min(MaxDelayCeilingSeconds, Math.Max(0.2, exp * jitter)));
    }
}
