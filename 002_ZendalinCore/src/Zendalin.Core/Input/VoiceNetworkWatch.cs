/*
 * Watches connectivity for one recording round at a time: Start opens a numbered round, the host
 * calls TickAsync repeatedly, and Stop ends the round. Every field sits behind one lock, but the
 * probe itself runs outside it, so at most one probe is in flight, and a probe whose round was
 * restarted, stopped or hit by a network change meanwhile has its verdict dropped.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// 录音期间盯着网络：系统报告离线立刻算没有网络；否则开录先探一次后端，之后每隔
/// <see cref="ProbeInterval"/> 再探，网络变化时马上重探。宿主定时调 <see cref="TickAsync"/>。
/// 结论带着 <see cref="Start"/> 发出的代号，调用方据此丢掉上一轮录音的迟到结论。
/// </summary>
public sealed class VoiceNetworkWatch(
    Func<CancellationToken, Task<NetworkRetryPolicy.Failure?>> probe,
    Func<bool> isSystemOffline,
    Func<DateTimeOffset> clock)
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(5);

    private readonly object gate = new();
    /// <summary>
    /// Round counter bumped by each Start, letting TickAsync notice a new round that began while it
    /// awaited the probe.
    /// </summary>
    private long epoch;
    private bool watching;
    private bool probing;
    /// <summary>
    /// Bumped by NotifyNetworkChanged; a probe whose snapshot no longer matches is dropped and does
    /// not schedule the next one.
    /// </summary>
    private long changes;
    /// <summary>
    /// Null means probe at the next tick; otherwise the earliest time the next probe may start.
    /// </summary>
    private DateTimeOffset? nextProbeAt;

    /// <summary>开始盯这一轮录音，返回这一轮的代号（从 1 起，不会是 0）。</summary>
    public long Start()
    {
        lock (gate)
        {
            watching = true;
            // Clearing the schedule makes the first tick of a new round probe at once.
            nextProbeAt = null;
            return ++epoch;
        }
    }

    public void Stop()
    {
        lock (gate) watching = false;
    }

    /// <summary>网络变了：正在探的那次作废，下一次 tick 立刻重探。</summary>
    public void NotifyNetworkChanged()
    {
        lock (gate)
        {
            changes++;
            nextProbeAt = null;
        }
    }

    /// <summary>看一眼网络；发现问题返回 (问题, 代号)，没盯着、没到时候或网络正常返回 null。</summary>
    public async Task<(VoiceNetworkCheck.Problem Problem, long Epoch)?> TickAsync(CancellationToken ct = default)
    {
        long current;
        long seen;
        lock (gate)
        {
            if (!watching) return null;
            current = epoch;
        }
        // The system offline check runs on every watched tick, ignoring the interval and any probe
        // in flight.
        if (isSystemOffline()) return (VoiceNetworkCheck.Problem.Offline, current);
        lock (gate)
        {
            // Skips while a probe is running or before the due time: a probe finishing at time t
            // sets the due time to t plus 5 seconds, and earlier ticks return null.
            if (probing || nextProbeAt is { } due && clock() < due) return null;
            probing = true;
            seen = changes;
        }

        NetworkRetryPolicy.Failure? failure;
        try
        {
            failure = await probe(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A probe that throws, cancellation included, is treated as finding no failure, so its
            // errors never surface as a problem.
            failure = null;
        }
        finally
        {
            lock (gate)
            {
                probing = false;
                // After a network change the schedule stays cleared, so the next tick probes again
                // at once.
                if (changes == seen) nextProbeAt = clock() + ProbeInterval;
            }
        }

        lock (gate)
        {
            // Checked after the probe, so a verdict that arrives after Stop, a new Start or a
            // network change is thrown away.
            if (!watching || epoch != current || changes != seen) return null;
        }
        return failure is { } f && VoiceNetworkCheck.For(f) is { } problem ? (problem, current) : null;
    }
}
