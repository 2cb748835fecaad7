/*
 * Describes a dictation shortcut as modifier flags, optional side marks and an optional ordinary
 * key. It checks the shortcut against the key roster and reserved combinations, and round-trips it
 * through a "+"-joined settings string. FromPersisted parses that string, builds the record and
 * keeps it only when Validate reports no problem; ToPersisted writes it back with canonical
 * casing. DictateShortcutDetector receives hooked key events in order and tracks which modifiers
 * are held across one press episode. It reports a trigger on the ordinary key's first press, or,
 * for modifier-only shortcuts, when the last modifier is released.
 */
using System.Numerics;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Input;

/// <summary>设置里能录的听写入口快捷键：可带左/右区分的修饰键（Ctrl/Alt/Shift/Win），可选一个普通键。
/// 允许「只用修饰键」的组合（至少两个修饰键；单独一个右 Ctrl 例外——见 <see cref="Validate"/>），触发时机由 <see cref="DictateShortcutDetector"/> 判定。</summary>
public sealed record DictateShortcut
{
    public DictateShortcut(ShortcutModifiers modifiers, string? key, ShortcutSides sides = ShortcutSides.None)
    {
        Modifiers = modifiers;
        Key = key;
        // Sides pass through ShortcutSideRules.Normalize together with the modifiers, so the
        // stored Sides may differ from the argument.
        Sides = ShortcutSideRules.Normalize(sides, modifiers);
    }

    public ShortcutModifiers Modifiers { get; }

    public string? Key { get; }

    public ShortcutSides Sides { get; }

