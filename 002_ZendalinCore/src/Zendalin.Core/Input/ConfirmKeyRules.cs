using Zendalin.Core.Overlay;

namespace Zendalin.Core.Input;

/// <summary>
/// Whether a key press confirms the overlay: no press does, whatever the overlay state or source.
/// </summary>
public static class ConfirmKeyRules
{
    /// <summary>
    /// The arguments are ignored, and the result is false for every combination.
    /// </summary>
    public static bool ShouldConfirm(bool overlayVisible, bool isRecording, OverlaySource source) => false;
}
