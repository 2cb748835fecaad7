/*
 * Holds a shortcut as a modifier-kind mask, an optional plain key and a side mask, and judges it
 * three ways. Validate decides whether it may be used, MatchesHeld and MatchesTouched test live
 * key state against it, and Overlaps tests two shortcuts for collision. ToPersisted and
 * FromPersisted convert to and from a plus-joined text form, and FromPersisted returns only
 * shortcuts that pass Validate. The supported plain-key list is built once in the static
 * constructor. It backs the key checks and the canonical spelling used in display and persistence.
 */
using System.Linq;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Input;

/// <summary>
/// 快捷键的值对象：一组修饰键 +（可选）一个普通键，修饰键可带左右侧设定。
/// </summary>
public sealed record KeyboardShortcut
{
    private readonly ShortcutModifiers _modifiers;
    private readonly string? _key;
    private readonly ShortcutSides _sides;

    /// <summary>
    /// Assigned only in the static constructor, which runs before any static member is used, so it
    /// is never null when read.
    /// </summary>
    private static readonly IReadOnlyList<string> _supportedKeys;

    /// <param name="sides">省掉则为 None（“不分左右”）。</param>
    public KeyboardShortcut(ShortcutModifiers modifiers, string? key, ShortcutSides sides = ShortcutSides.None)
    {
        _modifiers = modifiers;
        _key = key;
        // Sides are normalized against the modifiers before storage. Every comparison in this type
        // works on the stored mask, not the raw argument.
        _sides = ShortcutSideRules.Normalize(sides, modifiers);
    }

    /// <summary>Ctrl + Win + 一个字母。字母固定大写。</summary>
    public static KeyboardShortcut CtrlWin(char letter)
        => new(ShortcutModifiers.Ctrl | ShortcutModifiers.Win, char.ToUpperInvariant(letter).ToString());

    public ShortcutModifiers Modifiers => _modifiers;

    /// <summary>普通键；只有修饰键时为空。</summary>
    public string? Key => _key;

    /// <summary>修饰键的左右侧设定；只描述 <see cref="Modifiers"/> 里出现的种类。</summary>
    public ShortcutSides Sides => _sides;

    public static IReadOnlyList<string> SupportedKeys => _supportedKeys;

    /// <summary>名字是否在普通键集合里——大小写不挑（"f" 与 "F" 是同一把键）。</summary>
    public static bool IsSupportedKey(string? name)
        => name is not null && _supportedKeys.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>名字是否是 F1 到 F24 之一（大小写不挑）。</summary>
    public static bool IsFunctionKey(string name)
        => name is { Length: >= 2 }
        && (name[0] == 'F' || name[0] == 'f')
        && int.TryParse(name.AsSpan(1), out var ordinal)
        && ordinal >= 1
        && ordinal <= 24;

    /// <summary>true ⇔ 没有任何一把普通键——只剩修饰键。</summary>
    public bool IsModifierOnly => Key is null;

    /// <summary>这条快捷键一共有几种修饰键——左右侧不分开计数。</summary>
    public int ModifierCount => System.Numerics.BitOperations.PopCount((uint)Modifiers);

    /// <summary>是否只有一种修饰键（没有普通键）。</summary>
    public bool IsLoneModifier => IsModifierOnly && ModifierCount == 1;

    /// <summary>
    /// 能单独当快捷键用的独修饰键：Ctrl 只有侧向是右 Ctrl 时放行，其余种类都放行。
    /// </summary>
    public bool IsAllowedLone
        => IsLoneModifier
        && (Modifiers != ShortcutModifiers.Ctrl || Sides == ShortcutSides.RightCtrl);

    /// <summary>只有一把 Shift、没有普通键。</summary>
    public bool IsLoneShift => IsModifierOnly && Modifiers == ShortcutModifiers.Shift;

    /// <summary>把键帽标签用加号串起来。</summary>
    public string DisplayText => string.Join("+", KeycapLabels);

    /// <summary>
    /// 把整组快捷键拆成逐个键帽的标签，修饰键那头接的是左 / 右侧键的标记。
    /// </summary>
    public IReadOnlyList<string> KeycapLabels
    {
        get
        {
            var labels = new List<string>();
            // Both KeycapLabels and ToPersisted walk Kinds, so labels and persisted tokens come
            // out in the same modifier order whatever order the flags were combined in.
            foreach (var kind in ShortcutSideRules.Kinds)
            {
                if (!Modifiers.HasFlag(kind))
                {
                    continue;
                }

                // Masks the shortcut's sides down to this kind's pair. None means either side,
                // otherwise the label is tagged left or right. For example, Ctrl|Win with Sides
                // RightCtrl gives a right-tagged Ctrl label and a plain Win label.
                var side = Sides & ShortcutSideRules.PairOf(kind);
                var name = Label(kind);
                labels.Add(side == ShortcutSides.None ? name
                    : ShortcutSideRules.IsLeft(side) ? L.T("左 {0}", name) : L.T("右 {0}", name));
            }

            if (Key is not null)
            {
                // Normalized maps "f" to "F", so a key stored in lowercase still shows its
                // canonical spelling.
                labels.Add(Normalized(Key));
            }

            return labels;
        }
    }

