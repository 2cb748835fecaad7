/*
 * Maps a feedback submission's outcome to the message the user sees. A sent report shows nothing,
 * a limited one shows the server's message or a default localized notice, an offline one shows a
 * fixed localized notice, and any other outcome shows the service-unavailable message.
 */
namespace Zendalin.Core.Feedback;

using Zendalin.Core.I18n;

/// <summary>The outcome of submitting a feedback report.</summary>
public enum FeedbackSubmitOutcome { Sent, Limited, Failed, Offline }

public sealed record FeedbackSubmitResult(FeedbackSubmitOutcome Outcome, string? Message = null) {
    public string? UserMessage => Outcome switch {
        FeedbackSubmitOutcome.Sent => null,
        FeedbackSubmitOutcome.Limited => string.IsNullOrWhiteSpace(Message)
            ? L.T("操作有点频繁，请稍后再试")
            : Message,
        FeedbackSubmitOutcome.Offline => L.T("网络异常，请稍后再试"),
        _ => BackendException.ServiceUnavailableMessage,
    };
}
