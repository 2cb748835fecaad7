/*
 * Turns a stream of key events into one candidate shortcut while the user records it. Modifier
 * events accumulate the kinds and sides touched since the first modifier went down, and that state
 * resets when a modifier goes down with none held. A supported plain key captures at once with the
 * held kinds. Releasing the last modifier captures a modifier-only shortcut unless an unsupported
 * key polluted the gesture. Escape with nothing held cancels.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// 录入候选快捷键：纯修饰键组合在全部松开时收录，带普通键的组合在普通键按下时收录；
/// 没有按着修饰键时按 Esc 视为取消。
/// </summary>
public sealed class ShortcutCapture
{
    private readonly HashSet<HookedKey> _down = [];

    private ShortcutModifiers _kinds;
    private ShortcutSides _touched;
    private bool _polluted;

    public enum Outcome
    {
        Pending,
        Captured,
        Cancelled,
    }

    /// <summary>
    /// 收录到的快捷键——结果是 Captured 才有意义。
    /// </summary>
    public KeyboardShortcut? Result { get; private set; }

    /// <summary>
    /// 喂进一条按键事件；<paramref name="isEscape"/> 表示这一下是否是 Esc。
    /// </summary>
    public Outcome Feed(KeyEvent e, bool isEscape = false)
    {
        var modifier = HookedKeys.ModifierOf(e.Key);
        if (modifier != ShortcutModifiers.None)
        {
            // Whether any modifier was held before this event. It decides both when a gesture
            // starts and whether a release ends one.
            var wasDown = _down.Count > 0;
            if (e.IsDown)
            {
                if (!wasDown)
                {
                    _kinds = ShortcutModifiers.None;
                    _touched = ShortcutSides.None;
                    _polluted = false;
                }

                _down.Add(e.Key);
                _kinds |= modifier;
                _touched |= HookedKeys.SideOf(e.Key);
                return Outcome.Pending;
            }

            _down.Remove(e.Key);
            // A stray release with nothing held, or a release while others remain held, does not
            // end the gesture.
            if (!wasDown || _down.Count > 0)
            {
                return Outcome.Pending;
            }

            if (_polluted || _kinds == ShortcutModifiers.None)
            {
                return Outcome.Pending;
            }

            // 修饰键全部松开：收录这组纯修饰键组合，侧向一并记下；合不合规由 Validate() 判。
            Result = new KeyboardShortcut(_kinds, key: null, _touched);
            return Outcome.Captured;
        }

        if (!e.IsDown)
        {
            return Outcome.Pending;
        }

        // Escape pressed while modifiers are held falls through and is handled like any other key.
        if (isEscape && _down.Count == 0)
        {
            return Outcome.Cancelled;
        }

        if (e.KeyName is not null && KeyboardShortcut.IsSupportedKey(e.KeyName))
        {
            // 带普通键的组合取当前按着的修饰键种类，不记侧向。
            var kinds = _down.Aggregate(ShortcutModifiers.None, (current, d) => current | HookedKeys.ModifierOf(d));

            // Nothing is validated here. Ctrl+A is captured even though Validate reports
            // NeedsMoreModifiers for it.
            Result = new KeyboardShortcut(kinds, e.KeyName);
            return Outcome.Captured;
        }

        // 按了不支持的普通键，这次修饰键手势作废。
        _polluted = true;
        return Outcome.Pending;
    }
}
