namespace Zendalin.Core.Pro;

/// <summary>
/// 额度快照的失败重试退避。
///
/// 策略：5 秒 / 15 秒 / 1 分钟 / 5 分钟，之后按 <see cref="Steady"/>——绝不永久放弃。
/// </summary>
public static class QuotaFetchRetry
{
    /// <summary>
    /// 第 1～4 次连续失败后的等待时长：5 秒、15 秒、1 分钟、5 分钟。
    /// </summary>
    public static IReadOnlyList<TimeSpan> Backoff { get; } =
        [
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5),
        ];

    /// <summary>常规刷新间隔；连续失败超出 <see cref="Backoff"/> 长度后也按这个间隔重试。</summary>
    public static TimeSpan Steady { get; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// 启动首刷成功、尚未看到体验等级变化时，还是保留一次短临检：配额入口可能在登录抢先刷新后才看到体验等级，额度快照短间隔补刷一次。
    /// </summary>
    public static TimeSpan TierChangeRefreshInterval { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 连续失败 <paramref name="failures"/> 次后等多久再重试（<paramref name="failures"/> 从 1 起；0 及以下为立刻）。
    /// </summary>
    public static TimeSpan DelayAfterFailure(int failures)
        => failures is > 0
            ? failures <= Backoff.Count ? Backoff[failures - 1] : Steady
            : TimeSpan.Zero;
}
