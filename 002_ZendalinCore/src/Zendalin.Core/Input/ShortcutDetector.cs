/*
 * Watches key events against one shortcut, keeping its own held-modifier set plus per-gesture kind
 * and side masks. FeedModifier resets the masks when a gesture starts and notes whether the held
 * set ever matched the shortcut. When the last modifier is released, it fires a modifier-only
 * shortcut if the whole gesture's kinds and sides also match and no plain key was pressed
 * meanwhile. FeedKey fires a keyed shortcut when its key goes down with matching modifiers, and
 * blocks repeats until that key goes up. Forget drops a key whose release was missed.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// 对照一条挂载的快捷键逐条吃按键事件，判定何时触发：带普通键的快捷键在普通键按下时触发（自动重复只算一次），
/// 纯修饰键的快捷键在整组修饰键全部松开、且期间没有按过别的键时触发。
/// </summary>
public sealed class ShortcutDetector
{
    private readonly KeyboardShortcut? _shortcut;
    private readonly HashSet<HookedKey> _down = [];

    private ShortcutModifiers _kinds;
    private ShortcutSides _touched;
    /// <summary>
    /// Set once the held set matched at some moment. Firing needs both this and a match on the
    /// masks of the whole gesture.
    /// </summary>
    private bool _matchedExactly;
    private bool _polluted;
    /// <summary>
    /// Tracks one trigger press, not a gesture. Reset leaves it alone, and only the trigger key's
    /// release clears it.
    /// </summary>
    private bool _dispatched;

    public ShortcutDetector(KeyboardShortcut? shortcut = null)
    {
        _shortcut = shortcut;
    }

    /// <summary>挂载的快捷键。</summary>
    public KeyboardShortcut? Shortcut => _shortcut;

    /// <summary>挂载的快捷键带普通键时为 true。</summary>
    public bool SwallowsTrigger => _shortcut?.Key is not null;

    /// <summary>
    /// 喂进一条按键事件；返回 true 表示这一下触发了快捷键。
    /// </summary>
    public bool Feed(KeyEvent e)
    {
        if (HookedKeys.ModifierOf(e.Key) != ShortcutModifiers.None)
        {
            return FeedModifier(e);
        }

        return FeedKey(e);
    }

    private bool FeedModifier(KeyEvent e)
    {
        var wasDown = _down.Count > 0;
        if (e.IsDown)
        {
            _down.Add(e.Key);
        }
        else
        {
            _down.Remove(e.Key);
        }

        // Reset runs after the set is updated but before this event's kind and side are added, so
        // the gesture's first key is counted.
        if (!wasDown && _down.Count > 0)
        {
            // 新的一次修饰键手势开始。
            Reset();
        }

        if (e.IsDown)
        {
            _kinds |= HookedKeys.ModifierOf(e.Key);
            _touched |= HookedKeys.SideOf(e.Key);

            // Checked on every modifier down, so a match reached midway still counts if more
            // modifiers are added before release.
            if (_shortcut is not null && HeldMatches(_shortcut))
            {
                _matchedExactly = true;
            }
        }

        // Only the event that empties the set can fire. A stray release with nothing held returns
        // false here.
        if (!wasDown || _down.Count > 0)
        {
            return false;
        }

        var fire = _shortcut is not null
            && _shortcut.IsModifierOnly
            && _matchedExactly
            && _shortcut.MatchesTouched(_kinds, _touched)
            && !_polluted;
        Reset();
        return fire;
    }

    private bool FeedKey(KeyEvent e)
    {
        var keyName = _shortcut?.Key;
        var isTheKey = keyName is not null && e.KeyName is not null
            && string.Equals(e.KeyName, keyName, StringComparison.OrdinalIgnoreCase);

        if (!e.IsDown)
        {
            if (isTheKey)
            {
                // 普通键松开后才允许下一次触发。
                _dispatched = false;
            }

            return false;
        }

        // 按着修饰键时按了别的键，这次修饰键手势作废。
        if (_down.Count > 0)
        {
            _polluted = true;
        }

        if (!isTheKey || _dispatched)
        {
            return false;
        }

        // _shortcut cannot be null here, because isTheKey needs a key name taken from it.
        if (!HeldMatches(_shortcut!))
        {
            return false;
        }

        _dispatched = true;
        return true;
    }

    // 当前按着的修饰键是否正好是快捷键要的那一套。
    private bool HeldMatches(KeyboardShortcut shortcut) => shortcut.MatchesHeld(_down);

    /// <summary>
    /// 把一把键从按住集合里去掉（例如它的弹起事件丢了）；集合空了就重置手势状态。
    /// </summary>
    public void Forget(HookedKey key)
    {
        // A key that was not in the set returns without touching the gesture state.
        if (!_down.Remove(key))
        {
            return;
        }

        if (_down.Count == 0)
        {
            Reset();
        }
    }

    private void Reset()
    {
        _kinds = ShortcutModifiers.None;
        _touched = ShortcutSides.None;
        _matchedExactly = false;
        _polluted = false;
    }
}
