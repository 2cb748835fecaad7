namespace Zendalin.Core.Input;

/// <summary>
/// The fixed timings behind transferring recognised text into another app, as pure decision
/// logic so it's testable without Windows — the side effects (reading shortcut state,
/// pressing Ctrl ourselves, sleeping) stay with the caller.
/// </summary>
public static class PasteTiming {
	/// <summary>How long to let the target app settle before pasting.</summary>
	public static readonly TimeSpan SettleBeforePaste = TimeSpan.FromMilliseconds(80);

	/// <summary>How long a pasted recognition result should sit on the clipboard, in case the
	/// target app reads it asynchronously after our ctrl+v.</summary>
	public static readonly TimeSpan ClipboardRestoreDelay = TimeSpan.FromMilliseconds(1200);

	/// <summary>
	/// How long to wait for held modifiers to be physically released before sending ctrl+v.
	/// A lingering non-Ctrl modifier is not a hazard for ctrl+v (the target still receives
	/// Paste), so the wait is bounded.
	/// </summary>
	public static readonly TimeSpan ModifierReleaseTimeout = TimeSpan.FromMilliseconds(600);

	/// <summary>How often to re-read the shortcut state while polling.</summary>
	public static readonly TimeSpan ModifierPollInterval = TimeSpan.FromMilliseconds(15);

	/// <summary>
	/// Whether to keep waiting for held modifiers to release before pressing the paste
	/// combination on the user's behalf: while any is held, up to
	/// <see cref="ModifierReleaseTimeout"/>.
	/// </summary>
	public static bool ShouldWaitForModifiers(HeldModifiers held, TimeSpan waited) =>
		held.Any && waited < ModifierReleaseTimeout;
}
