namespace Zendalin.Core.Input;

/// <summary>
/// The one place a key event becomes a new assignable action, shared by the main engine and
/// Preferences' capture control, so both read a physical press the same way.
/// </summary>
public sealed class ActionShortcutDetector
{
    /// <summary>
    /// All matching state lives in the group detector. This class only decides which bindings that
    /// detector sees.
    /// </summary>
    readonly ShortcutGroupDetector _detector;

    public ActionShortcutDetector(HotkeyBindings? bindings = null)
    {
        // Null means the factory defaults. The binding set is fixed here, so changed bindings need
        // a new detector.
        _detector = new ShortcutGroupDetector((bindings ?? HotkeyBindings.Default).AllBindings);
    }

    /// <summary>Every trigger it is currently watching for, for telling the owner.</summary>
    public IEnumerable<KeyboardShortcut> Shortcuts => _detector.Shortcuts;

    /// <summary>
    /// See <see cref="ShortcutGroupDetector.MenuMaskSides"/>.
    /// </summary>
    public ShortcutSides MenuMaskSides => _detector.MenuMaskSides;

    /// <summary>
    /// The new action this one key event starts, or null for an ordinary key.
    /// </summary>
    /// <param name="swallow">Whether the caller should keep the pressed key from other applications.</param>
    public HotkeyAction? Feed(KeyEvent e, out bool swallow) => _detector.Feed(e, out swallow);

    /// <summary>
    /// Drops the swallow decision, for callers that only need the action.
    /// </summary>
    public HotkeyAction? Feed(KeyEvent e) => Feed(e, out _);

    /// <summary>
    /// Stop waiting for a trigger whose key left the keyboard — see
    /// <see cref="ShortcutGroupDetector.Forget"/>.
    /// </summary>
    public void Forget(HookedKey key) => _detector.Forget(key);
}