    /// <summary>设置里能录进去的普通键（不含修饰键）：A–Z、0–9、F1–F24、Space。</summary>
    public static IReadOnlyList<string> SupportedKeys { get; } = new List<string>()
        .Concat(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()))
        .Concat(Enumerable.Range('0', 10).Select(c => ((char)c).ToString()))
        .Concat(Enumerable.Range(1, 24).Select(n => $"F{n}"))
        .Concat(new[] { "Space" })
        .ToArray();

    /// <summary>
    /// Looks the name up case-insensitively in the 61-entry roster (26 letters, 10 digits, F1–F24
    /// and Space); null is never supported.
    /// </summary>
    public static bool IsSupportedKey(string? name)
        => name is not null && SupportedKeys.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>功能键 F1–F24？功能键天然不产生文字输入，和修饰键组合不存在"误伤打字"的问题。</summary>
    public static bool IsFunctionKey(string? name)
        => name is { Length: >= 2 } && name[0] is 'F' or 'f'
           && int.TryParse(name.AsSpan(1), out var n)
           && n is >= 1 and <= 24;

    /// <summary>只有修饰键、没有普通键（如 Ctrl+Win）。</summary>
    public bool IsModifierOnly => Key is null;

    /// <summary>
    /// Counts the set bits of Modifiers, so Ctrl|Win gives 2 when each is a single flag; Validate's
    /// at-least-two-modifiers rules use this count.
    /// </summary>
    public int ModifierCount => BitOperations.PopCount((uint)Modifiers);

    /// <summary>给设置页显示的人话，如「Ctrl+Win」「左 Ctrl+Alt+D」。</summary>
    public string DisplayText
    {
        // Modifiers appear in ShortcutSideRules.Kinds order, not in the order they were recorded,
        // and the key comes last in roster casing.
        get
        {
            var parts = new List<string>();
            foreach (var kind in ShortcutSideRules.Kinds)
            {
                if (!Modifiers.HasFlag(kind)) continue;
                // Masks Sides down to this kind's pair, so a side mark on another modifier does
                // not change this label.
                var side = Sides & ShortcutSideRules.PairOf(kind);
                var name = KindName(kind);
                parts.Add(side == ShortcutSides.None ? name
                    : ShortcutSideRules.IsLeft(side) ? L.T("左 {0}", name)
                    : L.T("右 {0}", name));
            }
            // CanonicalKey gives the roster spelling (for example "space" becomes "Space") and
            // otherwise returns the raw key, so the result is non-null whenever Key is.
            if (Key is not null) parts.Add(CanonicalKey(Key)!);
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Every value other than Ctrl, Alt or Shift falls through to "Win".
    /// </summary>
    private static string KindName(ShortcutModifiers kind) => kind switch
    {
        ShortcutModifiers.Ctrl => "Ctrl",
        ShortcutModifiers.Alt => "Alt",
        ShortcutModifiers.Shift => "Shift",
        _ => "Win",
    };

    /// <summary>给 <see cref="DictateShortcutDetector"/> 用：当前按住的修饰键集合是否正好是这个快捷键。</summary>
    public bool MatchesHeld(IEnumerable<HookedKey> held)
    {
        // Rebuilds the kind and side sets from the held keys and reuses MatchesTouched, so "held
        // now" and "touched during the episode" follow the same rule.
        var kinds = ShortcutModifiers.None;
        var sides = ShortcutSides.None;
        foreach (var key in held)
        {
            kinds |= HookedKeys.ModifierOf(key);
            sides |= HookedKeys.SideOf(key);
        }
        return MatchesTouched(kinds, sides);
    }

    /// <summary>一整次按住期间累计过的修饰键/左右方向，是否配得上这个快捷键。方向必须累积比较：
    /// 只看松开瞬间按着的那把会丢掉按过又松开的一侧。</summary>
    public bool MatchesTouched(ShortcutModifiers kinds, ShortcutSides sides) =>
        kinds == Modifiers && (sides & ShortcutSideRules.PairMask(Sides)) == Sides;

    /// <summary>和另一个快捷键的触发条件有没有交集：修饰键种类和普通键都得一样，
    /// 再看双方都标了左右的那些修饰键方向是否一致（只写「右 Win」的和左右都没标的就是包含关系）。</summary>
    public bool Overlaps(DictateShortcut other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // A difference in modifier kinds, or in key (ignoring case), means the two can never fire
        // on the same input.
        if (Modifiers != other.Modifiers) return false;
        if (!string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase)) return false;
        // Side bits outside the intersection of both PairMasks are ignored; the two shortcuts
        // overlap when their sides agree inside that intersection.
        var shared = ShortcutSideRules.PairMask(Sides) & ShortcutSideRules.PairMask(other.Sides);
        return (Sides & shared) == (other.Sides & shared);
    }

    private static string? CanonicalKey(string? key) =>
        SupportedKeys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? key;

    /// <summary>这个快捷键本身合不合法（不合法就不该录进去）：一、只用修饰键时须带至少两个修饰键，
    /// 单独一个右 Ctrl 放行；Ctrl+Shift、Alt+Shift 是系统切换输入法/键盘布局用的，保留。
    /// 二、普通键须在 <see cref="SupportedKeys"/> 名册里。三、功能键可单独使用，但 Alt+F4 保留给系统。
    /// 四、其余普通键须带至少两个修饰键，且不能和 <paramref name="bindings"/> 里的 Ctrl+Win+字母 热键撞。</summary>
    public DictateShortcutProblem Validate(HotkeyBindings? bindings = null)
    {
        // In the modifier-only branch, no modifiers at all gives Empty, and a single modifier
        // passes only as a lone right Ctrl. Ctrl+Shift and Alt+Shift are refused as reserved.
        if (Key is null)
        {
            if (Modifiers == 0) return DictateShortcutProblem.Empty;
            if (ModifierCount < 2)
                return IsLoneRightCtrl ? DictateShortcutProblem.None : DictateShortcutProblem.NeedsMoreModifiers;
            if (Modifiers is (ShortcutModifiers.Ctrl | ShortcutModifiers.Shift) or (ShortcutModifiers.Alt | ShortcutModifiers.Shift))
                return DictateShortcutProblem.ReservedBySystem;
            return DictateShortcutProblem.None;
        }
        // Once a key exists, the roster check runs first, so an unknown key reports UnsupportedKey
        // even when the modifier count is also too low.
        if (!IsSupportedKey(Key)) return DictateShortcutProblem.UnsupportedKey;
        // Function keys skip the modifier-count and combo-conflict checks. F9 with no modifiers is
        // valid, while exactly Alt+F4 is ReservedBySystem and Ctrl+Alt+F4 passes.
        if (IsFunctionKey(Key))
            return Modifiers == ShortcutModifiers.Alt
                && string.Equals(Key, "F4", StringComparison.OrdinalIgnoreCase)
                ? DictateShortcutProblem.ReservedBySystem
                : DictateShortcutProblem.None;
        // Letters, digits and Space need two or more modifiers: Ctrl+D gives NeedsMoreModifiers,
        // while Ctrl+Alt+D passes.
        if (ModifierCount < 2) return DictateShortcutProblem.NeedsMoreModifiers;
        // A conflict needs a binding that is exactly Ctrl+Win with a one-character key, and this
        // shortcut must also be Ctrl+Win with the same letter ignoring case. Without bindings the
        // check is skipped.
        if (bindings is not null && bindings.AllBindings.Any(b => b.shortcut.Modifiers == (ShortcutModifiers.Ctrl | ShortcutModifiers.Win) && b.shortcut.Key is { Length: 1 } k && ConflictsWithCombo(k[0])))
            return DictateShortcutProblem.SameAsAnotherAction;
        return DictateShortcutProblem.None;
    }

    /// <summary>
    /// True only for a key-less, Ctrl-only shortcut whose Sides is exactly RightCtrl; an unsided or
    /// left Ctrl fails here and Validate then returns NeedsMoreModifiers.
    /// </summary>
    public bool IsLoneRightCtrl => Key is null && Modifiers == ShortcutModifiers.Ctrl && Sides == ShortcutSides.RightCtrl;

    /// <summary>和 Ctrl+Win+字母 的临时热键撞不撞。</summary>
    public bool ConflictsWithCombo(char letter) =>
        Modifiers == (ShortcutModifiers.Ctrl | ShortcutModifiers.Win)
        && Key is { Length: 1 } k
        && char.ToUpperInvariant(k[0]) == char.ToUpperInvariant(letter);

    /// <summary>写进设置 JSON 的值：修饰键在前（左 Ctrl → "lctrl"）、普通键在后，大小写规范化，
    /// 不带尖括号、不带空格。</summary>
    public string ToPersisted()
    {
        var parts = new List<string>();
        // Uses the same Kinds order and side masking as DisplayText, but writes lowercase names
        // with an "l" or "r" prefix. Right Ctrl becomes "rctrl", and a key "d" is written as "D".
        foreach (var kind in ShortcutSideRules.Kinds)
        {
            if (!Modifiers.HasFlag(kind)) continue;
            var side = Sides & ShortcutSideRules.PairOf(kind);
            var name = KindName(kind).ToLowerInvariant();
            parts.Add(side == ShortcutSides.None ? name : (ShortcutSideRules.IsLeft(side) ? "l" : "r") + name);
        }
        if (Key is not null) parts.Add(CanonicalKey(Key)!);
        return string.Join("+", parts);
    }

    /// <summary>解析持久化的快捷键字符串，未知片段/重复/超出名册（<see cref="SupportedKeys"/>）的普通键直接拒绝；
    /// 空字符串（用户清空）解析成 null。</summary>
    public static DictateShortcut? FromPersisted(string? raw)
    {
        // Null, empty or whitespace input yields null, meaning no shortcut rather than an error.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var mods = ShortcutModifiers.None;
        var sides = ShortcutSides.None;
        // Collects the modifiers written without a side, so their side marks can be dropped after
        // the loop.
        var namedMods = ShortcutModifiers.None;
        string? key = null;
        // Parts are split on "+", trimmed, and empty ones dropped, so " ctrl + + win " reads like
        // "ctrl+win"; tokens match case-insensitively.
        foreach (var part in raw.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": mods |= ShortcutModifiers.Ctrl; namedMods |= ShortcutModifiers.Ctrl; break;
                case "alt": mods |= ShortcutModifiers.Alt; namedMods |= ShortcutModifiers.Alt; break;
                case "shift": mods |= ShortcutModifiers.Shift; namedMods |= ShortcutModifiers.Shift; break;
                case "win": mods |= ShortcutModifiers.Win; namedMods |= ShortcutModifiers.Win; break;
                // Side-prefixed tokens set both the kind and one side bit; writing both sides, as
                // in "lctrl+rctrl", sets both bits.
                case "lctrl": mods |= ShortcutModifiers.Ctrl; sides |= ShortcutSides.LeftCtrl; break;
                case "rctrl": mods |= ShortcutModifiers.Ctrl; sides |= ShortcutSides.RightCtrl; break;
                case "lalt": mods |= ShortcutModifiers.Alt; sides |= ShortcutSides.LeftAlt; break;
                case "ralt": mods |= ShortcutModifiers.Alt; sides |= ShortcutSides.RightAlt; break;
                case "lshift": mods |= ShortcutModifiers.Shift; sides |= ShortcutSides.LeftShift; break;
                case "rshift": mods |= ShortcutModifiers.Shift; sides |= ShortcutSides.RightShift; break;
                case "lwin": mods |= ShortcutModifiers.Win; sides |= ShortcutSides.LeftWin; break;
                case "rwin": mods |= ShortcutModifiers.Win; sides |= ShortcutSides.RightWin; break;
                // A second ordinary key also returns null, so at most one key survives parsing.
                default:
                    // 普通键：只接受编辑器摆得出来的键名，其余（VK/16 进制、未知名字）一律拒绝。
                    if (key is not null || !IsSupportedKey(part)) return null;
                    key = CanonicalKey(part);
                    break;
            }
        }
        // A plain name wins over a side-specific one for the same kind: "ctrl+lctrl" clears the
        // side bits PairOf gives for Ctrl.
        sides &= ~ShortcutSideRules.PairOf(namedMods);
        var shortcut = new DictateShortcut(mods, key, sides);
        // Validation runs without bindings here, so a clash with a Ctrl+Win combo still parses;
        // any other problem, such as a lone "ctrl", yields null.
        return shortcut.Validate() == DictateShortcutProblem.None ? shortcut : null;
    }
}

