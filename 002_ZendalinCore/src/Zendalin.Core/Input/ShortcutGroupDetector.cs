namespace Zendalin.Core.Input;

/// <summary>Decodes a hook event stream into shortcut-action presses.</summary>
/// <remarks>
/// A combination with a main key fires on that key's down when the held modifier sides match
/// it; the key is then swallowed until it is released. A modifier-only combination fires on
/// the full release of a hold, provided no other key went down during the hold and the
/// combination's sides were held together at some point. Pure logic with no platform
/// dependencies — fed <see cref="KeyEvent"/>s by the caller's hook — so the transitions are
/// unit-testable.
/// </remarks>
public sealed class ShortcutGroupDetector {
	/// <summary>The modifier sides held right now.</summary>
	private int _held;

	/// <summary>Every modifier side pressed since the current hold started.</summary>
	private int _pressedSides;

	/// <summary>Set when another key went down during the current hold; a modifier-only
	/// combination then doesn't fire on release. Cleared when a new hold starts.</summary>
	private bool _foreign;

	/// <summary>Per main key: the action to fire for each held side mask, or null.</summary>
	private readonly Dictionary<string, HotkeyAction?[]> _mainKeyActions = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Per set of pressed sides: the modifier-only combination it completes.</summary>
	private readonly ModifierMatch?[] _modifierOnlyMatches = new ModifierMatch?[256];

	/// <summary>Per held side mask: the hold in which it was last reached.</summary>
	private readonly int[] _reachedInHold = new int[256];

	/// <summary>Main keys whose combination fired; swallowed until they are released.</summary>
	private readonly HashSet<string> _swallowedKeys = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Counts holds, so <see cref="_reachedInHold"/> never needs clearing per hold.</summary>
	private int _hold = 1;

	/// <summary>
	/// The tables are indexed by side mask 0–255, which is two side bits for each of four modifiers
	/// (see ModifiersOf). Feed then needs only array lookups.
	/// </summary>
	public ShortcutGroupDetector(IEnumerable<(HotkeyAction Action, KeyboardShortcut Shortcut)> bindings) {
		var all = bindings.ToArray();
		Shortcuts = all.Select(b => b.Shortcut).ToArray();
		// The Alt/Win sides that some modifier-only combination involves are the ones the
		// menu mask swallows.
		foreach (var m in new[] { HookedKey.LeftAlt, HookedKey.RightAlt, HookedKey.LeftWin, HookedKey.RightWin })
			if (all.Any(b => b.Shortcut.IsModifierOnly && b.Shortcut.MatchesTouched(HookedKeys.ModifierOf(m), HookedKeys.SideOf(m))))
				MenuMaskSides |= HookedKeys.SideOf(m);
		foreach (var (action, shortcut) in all) {
			// Every held-side mask this shortcut accepts is precomputed, so matching never calls
			// MatchesTouched per event.
			var masks = Enumerable.Range(0, 256)
				.Where(m => shortcut.MatchesTouched(ModifiersOf(m), (ShortcutSides)m)).ToArray();
			if (shortcut.Key is { } key) {
				// All bindings on the same main key share one 256-slot array.
				if (!_mainKeyActions.TryGetValue(key, out var candidates))
					_mainKeyActions[key] = candidates = new HotkeyAction?[256];
				// First binding wins per (main key, mask).
				foreach (var m in masks)
					candidates[m] ??= action;
			}
			else {
				// Each accepted mask points to the combination along with its full mask list, so a
				// release can check whether any accepted mask was reached during this hold.
				foreach (var m in masks)
					_modifierOnlyMatches[m] ??= new ModifierMatch(action, masks);
			}
		}
	}

	/// <summary>The union of the Alt/Win sides that configured modifier-only combinations
	/// involve — the bits <see cref="MenuMaskRules"/> swallows so a held Alt/Win never opens
	/// the menu bar or the Start menu. Empty when no such combination is configured.</summary>
	public ShortcutSides MenuMaskSides { get; }

	/// <summary>Every configured shortcut this detector matches.</summary>
	public IReadOnlyList<KeyboardShortcut> Shortcuts { get; }

