/*
 * Classifies failed requests and tells callers whether to retry and how long to wait. Exceptions
 * without a response go through Classify, HTTP errors through ClassifyHttp with a code taken by
 * ErrorCodeFromBody; the resulting Failure then feeds ShouldRetry, DelayMs and WireName. With
 * MaxAttempts at 3, a caller makes at most two retries after the first try.
 */
using System.Globalization;
using System.Net.Sockets;

namespace Zendalin.Core;

/// <summary>
/// 网络失败的分类与重试规则：一次失败算哪一类、值不值得再试、等多久、诊断记录里叫什么。
/// 发请求和等待都在调用方。
/// </summary>
public static class NetworkRetryPolicy
{
    /// <summary>一次请求最多尝试几次（含第一次）。</summary>
    public const int MaxAttempts = 3;

    /// <summary>两次尝试之间最多等多久；服务端 Retry-After 更长也只等这么久。</summary>
    public const int MaxDelayMs = 5000;

    /// <summary>
    /// Offline is the default value; WireName maps Rejected, and any value it does not list, to
    /// "rejected".
    /// </summary>
    public enum Failure
    {
        /// <summary>没有网络：域名解析不了、网络不可达。</summary>
        Offline,
        /// <summary>有网但连不上服务器：连接被拒、TLS 握手失败。</summary>
        Unreachable,
        /// <summary>超时。</summary>
        Timeout,
        /// <summary>连接中途断开。</summary>
        ConnectionLost,
        /// <summary>请求太频繁（429）。</summary>
        RateLimited,
        /// <summary>服务端忙：502 / 503 / 504 或 server_busy。</summary>
        ServerBusy,
        /// <summary>服务端出错：其余 5xx。</summary>
        ServerError,
        /// <summary>请求本身被拒，再试结果也一样。</summary>
        Rejected,
    }

    /// <summary>诊断记录里的原因名。</summary>
    public static string WireName(Failure failure) => failure switch
    {
        Failure.Offline => "offline",
        Failure.Unreachable => "unreachable",
        Failure.Timeout => "timeout",
        Failure.ConnectionLost => "connection_lost",
        Failure.RateLimited => "rate_limited",
        Failure.ServerBusy => "server_busy",
        Failure.ServerError => "server_error",
        _ => "rejected",
    };

    /// <summary>
    /// 把一次没拿到响应的失败归类；调用方自己取消的、以及不是网络原因的异常返回 null。
    /// </summary>
    public static Failure? Classify(Exception error, bool cancelled)
    {
        // Caller cancellation is checked first, so even a timeout exception gives null when
        // cancelled is true.
        if (cancelled) return null;
        // Keeps the first weak guess met while walking inward; a specific match found deeper in
        // the chain still returns instead.
        Failure? fallback = null;
        // Walks from the outer exception inward: an HttpRequestException wrapping a
        // SocketException HostUnreachable gives Offline rather than ConnectionLost.
        for (Exception? e = error; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case SocketException socket:
                    return FromSocket(socket.SocketErrorCode);
                // An OperationCanceledException here is one the caller did not ask for, such as
                // HttpClient's own timeout, so it counts as Timeout.
                case TimeoutException or OperationCanceledException:
                    return Failure.Timeout;
                case HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }:
                    return Failure.Offline;
                case HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError }:
                    // ??= keeps an earlier guess, so an outer Unreachable is not replaced by an
                    // inner IOException's ConnectionLost.
                    fallback ??= Failure.Unreachable;
                    break;
                // IOException matches its subclasses too, so any other I/O error falls back to
                // ConnectionLost unless something more specific follows.
                case HttpRequestException or IOException:
                    fallback ??= Failure.ConnectionLost;
                    break;
            }
        }
        // Null when nothing in the chain is network-related, such as a bare ArgumentException.
        return fallback;
    }

    /// <summary>把一个失败的 HTTP 状态（连同响应体里的错误码）归类。</summary>
    public static Failure ClassifyHttp(int status, string? errorCode)
    {
        // server_busy in the body wins over the status, so even a 400 with that code counts as
        // ServerBusy.
        if (errorCode == "server_busy") return Failure.ServerBusy;
        // Arms are tried in order: 502 to 504 are taken before the general >= 500 arm, and every
        // status below 500 other than 408 and 429, including 2xx, becomes Rejected.
        return status switch
        {
            408 => Failure.Timeout,
            // 429 带别的错误码（比如额度用完）等几秒也不会好
            429 => errorCode is null or "rate_limited" ? Failure.RateLimited : Failure.Rejected,
            502 or 503 or 504 => Failure.ServerBusy,
            >= 500 => Failure.ServerError,
            _ => Failure.Rejected,
        };
    }

    /// <summary>响应体 {"error":{"code":…}} / {"error":"code"} 里的错误码；没有返回 null。</summary>
    public static string? ErrorCodeFromBody(string? body)
        => BackendError.TryParse(body)?.Code is { Length: > 0 } code ? code : null;

    /// <summary>
    /// 第 <paramref name="attempt"/> 次（从 1 数）失败后要不要再试。没网、被拒、已经开始往外吐结果（<paramref name="streamed"/>）
    /// 或者调用方已取消都不再试。
    /// </summary>
    public static bool ShouldRetry(Failure failure, int attempt, bool streamed, bool cancelled)
        => !cancelled
            && !streamed
            && attempt < MaxAttempts
            && failure is not (Failure.Offline or Failure.Rejected);

    /// <summary>
    /// 下一次尝试前等多少毫秒。服务端给了 Retry-After（秒数或 HTTP 日期）就听它的，最多等 <see cref="MaxDelayMs"/>。
    /// </summary>
    public static int DelayMs(Failure failure, string? retryAfter)
    {
        // The server's hint is clamped to 0 through MaxDelayMs: Retry-After 2 gives 2000 ms, 30
        // gives 5000 ms, and a date already past gives 0.
        if (RetryAfterMs(retryAfter) is { } server) return (int)Math.Clamp(server, 0, MaxDelayMs);
        // Without a usable hint: 1000 ms for RateLimited or ServerBusy, 500 ms for any other
        // failure.
        return failure is Failure.RateLimited or Failure.ServerBusy ? 1000 : 500;
    }

    private static double? RetryAfterMs(string? retryAfter)
    {
        // Surrounding whitespace is trimmed; null or blank means no hint.
        var value = retryAfter?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        // NumberStyles.None accepts digits only, rejecting signs and spaces; seconds are capped at
        // MaxDelayMs before multiplying so a huge value stays small enough for the later clamp.
        if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            return Math.Min(seconds, MaxDelayMs) * 1000.0;
        // "r" is the RFC 1123 HTTP-date pattern; the result is milliseconds from now and is
        // negative for a past date.
        if (DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            return (at - DateTimeOffset.UtcNow).TotalMilliseconds;
        // Any other text counts as no hint and the default delay applies.
        return null;
    }

    /// <summary>
    /// Name-resolution and network-down codes count as Offline, refused connections as Unreachable,
    /// TimedOut as Timeout, and every other code, such as ConnectionReset, as ConnectionLost.
    /// </summary>
    private static Failure FromSocket(SocketError error) => error switch
    {
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
            or SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => Failure.Offline,
        SocketError.ConnectionRefused => Failure.Unreachable,
        SocketError.TimedOut => Failure.Timeout,
        _ => Failure.ConnectionLost,
    };
}
