namespace Zendalin.Core.Dictate;

using Zendalin.Core.Ask;

public enum DictateAudioCue {
    None,
    RecordingStarted,
    RecordingStopped,
    RecordingCancelled,
}

/// <summary>
/// Derive completed start, stop, and cancel cues at one session-state owner.
/// Navigator publishes replace the current state in place today, so observed
/// Recording edges can collapse when the start and end land in the same redraw.
/// A same-publish cancellation is rare and deliberately gets no optimistic
/// cancel cue, because that edge is also normal finalisation.
/// </summary>
public static class DictateAudioCues {
    public static DictateAudioCue ForTransition(DictateSessionState? previous, DictateSessionState current)
        => For(
            previous != null,
            previous?.Stage == DictateStage.Recording,
            current.Stage == DictateStage.Recording,
            previous?.IsCancelled == true,
            current.IsCancelled);

    public static DictateAudioCue ForTransition(AskSessionState? previous, AskSessionState current)
        => For(
            previous != null,
            previous?.Stage == AskStage.Recording,
            current.Stage == AskStage.Recording,
            previous?.IsCancelled == true,
            current.IsCancelled);

    private static DictateAudioCue For(
        bool hasPrevious,
        bool was,
        bool now,
        bool wasCancelled,
        bool nowCancelled)
    {
        // A first state that is already Recording counts as a start, because a null previous reads
        // as not recording.
        if (!was && now) return DictateAudioCue.RecordingStarted;
        // Checked before stop, so a publish that cancels and leaves Recording gives a cancel cue,
        // not a stop. With no previous state there is no edge to cancel from.
        if (hasPrevious && nowCancelled && !wasCancelled) return DictateAudioCue.RecordingCancelled;
        if (was && !now) return DictateAudioCue.RecordingStopped;
        return DictateAudioCue.None;
    }
}
