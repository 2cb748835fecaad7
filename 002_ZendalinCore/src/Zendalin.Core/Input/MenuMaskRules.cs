namespace Zendalin.Core.Input;

/// <summary>
/// The decision table behind masking lone Alt/Win presses: when a configured hotkey holds
/// such a modifier, the hook masks it so the app never sees a naked Alt/Win hold or release,
/// which would otherwise open the menu bar or the Start menu. Kept free of platform code so
/// the rules can be tested directly, like <see cref="PasteTiming"/>.
/// </summary>
public static class MenuMaskRules
{
	/// <summary>
	/// Masking starts when a modifier is pressed while it isn't already held, no other
	/// modifier is held, and its side is one of <paramref name="mask"/> (the union of the
	/// configured shortcuts' sides worth masking).
	/// </summary>
	public static bool ShouldMaskOnPress(HookedKey pressed, bool alreadyHeld, bool otherModifierHeld, ShortcutSides mask) {
		// Sides are bit flags, so a press whose side isn't in the mask never masks, and an empty
		// mask masks nothing.
		return !alreadyHeld && !otherModifierHeld && (mask & HookedKeys.SideOf(pressed)) != 0;
	}

	/// <summary>True only for the two keys whose lone press has a destination outside the
	/// app: Alt toggles the focused app's menu bar, the Win keys reach the Start menu.</summary>
	public static bool IsMaskable(HookedKey key) {
		var s = HookedKeys.ModifierOf(key);
		return s is ShortcutModifiers.Alt or ShortcutModifiers.Win;
	}

	/// <summary>
	/// Whether a press should start a mask. Nothing is masked when the key is already held,
	/// another modifier is held, or the key isn't Alt/Win. While <paramref name="capturing"/>
	/// is true every maskable press masks; otherwise only one that an active modifier-only
	/// shortcut is made of.
	/// </summary>
	public static bool ShouldMaskOnPress(HookedKey pressed, bool alreadyHeld, bool otherModifierHeld,
		IEnumerable<KeyboardShortcut> active, bool capturing = false) {

		// These checks come before the capture check, so capturing never masks a key that is
		// already held, a press during another modifier's hold, or a non-Alt/Win key.
		if (alreadyHeld || otherModifierHeld || !IsMaskable(pressed)) return false;
		if (capturing) return true;

		// Modifiers is compared with ==, so a shortcut that pairs this modifier with another one
		// never qualifies.
		var modifier = HookedKeys.ModifierOf(pressed);
		var side = HookedKeys.SideOf(pressed);
		// A modifier-only shortcut on exactly this key's modifier, naming either no side or
		// this key's side.
		return active.Any(s => s is { IsModifierOnly: true } &&
			s.Modifiers == modifier && (s.Sides == ShortcutSides.None || s.Sides == side));
	}

	/// <summary>
	/// Whether a key-up should be swallowed given the keys still held: true when those keys
	/// together make up exactly Alt or exactly Win.
	/// </summary>
	public static bool ShouldMaskOnRelease(IEnumerable<HookedKey> held) {
		// Sides collapse to modifiers, so Left and Right Alt held together still count as exactly
		// Alt, while Alt plus Shift doesn't. An empty set gives None and never masks.
		var heldModifiers = held.Aggregate(ShortcutModifiers.None, (s, k) => s | HookedKeys.ModifierOf(k));
		return heldModifiers is ShortcutModifiers.Alt or ShortcutModifiers.Win;
	}
}
