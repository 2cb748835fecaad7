/*
 * Decides whether a list page reloads when it reappears, using the last refresh time and session
 * keys.
 */
namespace Zendalin.Core.Pages;

/// <summary>
/// 页面重新出现时决定是否刷新;防 Memories/Skills/Soul 三个列表页在 tab 间往返每次都整表重拉打服务器。
/// 回退 RefreshThrottle.swift。节流不跨登录态:sessionKey 变化(换号/退出登录)强制刷新。
/// </summary>
public static class RefreshThrottle
{
    public static readonly TimeSpan DefaultCooldown = TimeSpan.FromSeconds(30);

    public static bool ShouldRefresh(
        DateTimeOffset now,
        DateTimeOffset? lastRefresh,
        string? lastSessionKey,
        string? currentSessionKey,
        TimeSpan? cooldown = null)
    {
        if (lastRefresh is not { } last) return true;
        // A missing last refresh or a changed session key forces a reload. Keys compare ordinally,
        // so two nulls count as equal.
        if (!string.Equals(lastSessionKey, currentSessionKey, StringComparison.Ordinal)) return true;
        var elapsed = now - last;
        // Negative elapsed time, where the clock moved back, reloads instead of waiting. With the
        // 30 s default, 29 s elapsed returns false and 30 s returns true.
        if (elapsed < TimeSpan.Zero) return true;
        return elapsed >= (cooldown ?? DefaultCooldown);
    }
}