	/// <summary>Feeds one raw event; returns the action whose combination this event
	/// completes, or <c>null</c>. <paramref name="swallow"/> is true when the event must not
	/// reach the app: a main key whose combination fired, from its down until its up.</summary>
	public HotkeyAction? Feed(KeyEvent e, out bool swallow) {
		swallow = false;
		// Side 0 means the key isn't a modifier, so it takes the main-key path below.
		var side = (int)HookedKeys.SideOf(e.Key);
		if (side != 0) {
			// Read before the update so that both the start of a hold and its full release can be
			// detected.
			var wasHeld = _held != 0;
			if (e.IsDown) _held |= side; else _held &= ~side;

			// The first modifier of a new hold starts it afresh.
			if (!wasHeld && _held != 0) StartNewHold();

			if (e.IsDown) {
				_pressedSides |= side;
				// Recorded only on a down. A mask left behind by a partial release (both sides
				// held, then one released) doesn't count as reached.
				_reachedInHold[_held] = _hold;
			}
			// Nothing fires until the last held side is released.
			if (!wasHeld || _held != 0) return null;

			// Full release: a modifier-only combination fires when its sides were all held
			// together during this hold and no other key went down.
			HotkeyAction? fired = null;
			// Indexed by every side pressed during the hold, so pressing an extra modifier changes
			// which combination can fire.
			if (!_foreign && _modifierOnlyMatches[_pressedSides] is { } match) {
				// Stamps from earlier holds differ from _hold, so stale entries fail without the
				// array being cleared.
				foreach (var m in match.HeldMasks)
					if (_reachedInHold[m] == _hold) { fired = match.Action; break; }
			}
			// The hold is reset even when nothing fires.
			StartNewHold();
			return fired;
		}

		var key = e.KeyName;
		// An unnamed key going down during a hold still blocks modifier-only combinations, but it
		// can never fire or be swallowed.
		if (key is null) {
			if (e.IsDown && _held != 0) _foreign = true;
			return null;
		}
		// Releasing a key ends its swallowing. Key-ups never fire an action.
		if (!e.IsDown) {
			_swallowedKeys.Remove(key);
			return null;
		}
		// This is set even for a key that fires below, so that hold's modifier-only combination
		// can't also fire on release.
		if (_held != 0) _foreign = true;
		// Repeated downs of a fired key stay swallowed and don't fire again until the key is
		// released.
		if (_swallowedKeys.Contains(key)) {
			swallow = true;
			return null;
		}
		// The exact current held mask must be one the binding accepted.
		if (_mainKeyActions.TryGetValue(key, out var candidates) && candidates[_held] is { } action) {
			_swallowedKeys.Add(key);
			swallow = true;
			return action;
		}
		return null;
	}

	/// <summary>
	/// Drops a side without treating it as a release: nothing fires, even when this empties the
	/// hold.
	/// </summary>
	public void Forget(HookedKey key) {
		_held &= ~(int)HookedKeys.SideOf(key);
		if (_held == 0) StartNewHold();
	}

	private void StartNewHold() {
		_pressedSides = 0;
		_foreign = false;
		// Reset before _hold reaches int.MaxValue. Restarting at 1 keeps the array's default 0
		// from ever equalling the current hold.
		if (++_hold == int.MaxValue) {
			Array.Clear(_reachedInHold);
			_hold = 1;
		}
	}

	/// <summary>The modifiers a side mask touches: two side bits per modifier.</summary>
	private static ShortcutModifiers ModifiersOf(int mask) {
		var modifiers = ShortcutModifiers.None;
		// Bit i of the result is set when either side bit 2i or 2i+1 is set. For example, mask
		// 0b1100 (i=1) gives (ShortcutModifiers)2.
		for (var i = 0; i < 4; i++)
			if ((mask & (3 << (i * 2))) != 0)
				modifiers |= (ShortcutModifiers)(1 << i);
		return modifiers;
	}

	/// <summary>
	/// HeldMasks lists every side mask the combination accepts, and reaching any one of them during
	/// a hold is enough.
	/// </summary>
	private sealed record ModifierMatch(HotkeyAction Action, int[] HeldMasks);
}
