/*
 * Checks how NetworkRetryPolicy maps exceptions and HTTP answers to failure kinds, along with its
 * retry and delay rules. It also covers the voice problem derived from an upload failure and the
 * probe schedule of VoiceNetworkWatch, which runs on a clock the test advances.
 */
using System.Net.Sockets;
using Xunit;
using Zendalin.Core;
using Zendalin.Core.Input;
using Failure = Zendalin.Core.NetworkRetryPolicy.Failure;

namespace Zendalin.Tests;

public class NetworkRetryPolicyTests
{
    /// <summary>
    /// The socket error sits two levels down, so classification has to walk the inner exceptions to
    /// find the reset.
    /// </summary>
    private static readonly HttpRequestException Reset =
        new("reset", new IOException("reset", new SocketException((int)SocketError.ConnectionReset)));

    [Fact]
    public void TransportFailuresAreClassifiedThroughInnerExceptions()
    {
        var refused = new HttpRequestException(HttpRequestError.ConnectionError, "refused", new SocketException((int)SocketError.ConnectionRefused));
        Assert.Equal(Failure.Unreachable, NetworkRetryPolicy.Classify(refused, false));
        Assert.Equal(Failure.Offline, NetworkRetryPolicy.Classify(new HttpRequestException(HttpRequestError.NameResolutionError), false));
        Assert.Equal(Failure.Timeout, NetworkRetryPolicy.Classify(new TaskCanceledException("t", new TimeoutException()), false));
        Assert.Equal(Failure.ConnectionLost, NetworkRetryPolicy.Classify(Reset, false));
        // A bare cancellation with the flag true classifies as null, and so does an exception
        // unrelated to the network.
        Assert.Null(NetworkRetryPolicy.Classify(new TaskCanceledException(), true));
        Assert.Null(NetworkRetryPolicy.Classify(new InvalidOperationException(), false));
    }

    [Fact]
    public void HttpStatusAndErrorCodeDecideWhetherToRetry()
    {
        var quota = NetworkRetryPolicy.ClassifyHttp(429, NetworkRetryPolicy.ErrorCodeFromBody("""{"error":{"code":"daily_limit","message":""}}"""));
        Assert.Equal(Failure.Rejected, quota);
        // A 429 with a quota code is Rejected and never retried. ServerBusy is retried until the
        // attempt number reaches MaxAttempts.
        Assert.False(NetworkRetryPolicy.ShouldRetry(quota, 1, false, false));
        var busy = NetworkRetryPolicy.ClassifyHttp(500, NetworkRetryPolicy.ErrorCodeFromBody("""{"error":"server_busy"}"""));
        Assert.Equal(Failure.ServerBusy, busy);
        Assert.True(NetworkRetryPolicy.ShouldRetry(busy, 1, false, false));
        Assert.False(NetworkRetryPolicy.ShouldRetry(busy, NetworkRetryPolicy.MaxAttempts, false, false));
        // The delay text counts seconds, so "2" gives 2000 ms, and "600" is capped at MaxDelayMs.
        Assert.Equal(2000, NetworkRetryPolicy.DelayMs(busy, "2"));
        Assert.Equal(NetworkRetryPolicy.MaxDelayMs, NetworkRetryPolicy.DelayMs(busy, "600"));
    }

    [Fact]
    public void UploadFailureBecomesAVoiceNetworkProblem()
    {
        // The same reset maps to Poor, or to Offline when the last flag is true. A backend 500
        // yields no network problem.
        Assert.Equal(VoiceNetworkCheck.Problem.Poor, VoiceNetworkCheck.ForUploadFailure(Reset, false, false));
        Assert.Equal(VoiceNetworkCheck.Problem.Offline, VoiceNetworkCheck.ForUploadFailure(Reset, false, true));
        Assert.Null(VoiceNetworkCheck.ForUploadFailure(new BackendException(500, null), false, true));
    }

    [Fact]
    public async Task WatchProbesOnStartThenOnlyAfterTheIntervalAndDropsStaleRounds()
    {
        var now = DateTimeOffset.UnixEpoch;
        var probes = 0;
        var watch = new VoiceNetworkWatch(_ => { probes++; return Task.FromResult<Failure?>(Failure.Timeout); }, () => false, () => now);
        // Before Start, a tick neither probes nor reports.
        Assert.Null(await watch.TickAsync());
        var epoch = watch.Start();
        // The first tick after Start probes at once and reports Poor with the epoch that Start
        // returned. Later ticks wait for ProbeInterval, so there are two probes here.
        Assert.Equal((VoiceNetworkCheck.Problem.Poor, epoch), await watch.TickAsync());
        Assert.Null(await watch.TickAsync());
        now += VoiceNetworkWatch.ProbeInterval;
        Assert.NotNull(await watch.TickAsync());
        Assert.Equal(2, probes);
        watch.Stop();
        now += VoiceNetworkWatch.ProbeInterval;
        // After Stop the watch reports nothing, even once the interval has passed again.
        Assert.Null(await watch.TickAsync());
    }
}
