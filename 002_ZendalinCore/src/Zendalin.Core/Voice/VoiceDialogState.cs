namespace Zendalin.Core.Voice;

public enum VoiceDialogState
{
    Connecting,
    Listening,
    Thinking,
    Speaking,
    Ended,
}