/// <summary>
/// The detector keeps state and needs every hooked key event in order. One episode runs from the
/// first modifier going down to the last one coming up.
/// </summary>
public sealed class DictateShortcutDetector
{
    private readonly DictateShortcut? _shortcut;
    private ShortcutModifiers _touched;          // 本次按住期间已按过的修饰键种类
    private ShortcutSides _touchedSides;         // 本次按住期间已按过的左右方向
    private bool _matchedExactly;                // 按住期间是否有一刻正好是快捷键
    private bool _otherKeyPressed;               // 本次按住期间按过别的键（打字/撤销）
    private bool _firedWhileKeyHeld;             // 修饰键+键这个快捷键：本次按住只触发一次
    /// <summary>
    /// Holds only modifier keys that are currently down; ordinary keys are never added, so a
    /// non-zero count means an episode is in progress.
    /// </summary>
    private readonly HashSet<HookedKey> _held = [];

    public DictateShortcutDetector(DictateShortcut? shortcut = null) => _shortcut = shortcut;

    public DictateShortcut? Shortcut => _shortcut;

    /// <summary>这个快捷键的触发键本身要不要吞掉（让它别传给前台程序）——只有带普通键
    /// 的快捷键有触发键；纯修饰键的快捷键没有任何键可吞。</summary>
    public bool SwallowsTrigger => _shortcut?.Key is not null;

