namespace Zendalin.Core.Input;

/// <summary>Convenience facade over <see cref="ShortcutGroupDetector"/> for callers that
/// match dictation combinations only.</summary>
/// <remarks>
/// Every configured shortcut is bound to <see cref="HotkeyAction.Dictate"/>. Pure logic with
/// no platform dependencies — fed <see cref="KeyEvent"/>s by the caller's hook — so the
/// transitions are unit-testable.
/// </remarks>
public sealed class ShortcutSetDetector {
	/// <summary>The live detector behind this facade.</summary>
	private readonly ShortcutGroupDetector _groups;

	/// <summary>
	/// With null shortcuts the detector has no bindings and never fires. Every shortcut maps to
	/// Dictate, so which one fired isn't reported.
	/// </summary>
	public ShortcutSetDetector(IEnumerable<KeyboardShortcut>? shortcuts = null) =>
		_groups = new ShortcutGroupDetector((shortcuts ?? []).Select(s => (HotkeyAction.Dictate, s)));

	/// <summary>Every configured shortcut that can drive dictation.</summary>
	public IReadOnlyList<KeyboardShortcut> Shortcuts => _groups.Shortcuts;

	/// <summary>The Alt/Win sides the menu mask swallows — see
	/// <see cref="ShortcutGroupDetector.MenuMaskSides"/>; empty when no modifier-only
	/// combination is configured.</summary>
	public ShortcutSides MenuMaskSides => _groups.MenuMaskSides;

	/// <summary>The first configured shortcut, or null when none is configured.</summary>
	public KeyboardShortcut? Shortcut => Shortcuts.FirstOrDefault();

	/// <summary>Whether the last fed event should be swallowed rather than reach the
	/// app.</summary>
	public bool SwallowsTrigger { get; private set; }

	/// <summary>Feeds one raw event; returns true when it completes a configured
	/// combination.</summary>
	public bool Feed(KeyEvent e) {
		var fired = _groups.Feed(e, out var swallow);
		// This is overwritten on every Feed, so it only describes the most recent event.
		SwallowsTrigger = swallow;
		return fired is not null;
	}

	public void Forget(HookedKey key) => _groups.Forget(key);
}
