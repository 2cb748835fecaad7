using System.Collections.Generic;

namespace Zendalin.Core.Input;

/// <summary>
/// Which opt-out marker formats an insertion writes next to the text: a borrowed
/// clipboard (restored afterwards) is kept out of clipboard monitors, clipboard
/// history and cloud sync; a kept copy is only kept out of cloud sync.
/// </summary>
public static class ClipboardWriteMarkers
{
    /// <summary>Asks clipboard monitors to ignore the entry.</summary>
    public const string ExcludeFromMonitorsFormat = "ExcludeClipboardContentFromMonitorProcessing";

    /// <summary>Keeps the entry out of clipboard history.</summary>
    public const string HistoryFormat = "CanIncludeInClipboardHistory";

    /// <summary>
    /// The marker formats for a write of the given kind.
    /// </summary>
    public static IReadOnlyList<string> FormatsFor(ClipboardWriteKind kind) =>
        kind == ClipboardWriteKind.Borrowed ? BorrowedMarkers : KeptMarkers;

    /// <summary>
    /// The marker value: a four-byte zero DWORD.
    /// </summary>
    public static byte[] ValueFor(string format) => new byte[4];

    /// <summary>
    /// The write kind a plan earns: a plan that restores the clipboard borrows it.
    /// </summary>
    public static ClipboardWriteKind KindFor(TextDeliveryPlan plan) =>
        plan.RestoreClipboard ? ClipboardWriteKind.Borrowed : ClipboardWriteKind.KeptCopy;

    /// <summary>
    /// A borrowed clipboard is restored afterwards, so its transient text is kept out of monitors,
    /// history and cloud sync. FormatsFor hands out this array itself, so all callers share it.
    /// </summary>
    private static readonly string[] BorrowedMarkers =
    {
        ExcludeFromMonitorsFormat, HistoryFormat, ClipboardCloudSync.DoNotUploadFormat,
    };

    /// <summary>
    /// A kept copy stays visible to monitors and history. Only the cloud upload is opted out.
    /// </summary>
    private static readonly string[] KeptMarkers = { ClipboardCloudSync.DoNotUploadFormat };
}
