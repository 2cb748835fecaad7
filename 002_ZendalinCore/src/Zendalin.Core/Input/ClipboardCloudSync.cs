namespace Zendalin.Core.Input;

/// <summary>
/// DoNotUploadValue allocates a new array on every call, so no caller can alter another's marker
/// bytes.
/// </summary>
public static class ClipboardCloudSync
{
    /// <summary>
    /// The cloud-clipboard opt-out marker's native format name.
    /// </summary>
    public const string DoNotUploadFormat = "CanUploadToCloudClipboard";

    /// <summary>
    /// "Don't upload": a four-byte zero DWORD.
    /// </summary>
    public static byte[] DoNotUploadValue() => new byte[4];
}
