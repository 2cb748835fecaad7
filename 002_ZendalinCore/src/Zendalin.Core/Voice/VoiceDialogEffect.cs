namespace Zendalin.Core.Voice;

public enum VoiceDialogEffect
{
    None,
    Relisten,
    ReportEnded,
}
