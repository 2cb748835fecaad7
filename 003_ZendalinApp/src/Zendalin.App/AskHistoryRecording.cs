using Zendalin.Core.Ask;
using Zendalin.Core.History;
using Zendalin.Core.Input;

namespace Zendalin.App;

/// <summary>
/// Which Ask rounds go into history: a round that settles with an answer, or one whose recording
/// the session kept after the network gave out (a failed row the user can retry).
/// </summary>
internal static class AskHistoryRecording
{
    private const string TranslateVerb = "翻译";

    public static HistoryEntryDraft? ForTransition(AskSessionState? previous, AskSessionState current)
    {
        // Only the step that brings a round that had started back to Idle, without cancelling, can
        // record; every other transition, including one with no previous state, records nothing.
        if (previous is null || previous.Stage == AskStage.Idle || current.Stage != AskStage.Idle || current.IsCancelled)
        {
            return null;
        }
        var kind = current.IsSelectionTranslation ? InteractionKind.SelectionQuestion : InteractionKind.SpeechQuestion;
        var verb = current.Action == HotkeyAction.Translate ? TranslateVerb : null;
        if (current.Delivery is not null && !string.IsNullOrWhiteSpace(current.Text))
        {
            return new HistoryEntryDraft(kind, current.Text, InteractionLog.StatusOk, current.RequestId, current.UploadedWav,
                current.InputText, current.TaskLabel, verb);
        }
        // A failed row is kept only with its uploaded recording, so a retry has audio to resend;
        // the message falls back to empty.
        if (current.KeptInHistory && current.UploadedWav is not null)
        {
            return new HistoryEntryDraft(kind, current.HistoryMessage ?? current.Message ?? "", InteractionLog.StatusFailed,
                current.RequestId, current.UploadedWav, current.InputText, current.TaskLabel, verb);
        }
        return null;
    }
}
