namespace Zendalin.Platform;

/// <summary>投递之后原剪贴板的下落。</summary>
public enum ClipboardRestoreState
{
    NotAttempted,
    Pending,
    RestoredAllFormats,
    RestoredText,
    Cleared,
    ClearedNonText,
    ClearedUnknown,
    SkippedClipboardChanged,
    SkippedPasteNotDelivered,
    SkippedUnconfirmedTarget,
    KeptAfterMissedInsertion,
    Failed,
}
