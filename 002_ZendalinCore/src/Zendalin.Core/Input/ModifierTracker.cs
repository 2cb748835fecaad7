/*
 * Keeps a map from each modifier key believed to be down to the time of its last down event, and
 * ignores non-modifier events. Key-up events can go missing. Stale reports entries older than
 * StaleAfter that a caller-supplied probe says are no longer physically down, and Forget removes
 * them.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// 记录仍按着的修饰键及其按下时刻：按下记一笔，弹起销掉。
/// 弹起事件可能丢失，所以按下过久、物理上也已松开的修饰键可以被找出来当作陈旧。
/// </summary>
public sealed class ModifierTracker
{
    /// <summary>
    /// 1.5 seconds. An entry exactly this old already counts as stale, because only younger entries
    /// are skipped.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMilliseconds(1500);

    private readonly Dictionary<HookedKey, DateTimeOffset> _down = new();

    public void Observe(KeyEvent e)
    {
        if (!HookedKeys.IsModifier(e.Key))
        {
            return;
        }

        if (e.IsDown)
        {
            // A repeated down event overwrites the time, so age counts from the latest down, not
            // the first.
            _down[e.Key] = e.At;
        }
        else
        {
            _down.Remove(e.Key);
        }
    }

    public bool IsDown(HookedKey key) => _down.ContainsKey(key);

    /// <summary>
    /// A live view of the dictionary's keys, so its contents change as events are observed.
    /// </summary>
    public IReadOnlyCollection<HookedKey> Held => _down.Keys;

    /// <summary>
    /// 列出按下已超过 <see cref="StaleAfter"/>、物理上已不在按着的修饰键（不含 <paramref name="current"/>）。
    /// </summary>
    public IReadOnlyList<HookedKey> Stale(HookedKey current, DateTimeOffset now, Func<HookedKey, bool> physicallyDown)
    {
        // The list is allocated only once something is stale, otherwise an empty collection is
        // returned.
        List<HookedKey>? result = null;
        foreach (var (key, since) in _down)
        {
            if (key == current)
            {
                continue;
            }

            if (now - since < StaleAfter)
            {
                continue;
            }

            // The probe is called only for entries that already passed the cheaper checks.
            if (physicallyDown(key))
            {
                continue;
            }

            (result ??= []).Add(key);
        }

        return result ?? [];
    }

    /// <summary>把一把修饰键从记录里去掉。</summary>
    public void Forget(HookedKey key)
    {
        _down.Remove(key);
    }
}
