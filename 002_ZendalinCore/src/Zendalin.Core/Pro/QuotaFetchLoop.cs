/*
 * Runs at most one quota fetch loop at a time, tracked by _cts under _sync. Restart installs a new
 * token source and cancels the old one, while Stop detaches the current one and cancels it. Each
 * pass checks login, then fetches, and ends on success or cancellation. A failure waits
 * QuotaFetchRetry.DelayAfterFailure(failures): 5 s, 15 s, 1 min, 5 min, then 15 min for every
 * later failure.
 */
using System.Threading;

namespace Zendalin.Core.Pro;

/// <summary>
/// 额度快照的进程内拉取循环：登录期间反复拉取，成功、登出或被取消即停；
/// 失败按 <see cref="QuotaFetchRetry.DelayAfterFailure"/> 退避后重试。
///
/// <see cref="Restart"/> 取消上一个循环再起一个新的；<see cref="Stop"/> 直接收齐。
/// </summary>
public sealed class QuotaFetchLoop
{
    private readonly Func<CancellationToken, Task<bool>> _fetch;
    private readonly Func<bool> _loggedIn;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _cts;
    private readonly Lock _sync = new();

    /// <summary>
    /// 失败后的退避由 <see cref="QuotaFetchRetry"/> 决定。
    /// </summary>
    /// <param name="fetch">
    /// 一次快照刷新，返回是否成功且已生效。抛出的异常按失败处理：循环退到下一次重试。
    /// </param>
    /// <param name="loggedIn">供各处判断"当前应不应该已经登录完了"。</param>
    /// <param name="delay">退避等待。</param>
    public QuotaFetchLoop(
        Func<CancellationToken, Task<bool>> fetch,
        Func<bool> loggedIn,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        ArgumentNullException.ThrowIfNull(loggedIn);
        ArgumentNullException.ThrowIfNull(delay);

        _fetch = fetch;
        _loggedIn = loggedIn;
        _delay = delay;
    }

    /// <summary>
    /// 停掉上一个循环、开始一个新的（登录 / 恢复会话时调）。返回新循环的任务，
    /// 测试用这个任务等确定的那一刻，不再 Delay 试错。
    /// </summary>
    public Task Restart()
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        using (var _ = _sync.EnterScope())
        {
            previous = _cts;
            _cts = cts;
        }
        // Cancel runs outside the lock, so callbacks that cancellation triggers synchronously
        // never execute while _sync is held.
        Cancel(previous);
        // RunAsync runs synchronously until its first await, so the first login check and the
        // fetch start on the caller's thread.
        return RunAsync(cts);
    }

    /// <summary>
    /// 取下当前循环的 CTS 并取消它。
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? detached;
        using (var _ = _sync.EnterScope())
        {
            detached = _cts;
            _cts = null;
        }
        Cancel(detached);
    }

    private async Task RunAsync(CancellationTokenSource cts)
    {
        // 取消或被 Restart / Stop 取代后停下。
        var ct = cts.Token;

        var failures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!_loggedIn())
                    break;

                bool refreshed;
                try
                {
                    refreshed = await _fetch(ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Any exception counts as a plain failure, including cancellation thrown by
                    // fetch. The cancellation check just below then ends the loop instead of
                    // backing off.
                    refreshed = false;
                }
                if (refreshed || ct.IsCancellationRequested)
                    break;

                // failures starts at 1 on the first failed fetch, which selects Backoff[0], 5 s.
                failures++;
                try
                {
                    await _delay(QuotaFetchRetry.DelayAfterFailure(failures), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A Restart or Stop during the wait ends the loop at once.
                    break;
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            using (var _ = _sync.EnterScope())
            {
                // A replaced loop that finishes late must not clear the newer loop's token source,
                // so _cts is reset only if it still points to this one.
                if (ReferenceEquals(_cts, cts))
                    _cts = null;
            }

            // Disposing here can race with a Stop that already took this source, which is why
            // Cancel ignores ObjectDisposedException.
            cts.Dispose();
        }
    }

    private static void Cancel(CancellationTokenSource? cts)
    {
        if (cts is null)
            return;
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 循环已结束并释放了 CTS，这次取消没有对象。
        }
    }
}
