using Zendalin.Core.Dictate;
using Zendalin.Core.History;

namespace Zendalin.App;

/// <summary>
/// Which dictation rounds go into history: a round that settles with text, or one whose recording
/// the session kept after the network gave out (a failed row the user can retry).
/// </summary>
internal static class DictateHistoryRecording
{
    public static HistoryEntryDraft? ForTransition(DictateSessionState? previous, DictateSessionState current)
    {
        // Only the step from a non-idle stage into Idle counts, so each round yields at most one
        // draft. A first state or a cancelled round yields nothing.
        if (previous is null || previous.Stage == DictateStage.Idle || current.Stage != DictateStage.Idle || current.IsCancelled)
        {
            return null;
        }
        // A successful row needs both a delivery and non-blank text.
        if (current.Delivery is not null && !string.IsNullOrWhiteSpace(current.Text))
        {
            return new HistoryEntryDraft(InteractionKind.Dictation, current.Text, InteractionLog.StatusOk,
                current.RequestId, current.UploadedWav);
        }
        // A failed row is kept only with its audio, so it can be retried. Its text falls back to
        // Message when HistoryMessage is blank.
        if (current.KeptInHistory && current.UploadedWav is not null)
        {
            return new HistoryEntryDraft(InteractionKind.Dictation,
                string.IsNullOrWhiteSpace(current.HistoryMessage) ? current.Message : current.HistoryMessage,
                InteractionLog.StatusFailed, current.RequestId, current.UploadedWav);
        }
        return null;
    }
}