    /// <summary>返回 true = 触发一次；调用方负责别发任何按键（Ctrl+Win 得让系统自己处理）。</summary>
    public bool Feed(KeyEvent e)
    {
        // 任何被归为修饰键的键（含 Alt）都走修饰键判定。
        if (HookedKeys.ModifierOf(e.Key) != ShortcutModifiers.None)
            return FeedModifier(e);
        // Every non-modifier key, whether it is the trigger or not, goes to FeedKey.
        return FeedKey(e);
    }

    private bool FeedModifier(KeyEvent e)
    {
        // Captured before the update, so the first modifier down starts a new episode, and a stray
        // release with nothing held is ignored.
        var wasIdle = _held.Count == 0;
        if (e.IsDown) _held.Add(e.Key); else _held.Remove(e.Key);
        // Entering a new episode clears whatever the previous one left, before this press is
        // recorded.
        if (wasIdle && _held.Count > 0) ResetEpisode();
        if (e.IsDown)
        {
            _touched |= HookedKeys.ModifierOf(e.Key);
            _touchedSides |= HookedKeys.SideOf(e.Key);
            // Latches once the held set equals the shortcut at any moment, for example after Ctrl
            // then Win go down for Ctrl+Win; releasing them in any order keeps the latch.
            if (_shortcut is not null && _shortcut.MatchesHeld(_held))
                _matchedExactly = true;
        }
        if (wasIdle || _held.Count > 0) return false;   // 只有松开最后一个修饰键的瞬间才判定
        // Firing needs four things: a modifier-only shortcut, an exact match at some moment, and
        // accumulated kinds and sides that still match. Touching Alt in between makes the kinds
        // Ctrl|Win|Alt, which blocks Ctrl+Win. The fourth is that no ordinary key was pressed
        // during the episode.
        var fired = _shortcut is { IsModifierOnly: true } && _matchedExactly
            && _shortcut.MatchesTouched(_touched, _touchedSides)
            && !_otherKeyPressed;
        // The record is reset after every final release, so its result never carries into the next
        // episode.
        ResetEpisode();
        return fired;
    }

