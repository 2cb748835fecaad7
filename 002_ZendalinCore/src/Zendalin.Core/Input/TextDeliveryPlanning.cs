namespace Zendalin.Core.Input;

/// <summary>
/// The paste/clipboard behavior for one delivery attempt: whether to send the paste, whether
/// to restore the clipboard afterwards, and the outcome to report after pasting.
/// </summary>
public sealed record TextDeliveryPlan(bool SendPaste, bool RestoreClipboard,
	TextDeliveryOutcome OutcomeAfterPaste);
