namespace Zendalin.Core.Input;

/// <summary>
/// Pure termination verdict for the clipboard write.
/// </summary>
public static class ClipboardWriteClassifier
{
    /// <summary>
    /// There are only two verdicts. Any write that did not succeed, whatever the cause, is
    /// WriteFailed.
    /// </summary>
    public static ClipboardWriteVerdict Classify(bool written) =>
        written ? ClipboardWriteVerdict.Written : ClipboardWriteVerdict.WriteFailed;
}