    private bool FeedKey(KeyEvent e)
    {
        // isTrigger can only be true when _shortcut is non-null, which is why the later
        // null-forgiving access holds.
        bool isTrigger = _shortcut?.Key is not null
            && e.KeyName is not null && string.Equals(e.KeyName, _shortcut.Key, StringComparison.OrdinalIgnoreCase);
        if (!e.IsDown)
        {
            // 松开触发键才清掉"已触发"的记录——下一次按下才能再触发
            if (isTrigger) _firedWhileKeyHeld = false;
            return false;
        }

        // 普通键始终要记到「按过别的键」：否则「纯修饰键快捷键 + 同时按键」会误触发
        // （只是普通打字的 Ctrl+W、Ctrl+Win+A 都会漏判）。
        if (_held.Count > 0) _otherKeyPressed = true;

        // Auto-repeated downs of the trigger return false until its release clears
        // _firedWhileKeyHeld.
        if (!isTrigger || _firedWhileKeyHeld) return false;
        // 当前按住的修饰键必须正好是快捷键的组合。
        if (!_shortcut!.MatchesHeld(_held)) return false;

        // Set before returning, so only the first down per hold fires: holding Ctrl+Alt+D with key
        // repeats fires once.
        _firedWhileKeyHeld = true;
        return true;
    }

    /// <summary>一个键被放掉（hook 关停/丢了松开事件）：不补 KeyUp，只把它从按住的集合里去掉——
    /// 不然下次按键会被当成「修饰键还按着」；所有键都放了就把这一轮的记录整个清掉。</summary>
    public void Forget(HookedKey key)
    {
        // Keys that are not held are ignored; an episode cleared here ends without firing, because
        // the release check in FeedModifier never runs.
        if (!_held.Remove(key)) return;
        if (_held.Count == 0) ResetEpisode();
    }

    /// <summary>这一轮的记录归零：本次按住期间已按过的修饰键种类与左右方向、是否正好配上过快捷键、
    /// 本次按住期间按过别的键的痕迹。</summary>
    private void ResetEpisode()
    {
        _touched = ShortcutModifiers.None;
        _touchedSides = ShortcutSides.None;
        _matchedExactly = false;
        _otherKeyPressed = false;
    }
}
