/*
 * Polls an injected order-status fetch every two seconds for up to ten minutes and reports whether
 * the order became paid, the deadline passed or the token was cancelled. The delay, fetch and
 * clock are passed in, so the loop can run without real time passing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zendalin.Core.Pay;

/// <summary>
/// Each factory sets exactly one of the three flags; ProUntil holds the paid status's value and is
/// 0 otherwise.
/// </summary>
public sealed record AlipayPollOutcome(bool Paid, long ProUntil, bool TimedOut, bool Cancelled)
{
    internal static AlipayPollOutcome OfPro(long p) => new(true, p, false, false);
    internal static readonly AlipayPollOutcome Timeout = new(false, 0, true, false);
    internal static readonly AlipayPollOutcome Cancel = new(false, 0, false, true);
}

public static class AlipayOrderPoller
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan Deadline = TimeSpan.FromMinutes(10);

    public static async Task<AlipayPollOutcome> PollUntilPaidAsync(
        Func<CancellationToken, Task<AlipayOrderStatus>> fetchStatus,
        Func<TimeSpan, CancellationToken, Task> delay,
        Func<DateTimeOffset> now,
        CancellationToken ct = default)
    {
        var end = now() + Deadline;
        while (!ct.IsCancellationRequested && now() < end)
        {
            // Each pass waits before fetching, so the first fetch comes one interval after the
            // call; a cancelled wait returns Cancel.
            try { await delay(Interval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return AlipayPollOutcome.Cancel; }
            if (ct.IsCancellationRequested) return AlipayPollOutcome.Cancel;

            AlipayOrderStatus? status = null;
            // A cancellation exception returns Cancel only when this token is cancelled; any other
            // failure leaves status null and the loop retries.
            try { status = await fetchStatus(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return AlipayPollOutcome.Cancel; }
            catch { /* 端点抖动，下一拍再查 */ }
            if (status != null && status.IsPaid)
                return AlipayPollOutcome.OfPro(status.ProUntil);
        }
        // When the loop exits with the token cancelled, the result is Cancel even if the deadline
        // has also passed.
        return ct.IsCancellationRequested ? AlipayPollOutcome.Cancel : AlipayPollOutcome.Timeout;
    }
}
