namespace Zendalin.Core.Input;

/// <summary>
/// Which assignable action a chord starts, taking the dictate gesture's triggers into account —
/// the answer Preferences' conflict markers are read from.
/// </summary>
public static class ShortcutConflicts
{
    /// <summary>
    /// The default gesture, and Custom with no shortcut set, wait on both Ctrl+Win and bare Ctrl.
    /// </summary>
    static readonly KeyboardShortcut CtrlWinTrigger = new(ShortcutModifiers.Ctrl | ShortcutModifiers.Win, null, ShortcutSides.None);

    static readonly KeyboardShortcut CtrlTrigger = new(ShortcutModifiers.Ctrl, null, ShortcutSides.None);

    /// <summary>Every trigger waiting for a dictate take to start.</summary>
    public static IReadOnlyList<KeyboardShortcut> DictateTriggers(DictateGesture gesture, KeyboardShortcut? custom) =>
        gesture switch
        {
            DictateGesture.Disabled => Array.Empty<KeyboardShortcut>(),
            DictateGesture.Custom when custom is not null => new[] { custom },
            DictateGesture.DoubleTapCtrl => new[] { CtrlTrigger },
            _ => new[] { CtrlWinTrigger, CtrlTrigger },
        };

    /// <summary>
    /// Which assignable action wins a chord. When an action is given and the chord overlaps one of
    /// the dictate gesture's triggers, the answer is Dictate; otherwise the bindings decide.
    /// Null when the chord touches no assignable action at all.
    /// </summary>
    public static HotkeyAction? Owner(KeyboardShortcut shortcut, HotkeyAction action, HotkeyBindings bindings,
        DictateGesture dictateGesture, KeyboardShortcut? dictateCustom)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        ArgumentNullException.ThrowIfNull(bindings);
        // Asking with None skips the dictate triggers and leaves the answer to the bindings.
        if (action != HotkeyAction.None
            && DictateTriggers(dictateGesture, dictateCustom).Any(b => b.Overlaps(shortcut)))
            return HotkeyAction.Dictate;
        return bindings.OwnerOf(shortcut, action);
    }

    /// <summary>
    /// The first assignable action that owns one of a dictate gesture's triggers, as asked on behalf
    /// of Dictate — what the per-row conflict marker reports. Null when none does.
    /// </summary>
    public static HotkeyAction? GestureOwner(DictateGesture gesture, KeyboardShortcut? custom,
        HotkeyBindings bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        foreach (var t in DictateTriggers(gesture, custom))
        {
            // Triggers are tried in DictateTriggers order, so an owner of Ctrl+Win is reported
            // before one of bare Ctrl.
            if (bindings.OwnerOf(t, HotkeyAction.Dictate) is { } owner) return owner;
        }
        return null;
    }
}