    /// <summary>
    /// Any kind other than Ctrl, Alt or Shift falls to "Win". Here it is only called with single
    /// kinds taken from Kinds.
    /// </summary>
    private static string Label(ShortcutModifiers kind) => kind switch
    {
        ShortcutModifiers.Ctrl => "Ctrl",
        ShortcutModifiers.Alt => "Alt",
        ShortcutModifiers.Shift => "Shift",
        _ => "Win",
    };

    /// <summary>
    /// 当前按着的这些键是否正好是这条快捷键的修饰键（种类全等、侧向相符）。
    /// </summary>
    /// <param name="held">当前按着的键。</param>
    public bool MatchesHeld(IEnumerable<HookedKey> held)
    {
        // Folds all held keys into one kind mask and one side mask. Non-modifier keys add nothing
        // because both maps return None for them.
        var kinds = ShortcutModifiers.None;
        var touched = ShortcutSides.None;
        foreach (var key in held)
        {
            kinds |= HookedKeys.ModifierOf(key);
            touched |= HookedKeys.SideOf(key);
        }

        // Example with a shortcut of Ctrl with Sides RightCtrl. Holding RightCtrl gives kinds Ctrl
        // and sides RightCtrl, and matches. Holding LeftCtrl alone fails the side gate. Holding
        // RightCtrl plus LeftShift fails the kind gate.
        return MatchesTouched(kinds, touched);
    }

    /// <summary>
    /// 把“出现过的修饰键种类 / 侧向”判成这条快捷键说的那一套。
    /// 种类与侧向是两条闸：种类必须全等，这条快捷键要求的侧向必须都在。
    /// </summary>
    public bool MatchesTouched(ShortcutModifiers kinds, ShortcutSides sides)
        => kinds == Modifiers
        && (sides & ShortcutSideRules.PairMask(Sides)) == Sides;

    /// <summary>
    /// 与另一条快捷键会不会在同一手势上共同触发：修饰键种类相同、普通键相同（大小写不挑），
    /// 且两边都设了侧向的那些种类侧向一致。
    /// </summary>
    public bool Overlaps(KeyboardShortcut other)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (Modifiers != other.Modifiers)
        {
            return false;
        }

        // string.Equals treats null and null as equal, so two modifier-only shortcuts with the
        // same kinds go on to the side check.
        if (!string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 只比较两边都设了侧向的种类；一边不分左右的种类不构成区别。
        var common = ShortcutSideRules.PairMask(Sides) & ShortcutSideRules.PairMask(other.Sides);
        return (Sides & common) == (other.Sides & common);
    }

    // 把键名换成普通键集合里的标准写法；不在集合里的原样返回。
    private static string Normalized(string name)
        => _supportedKeys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>
    /// 把值对象当“候选快捷键”看一遍：只有 <see cref="ShortcutProblem.None"/> 是可以直接放行的态。
    /// </summary>
    public ShortcutProblem Validate()
    {
        // Shortcuts with a plain key are judged only on the key and the modifier count, and sides
        // play no part.
        if (Key is not null)
        {
            if (!IsSupportedKey(Key))
            {
                return ShortcutProblem.UnsupportedKey;
            }

            // Function keys pass with any modifiers, even none, except Alt alone with F4. For
            // example, bare "F8" yields None.
            if (IsFunctionKey(Key))
            {
                // Alt+F4 是系统关窗的热键。
                return Modifiers == ShortcutModifiers.Alt
                    && string.Equals(Key, "F4", StringComparison.OrdinalIgnoreCase)
                        ? ShortcutProblem.ReservedBySystem
                        : ShortcutProblem.None;
            }

            // Letters, digits and Space need at least two modifier kinds. Ctrl+Win+A passes, and
            // Ctrl+A yields NeedsMoreModifiers.
            return ModifierCount < 2
                ? ShortcutProblem.NeedsMoreModifiers
                : ShortcutProblem.None;
        }

        // From here on there is no plain key.
        if (Modifiers == ShortcutModifiers.None)
        {
            return ShortcutProblem.Empty;
        }

        if (ModifierCount == 1)
        {
            // A lone modifier passes only through IsAllowedLone: Ctrl needs Sides RightCtrl, and
            // Alt, Shift or Win pass with any sides.
            return !IsAllowedLone ? ShortcutProblem.NeedsMoreModifiers : ShortcutProblem.None;
        }

        // Ctrl+Shift 与 Alt+Shift 这两组纯修饰键组合归为系统保留。
        return Modifiers == (ShortcutModifiers.Ctrl | ShortcutModifiers.Shift) || Modifiers == (ShortcutModifiers.Alt | ShortcutModifiers.Shift)
            ? ShortcutProblem.ReservedBySystem
            : ShortcutProblem.None;
    }

