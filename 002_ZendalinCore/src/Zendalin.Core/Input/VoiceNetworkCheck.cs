/*
 * Turns a failed voice upload or a probe result into one of two problems, Offline or Poor, and
 * picks the Chinese source text for each situation. ForUploadFailure runs
 * NetworkRetryPolicy.Classify and then For, while VoiceNetworkWatch calls For directly on its
 * probe results.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// 录音和上传时碰到的网络问题：归成哪一类、跟用户怎么说。
/// 文案返回中文原文，由调用方 <c>L.T</c> 翻译。
/// </summary>
public static class VoiceNetworkCheck
{
    /// <summary>
    /// Offline is value 0, so a default Problem reads as having no network.
    /// </summary>
    public enum Problem
    {
        /// <summary>没有网络。</summary>
        Offline,
        /// <summary>有网但连接不佳：超时、连不上、中途断开。</summary>
        Poor,
    }

    /// <summary>没留下录音时的提示。</summary>
    public static string Notice(Problem problem) => problem == Problem.Offline
        ? "没有网络，请联网后再试"
        : "网络连接不佳，请稍后再试";

    /// <summary>录音已存进历史时的提示。</summary>
    public static string KeptAsk(Problem problem) => problem == Problem.Offline
        ? "没有网络，已录的内容存在历史里"
        : "网络连接不佳，已录的内容存在历史里";

    /// <summary>历史里那一条的说明；<paramref name="retryable"/> 为 true 时提示可以在那里重试。</summary>
    public static string HistoryMessage(Problem problem, bool retryable) => (problem, retryable) switch
    {
        (Problem.Offline, true) => "没有网络，可在这里重试",
        (Problem.Offline, false) => "没有网络",
        (_, true) => "网络连接不佳，可在这里重试",
        _ => "网络连接不佳",
    };

    /// <summary>上传失败是不是网络问题；不是（或调用方已取消）返回 null。系统报告离线时一律算没有网络。</summary>
    public static Problem? ForUploadFailure(Exception error, bool cancelled, bool systemOffline)
    {
        // Caller cancellation or a non-network exception ends here with null, before the offline
        // flag is looked at.
        if (NetworkRetryPolicy.Classify(error, cancelled) is not { } failure) return null;
        // The system's offline report overrides the classified cause: a SocketException TimedOut
        // gives Timeout, which For turns into Poor, unless the system reports offline, which gives
        // Offline.
        return systemOffline ? Problem.Offline : For(failure);
    }

    /// <summary>连接层的失败对应哪类问题；服务端给了响应的失败不算网络问题。</summary>
    internal static Problem? For(NetworkRetryPolicy.Failure failure) => failure switch
    {
        NetworkRetryPolicy.Failure.Offline => Problem.Offline,
        NetworkRetryPolicy.Failure.Unreachable or NetworkRetryPolicy.Failure.Timeout
            or NetworkRetryPolicy.Failure.ConnectionLost => Problem.Poor,
        _ => null,
    };
}
