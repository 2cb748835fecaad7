namespace Zendalin.Core.Input;

/// <summary>
/// Lets a hotkey choose specific physical Ctrl, Alt, Shift, and Windows keys.
/// The plain modifier flags remain "either side" for backward-compatible serialized bindings.
/// </summary>
[Flags]
public enum ShortcutSides
{
    None = 0,
    LeftCtrl = 1 << 0,
    RightCtrl = 1 << 1,
    LeftAlt = 1 << 2,
    RightAlt = 1 << 3,
    LeftShift = 1 << 4,
    RightShift = 1 << 5,
    LeftWin = 1 << 6,
    RightWin = 1 << 7,

    Ctrl = LeftCtrl | RightCtrl,
    Alt = LeftAlt | RightAlt,
    Shift = LeftShift | RightShift,
    Win = LeftWin | RightWin,
}

public static class ShortcutSideRules
{
    /// <summary>The four modifier kinds.</summary>
    public static IReadOnlyList<ShortcutModifiers> Kinds { get; } =
    [
        ShortcutModifiers.Ctrl,
        ShortcutModifiers.Alt,
        ShortcutModifiers.Shift,
        ShortcutModifiers.Win,
    ];

    /// <summary>
    /// 85 is the four Left flags (1 + 4 + 16 + 64), and 170 is the four Right flags (2 + 8 + 32 +
    /// 128).
    /// </summary>
    const int LeftSides = 85, RightSides = 170;

    /// <summary>Both sides of every modifier kind in the set.</summary>
    public static ShortcutSides PairOf(ShortcutModifiers kinds)
    {
        var pairs = ShortcutSides.None;
        if (kinds.HasFlag(ShortcutModifiers.Ctrl)) pairs |= ShortcutSides.LeftCtrl | ShortcutSides.RightCtrl;
        if (kinds.HasFlag(ShortcutModifiers.Alt)) pairs |= ShortcutSides.LeftAlt | ShortcutSides.RightAlt;
        if (kinds.HasFlag(ShortcutModifiers.Shift)) pairs |= ShortcutSides.LeftShift | ShortcutSides.RightShift;
        if (kinds.HasFlag(ShortcutModifiers.Win)) pairs |= ShortcutSides.LeftWin | ShortcutSides.RightWin;
        return pairs;
    }

    /// <summary>Widens every side in the mask to both sides of its kind.</summary>
    public static ShortcutSides PairMask(ShortcutSides sides)
    {
        // Bits above the eight defined sides are dropped before widening.
        var value = (int)(sides & (ShortcutSides)0xFF);
        // Left bits shift up to their right partner and right bits shift down, so LeftAlt (4)
        // becomes 4 | 8, which is Alt.
        return (ShortcutSides)(value | (value & LeftSides) << 1 | (value & RightSides) >> 1);
    }

    /// <summary>
    /// True when any left side is set, even if right sides are set too.
    /// </summary>
    public static bool IsLeft(ShortcutSides side) =>
        (side & (ShortcutSides.LeftCtrl | ShortcutSides.LeftAlt | ShortcutSides.LeftShift | ShortcutSides.LeftWin))
            != ShortcutSides.None;

    /// <summary>
    /// Keeps only the sides of the bound modifier kinds, and drops a kind whose both sides are set,
    /// since that is the same as either side.
    /// </summary>
    public static ShortcutSides Normalize(ShortcutSides sides, ShortcutModifiers modifiers)
    {
        // Sides of kinds that are not bound are dropped.
        var normalized = sides & PairOf(modifiers);
        foreach (var kind in Kinds)
        {
            var pair = PairOf(kind);
            // LeftCtrl | RightCtrl under Ctrl becomes None, meaning either side; LeftCtrl alone
            // stays.
            if ((normalized & pair) == pair) normalized &= ~pair;
        }
        return normalized;
    }
}
