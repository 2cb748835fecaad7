/*
 * Maps each hooked key to its modifier kind and to its side flag, so a set of held keys can be
 * folded into the kind and side masks that shortcut matching compares. Keys not in the switches
 * map to None in both.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// <see cref="HookedKey"/> 到修饰键种类（<see cref="ShortcutModifiers"/>）与侧向（<see cref="ShortcutSides"/>）的映射。
/// </summary>
public static class HookedKeys
{
    /// <summary>
    /// Left and right keys give separate side flags, while ModifierOf merges them into one kind.
    /// For example, RightAlt yields RightAlt here but plain Alt there, which is how left/right
    /// requirements survive folding.
    /// </summary>
    public static ShortcutSides SideOf(HookedKey key) => key switch
    {
        HookedKey.LeftCtrl => ShortcutSides.LeftCtrl,
        HookedKey.RightCtrl => ShortcutSides.RightCtrl,
        HookedKey.LeftAlt => ShortcutSides.LeftAlt,
        HookedKey.RightAlt => ShortcutSides.RightAlt,
        HookedKey.LeftShift => ShortcutSides.LeftShift,
        HookedKey.RightShift => ShortcutSides.RightShift,
        HookedKey.LeftWin => ShortcutSides.LeftWin,
        HookedKey.RightWin => ShortcutSides.RightWin,
        _ => ShortcutSides.None,
    };

    public static ShortcutModifiers ModifierOf(HookedKey key) => key switch
    {
        HookedKey.LeftCtrl or HookedKey.RightCtrl => ShortcutModifiers.Ctrl,
        HookedKey.LeftAlt or HookedKey.RightAlt => ShortcutModifiers.Alt,
        HookedKey.LeftShift or HookedKey.RightShift => ShortcutModifiers.Shift,
        HookedKey.LeftWin or HookedKey.RightWin => ShortcutModifiers.Win,
        _ => ShortcutModifiers.None,
    };

    /// <summary>
    /// This is derived from ModifierOf, so the two cannot disagree. Any key absent from that switch
    /// counts as a plain key.
    /// </summary>
    public static bool IsModifier(HookedKey key) => ModifierOf(key) != ShortcutModifiers.None;

    public static IReadOnlyList<HookedKey> AllModifiers => _allModifiers;

    /// <summary>
    /// Eight entries: the left and right key of each of the four kinds.
    /// </summary>
    private static readonly IReadOnlyList<HookedKey> _allModifiers =
    [
        HookedKey.LeftCtrl,
        HookedKey.RightCtrl,
        HookedKey.LeftAlt,
        HookedKey.RightAlt,
        HookedKey.LeftShift,
        HookedKey.RightShift,
        HookedKey.LeftWin,
        HookedKey.RightWin,
    ];
}
