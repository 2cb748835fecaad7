/*
 * Captures quota state from one response's X-Quota-* headers or from the quota fields of an ask
 * event, as an optional tier plus optional daily and weekly windows. Both construction paths go
 * through the same ReadWindow(limit, remaining, reset). A window therefore exists only when both
 * limit and remaining are present, and used is always derived from those two values. The Unlimited
 * flag is set separately through an init property and leaves the window values untouched. Empty
 * carries no tier or windows, so HasData reports false for it.
 */
using Zendalin.Core.Ask;

namespace Zendalin.Core;

/// <summary>配额快照(仅以最近一次请求的 X-Quota-* 头为准,不被历史回放污染): </summary>
public sealed record QuotaHeaderSnapshot(
    string? Tier,          // free/max,来自 X-Quota-Tier
    QuotaWindow? Daily,    // X-Quota-Daily-Limit / -Remaining / -Reset
    QuotaWindow? Weekly    // X-Quota-Weekly-*
)
{
    /// <summary>unlimited 标志头,只当 Daily/Weekly 的旁路元数据,不影响窗口计数。</summary>
    public const string UnlimitedHeader = "X-Quota-Unlimited";

    /// <summary>全部头都缺失时的空快照:无数据可吃,也不能当成数据。</summary>
    public static readonly QuotaHeaderSnapshot Empty = new(null, null, null);

    /// <summary>X-Quota-Unlimited 头的取值。</summary>
    public bool Unlimited { get; init; }

    /// <summary>只要有一个窗口头就视为有效快照;只有 tier 不算。</summary>
    public bool HasData => Daily is not null || Weekly is not null;

    /// <summary>从一组响应头构造(getHeader 不区分大小写,由调用方保证)。</summary>
    public static QuotaHeaderSnapshot FromHeaders(Func<string, string?> getHeader) => new(
        Tier: getHeader("X-Quota-Tier"),
        Daily: ReadWindow(getHeader, "Daily"),
        Weekly: ReadWindow(getHeader, "Weekly"))
    { Unlimited = ParseFlag(getHeader(UnlimitedHeader)) };

    /// <summary>从一条 ask 事件携带的配额构造;窗口规则同响应头(见 <see cref="UsedFromRemaining"/>)。</summary>
    public static QuotaHeaderSnapshot FromAskEvent(AskQuotaEvent e) => new(
        Tier: e.Tier,
        Daily: ReadWindow(e.DailyLimit, e.DailyRemaining, e.DailyResetAt),
        Weekly: ReadWindow(e.WeeklyLimit, e.WeeklyRemaining, e.WeeklyResetAt))
    { Unlimited = e.Unlimited };

    /// <summary>'1'/'true' 才算 true;其他(空/'0'/'false'/乱值)一律 false。</summary>
    private static bool ParseFlag(string? value) =>
        value?.Trim() is "1" || string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the three header names from the window label, so "Daily" reads X-Quota-Daily-Limit,
    /// X-Quota-Daily-Remaining and X-Quota-Daily-Reset. It then defers to the shared overload, so
    /// headers and ask events follow the same window rule.
    /// </summary>
    private static QuotaWindow? ReadWindow(Func<string, string?> getHeader, string w)
    {
        int? limit = ParseInt(getHeader($"X-Quota-{w}-Limit"));
        int? remaining = ParseInt(getHeader($"X-Quota-{w}-Remaining"));
        // A missing reset header is passed on as null and stored as an empty string, so a window
        // can exist without a reset time.
        return ReadWindow(limit, remaining, getHeader($"X-Quota-{w}-Reset"));
    }

    /// <summary>limit + remaining 都在才成窗口。</summary>
    private static QuotaWindow? ReadWindow(int? limit, int? remaining, string? reset) =>
        limit is { } l && remaining is { } r
            ? new QuotaWindow(UsedFromRemaining(l, r), l, r, reset ?? "")
            : null;

    /// <summary>used = limit − remaining,夹紧到 [0, limit]:剩余大于限值时 used 记 0,不出负数。</summary>
    public static int UsedFromRemaining(int limit, int remaining) =>
        Math.Clamp(limit - remaining, 0, Math.Max(limit, 0));

    /// <summary>
    /// Returns null for a missing header or any text int.TryParse rejects, such as "abc" or a value
    /// beyond Int32 range. That null then drops the whole window in ReadWindow rather than
    /// producing a partial one.
    /// </summary>
    private static int? ParseInt(string? value) =>
        int.TryParse(value, out int n) ? n : null;
}
