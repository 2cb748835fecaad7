/*
 * Decides under a lock whether a rejected request may trigger an immediate quota refresh. It
 * remembers the last accepted time and refuses any call within the interval after it.
 */
using System.Threading;

namespace Zendalin.Core.Pro;

/// <summary>
/// 用一条被拒请求，换一次立刻刷新额度快照。
/// 连发几次同一条请求时合并成一次，不每发一次就拉一遍。
/// 时钟可注入，且入口线程安全。
/// </summary>
public sealed class FeatureGateRefreshThrottle
{
    /// <summary>默认两次刷新的最小间隔。</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(15);

    private TimeSpan _interval;
    private readonly Lock _sync;
    private DateTimeOffset? _last;

    public FeatureGateRefreshThrottle(TimeSpan interval)
    {
        _interval = interval;
        _sync = new();
    }

    /// <inheritdoc cref="FeatureGateRefreshThrottle(TimeSpan)"/>
    public FeatureGateRefreshThrottle() : this(DefaultInterval) { }

    /// <summary>
    /// 这次被拒该不该触发一次立刻刷新。
    /// 距上次刷新不足 <see cref="_interval"/> 返回 false；采纳本次后记下时间。
    /// </summary>
    public bool TryBegin(DateTimeOffset now)
    {
        using var scope = _sync.EnterScope();
        // With a 15 s interval and a last accepted time of 10:00:00, a call at 10:00:10 is refused
        // and one at 10:00:15 is accepted. If now is earlier than last, as when the clock goes
        // back, the call is accepted and resets last.
        if (_last is { } last && now >= last && now - last < _interval)
            return false;
        _last = now;
        return true;
    }
}