    /// <summary>
    /// 落盘形态：修饰键小写英文（带侧向的加 l / r 前缀）与普通键用加号串起来。
    /// </summary>
    public string ToPersisted()
    {
        var parts = new List<string>();
        foreach (var kind in ShortcutSideRules.Kinds)
        {
            if (!Modifiers.HasFlag(kind))
            {
                continue;
            }

            var side = Sides & ShortcutSideRules.PairOf(kind);
            var name = Label(kind).ToLowerInvariant();
            // The tokens use the same spellings FromPersisted recognises, such as "ctrl", "rctrl"
            // or "lwin", so a round trip restores kinds, sides and key.
            parts.Add(side == ShortcutSides.None ? name
                : ShortcutSideRules.IsLeft(side) ? "l" + name : "r" + name);
        }

        if (Key is not null)
        {
            parts.Add(Normalized(Key));
        }

        return string.Join("+", parts);
    }

    /// <summary>
    /// 从落盘形态读回来；空串、不支持或多于一把的普通键、或 <see cref="Validate"/> 不通过时返回 <c>null</c>。
    /// </summary>
    public static KeyboardShortcut? FromPersisted(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var modifiers = ShortcutModifiers.None;
        var sides = ShortcutSides.None;
        // Collects only the kinds written without a side. After the loop it is used to drop side
        // flags for those kinds.
        var kinds = ShortcutModifiers.None;
        string? key = null;
        // Empty and padded tokens are dropped, so " ctrl + +k" reads as "ctrl" and "k". Matching
        // is case-insensitive through ToLowerInvariant.
        foreach (var token in raw.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "ctrl":
                    modifiers |= ShortcutModifiers.Ctrl;
                    kinds |= ShortcutModifiers.Ctrl;
                    break;
                case "alt":
                    modifiers |= ShortcutModifiers.Alt;
                    kinds |= ShortcutModifiers.Alt;
                    break;
                case "shift":
                    modifiers |= ShortcutModifiers.Shift;
                    kinds |= ShortcutModifiers.Shift;
                    break;
                case "win":
                    modifiers |= ShortcutModifiers.Win;
                    kinds |= ShortcutModifiers.Win;
                    break;
                case "lctrl":
                    modifiers |= ShortcutModifiers.Ctrl;
                    sides |= ShortcutSides.LeftCtrl;
                    break;
                case "rctrl":
                    modifiers |= ShortcutModifiers.Ctrl;
                    sides |= ShortcutSides.RightCtrl;
                    break;
                case "lalt":
                    modifiers |= ShortcutModifiers.Alt;
                    sides |= ShortcutSides.LeftAlt;
                    break;
                case "ralt":
                    modifiers |= ShortcutModifiers.Alt;
                    sides |= ShortcutSides.RightAlt;
                    break;
                case "lshift":
                    modifiers |= ShortcutModifiers.Shift;
                    sides |= ShortcutSides.LeftShift;
                    break;
                case "rshift":
                    modifiers |= ShortcutModifiers.Shift;
                    sides |= ShortcutSides.RightShift;
                    break;
                case "lwin":
                    modifiers |= ShortcutModifiers.Win;
                    sides |= ShortcutSides.LeftWin;
                    break;
                case "rwin":
                    modifiers |= ShortcutModifiers.Win;
                    sides |= ShortcutSides.RightWin;
                    break;
                default:
                    // A second plain key or an unknown token rejects the whole string, so
                    // "ctrl+a+b" returns null.
                    if (key is not null || !IsSupportedKey(token))
                    {
                        return null;
                    }

                    // Stores the canonical spelling, so "k" is kept as "K".
                    key = Normalized(token);
                    break;
            }
        }

        // 同一种类既写了不分左右的名字、又写了带侧向的名字时，按不分左右算。
        sides &= ~ShortcutSideRules.PairOf(kinds);

        var shortcut = new KeyboardShortcut(modifiers, key, sides);
        // Parsing alone is not enough. "ctrl+a" parses but is rejected for needing more modifiers,
        // while "ralt" alone parses and passes as an allowed lone modifier.
        return shortcut.Validate() == ShortcutProblem.None ? shortcut : null;
    }

    /// <summary>
    /// Builds 61 names in a fixed order: A–Z, 0–9, F1–F24, then Space. Normalized returns the first
    /// case-insensitive match, so these spellings are the canonical ones.
    /// </summary>
    static KeyboardShortcut()
    {
        var keys = new List<string>();
        keys.AddRange(Enumerable.Range('A', 26).Select(i => ((char)i).ToString()));
        keys.AddRange(Enumerable.Range('0', 10).Select(i => ((char)i).ToString()));
        keys.AddRange(Enumerable.Range(1, 24).Select(ordinal => $"F{ordinal}"));
        keys.Add("Space");
        _supportedKeys = keys.AsReadOnly();
    }
}
