/*
 * Holds which shortcuts trigger each hotkey action as immutable records: each action maps to an
 * ordered group of shortcuts, and the first shortcut of each non-empty group is cached separately.
 * Edits go through WithBinding or WithBindings, which return a new instance, or null when a
 * shortcut overlaps another action's group. ToPersisted and FromPersisted round-trip the bindings.
 * The flat semicolon text is used when every action has exactly one shortcut, and JSON arrays are
 * used otherwise. On load, bad or conflicting entries are dropped, and each missing action gets
 * its default, or a FreeShortcut pick when that default is already taken.
 */
using System.Text.Json;

namespace Zendalin.Core.Input;

/// <summary>
/// 用户把哪些热键动作绑到哪些快捷键上——设置页读写这层。每个动作可绑**多组**快捷键(任一组触发动作)。`Shortcuts`、索引器和 `Primary` 只给出每个动作的第一组,`For` 给出某个动作的全部组,`AllBindings` 把全部组铺平。
/// 持久化:每个动作恰好一组时,`ToPersisted` 写扁平格式 `ask=A;translate=T;voice_dialog=N`(ctrl+win+字母只写字母,其余写 `KeyboardShortcut.ToPersisted` 的形式,字段顺序 = <see cref="Actions"/>);有动作不是一组时改写成 JSON 一行(`{"ask":[...],...}`)。
/// 不变量:不同动作的绑定互不重叠(`WithBindings` 返 null 拦,`FromPersisted` 丢掉冲突的项再补默认)。
/// </summary>
public sealed record HotkeyBindings
{
    /// <summary>出厂默认绑定。</summary>
    public static IReadOnlyDictionary<HotkeyAction, KeyboardShortcut> Defaults { get; } = new Dictionary<HotkeyAction, KeyboardShortcut>
    {
        [HotkeyAction.Ask] = KeyboardShortcut.CtrlWin('A'),
        [HotkeyAction.Translate] = KeyboardShortcut.CtrlWin('T'),
        [HotkeyAction.VoiceDialog] = KeyboardShortcut.CtrlWin('N'),
    };

    /// <summary>
    /// Must stay above Default, because static initializers run in text order and Default reads
    /// this field; copying Defaults gives the instance its own map.
    /// </summary>
    private static readonly HotkeyBindings DefaultBindings = new(new Dictionary<HotkeyAction, KeyboardShortcut>(Defaults));
    private static readonly IReadOnlyList<HotkeyAction> ActionOrder = [HotkeyAction.Ask, HotkeyAction.Translate, HotkeyAction.VoiceDialog];

    /// <summary>
    /// First shortcut per action, kept in step with _groups by both constructors; no member mutates
    /// either dictionary after construction.
    /// </summary>
    private readonly Dictionary<HotkeyAction, KeyboardShortcut> _shortcuts;
    private readonly Dictionary<HotkeyAction, KeyboardShortcut[]> _groups;

    /// <summary>由出厂默认绑定组成的实例(每次返回同一个)。</summary>
    public static HotkeyBindings Default { get; } = DefaultBindings;

    /// <summary>设置页一行一行铺列表要按这个顺序(与 `ToPersisted` 写出的字段顺序一致)。</summary>
    public static IReadOnlyList<HotkeyAction> Actions { get; } = ActionOrder;

    /// <summary>
    /// 每个动作的第一组快捷键;没有任何绑定的动作不在其中。
    /// </summary>
    public IReadOnlyDictionary<HotkeyAction, KeyboardShortcut> Shortcuts => _shortcuts;

    /// <summary>
    /// Used by DefaultBindings and the flat load path: every action becomes a one-element group.
    /// </summary>
    private HotkeyBindings(Dictionary<HotkeyAction, KeyboardShortcut> shortcuts)
    {
        _shortcuts = shortcuts;
        _groups = shortcuts.ToDictionary(static entry => entry.Key, static entry => new[] { entry.Value });
    }

    /// <summary>
    /// Empty groups are left out of _shortcuts, so for a disabled action Primary returns null and
    /// the indexer throws KeyNotFoundException.
    /// </summary>
    private HotkeyBindings(Dictionary<HotkeyAction, KeyboardShortcut[]> groups)
    {
        _groups = groups;
        _shortcuts = groups.Where(static entry => entry.Value.Length > 0).ToDictionary(static entry => entry.Key, static entry => entry.Value[0]);
    }

    /// <summary>
    /// 返回 `action` 的所有绑定组(只读);空表示这个动作被关掉了。
    /// </summary>
    public IReadOnlyList<KeyboardShortcut> For(HotkeyAction action) => Array.AsReadOnly(_groups[action]);

    /// <summary>所有动作的所有组(顺序按 <see cref="Actions"/> 和组内顺序)。</summary>
    public IEnumerable<(HotkeyAction action, KeyboardShortcut shortcut)> AllBindings => Actions.SelectMany(Bindings);
    /// <summary>
    /// An empty group yields no pairs, so disabled actions vanish from AllBindings.
    /// </summary>
    private IEnumerable<(HotkeyAction action, KeyboardShortcut shortcut)> Bindings(HotkeyAction action) => _groups[action].Select(shortcut => (action, shortcut));

    /// <summary>
    /// 替换 `action` 的整组绑定;空集表示关掉这个动作的全局触发。动作不在列表里或与别的动作的绑定重叠时返回 null。
    /// </summary>
    public HotkeyBindings? WithBindings(HotkeyAction action, IEnumerable<KeyboardShortcut> shortcuts)
    {
        // Duplicates inside the new group are collapsed; shortcuts are only checked against other
        // actions' groups, never against each other.
        KeyboardShortcut[] group = [.. shortcuts.Distinct()];
        // Any single member overlapping another action's binding rejects the whole group.
        if (!Actions.Contains(action) || group.Any(Overlaps))
            return null;
        // Shallow copy of the group map with only this action's entry replaced; the other arrays
        // are shared, which is fine since none is ever mutated.
        return new(new Dictionary<HotkeyAction, KeyboardShortcut[]>(_groups) { [action] = group });
        // Skips the action's own current group, so reordering or re-adding its existing shortcuts
        // is not treated as a conflict.
        bool Overlaps(KeyboardShortcut h)
        {
            foreach ((HotkeyAction key, KeyboardShortcut[] value) in _groups)
                if (key != action && value.Any(h.Overlaps))
                    return true;
            return false;
        }
    }

    /// <summary>`action` 的第一组快捷键;没有绑定时为 null。</summary>
    public KeyboardShortcut? Primary(HotkeyAction action) => _shortcuts.GetValueOrDefault(action);

    public KeyboardShortcut this[HotkeyAction action] => _shortcuts[action];

    /// <summary>除 `exceptAction` 外,哪个动作的绑定与 `shortcut` 重叠;没有则为 null。</summary>
    public HotkeyAction? OwnerOf(KeyboardShortcut shortcut, HotkeyAction exceptAction)
    {
        // Walks Actions in order, so when several actions overlap the shortcut, the earliest one
        // is reported.
        foreach (HotkeyAction action in Actions)
            if (action != exceptAction && _groups[action].Any(h => h.Overlaps(shortcut)))
                return action;
        return null;
    }

    /// <summary>把 `action` 的第一组换成 `shortcut`,其余组保留;键不合法或被别的动作占用时返回 null。</summary>
    public HotkeyBindings? WithBinding(HotkeyAction action, KeyboardShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        // Unlike WithBindings, this path also rejects shortcuts that fail Validate.
        if (!Actions.Contains(action) || shortcut.Validate() != ShortcutProblem.None)
            return null;
        if (OwnerOf(shortcut, action).HasValue)
            return null;
        // Example: group [X, Y] with new Z becomes [Z, Y], and an empty group becomes [Z]; if Z
        // equals Y, Distinct leaves [Z].
        return WithBindings(action, new[] { shortcut }.Concat(_groups[action].Skip(1)));
    }

    /// <summary>与 <see cref="Default"/> 相同。</summary>
    public static HotkeyBindings RestoreDefaults() => Default;

    public string ToPersisted()
    {
        // An empty group or a multi-shortcut group both force JSON; a disabled Ask is written as
        // "ask":[].
        if (!_groups.Values.All(static h => h.Length == 1))
        {
            // Keys come out in Actions order; each value is the group in its stored order.
            Dictionary<string, string[]> json = Actions.ToDictionary(ActionKey, Group);
            return JsonSerializer.Serialize(json);
        }
        // Indexing _shortcuts is safe here because every group has exactly one element.
        return string.Join(";", Actions.Select(Entry));

        string Entry(HotkeyAction action) => $"{ActionKey(action)}={LegacyText(_shortcuts[action])}";
        string[] Group(HotkeyAction action) => [.. _groups[action].Select(static a => a.ToPersisted())];
    }

    /// <summary>扁平格式里的一项:ctrl+win+字母只写大写字母,其余写完整形式。</summary>
    private static string LegacyText(KeyboardShortcut shortcut) => LegacyLetter(shortcut) is char letter ? letter.ToString() : shortcut.ToPersisted();

    /// <summary>
    /// Only plain Ctrl+Win with no side qualifier and a one-character ASCII letter key is
    /// shortened; a key of "a" is written as "A".
    /// </summary>
    private static char? LegacyLetter(KeyboardShortcut? shortcut)
    {
        if (shortcut is not null && shortcut.Modifiers == (ShortcutModifiers.Ctrl | ShortcutModifiers.Win) && shortcut.Sides == ShortcutSides.None
            && shortcut.Key is { Length: 1 } key && char.IsAsciiLetter(key[0]))
            return char.ToUpperInvariant(key[0]);
        return null;
    }

    /// <summary>扁平格式里单个字母是 ctrl+win+字母的简写,其余交给 `KeyboardShortcut.FromPersisted`。</summary>
    private static KeyboardShortcut? ParseLegacyShortcut(string text)
    {
        if (text.Length != 1)
            return KeyboardShortcut.FromPersisted(text);
        // A single non-letter such as "5" is rejected, so that action is later refilled with a
        // default.
        if (!char.IsAsciiLetter(text[0]))
            return null;
        return KeyboardShortcut.CtrlWin(text[0]);
    }

    public static HotkeyBindings FromPersisted(string raw)
    {
        // Blank input returns the shared Default instance.
        if (string.IsNullOrWhiteSpace(raw))
            return Default;
        // JSON is recognised only by a leading brace after leading whitespace is trimmed.
        if (raw.TrimStart().StartsWith("{"))
            return FromJson(raw);
        Dictionary<HotkeyAction, KeyboardShortcut> dictionary = [];
        foreach (string pair in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Limiting the split to two parts keeps any '=' inside the shortcut text; items
            // without '=' are skipped, and a repeated action name overwrites the earlier value.
            string[] kv = pair.Split('=', 2);
            if (kv.Length != 2)
                continue;
            HotkeyAction? action = ParseAction(kv[0].Trim());
            if (action is not null && ParseLegacyShortcut(kv[1].Trim()) is {} s)
                dictionary[action.Value] = s;
        }
        // Both sides of every conflicting pair are removed; ToList snapshots the keys because
        // removing while enumerating the dictionary would throw.
        foreach (HotkeyAction key in dictionary.Where(Conflicts).Select(a => a.Key).ToList())
            dictionary.Remove(key);
        Dictionary<HotkeyAction, KeyboardShortcut> shortcuts = new(dictionary);
        // Filling happens in Actions order and checks against everything filled so far, so earlier
        // actions claim their defaults first.
        foreach (HotkeyAction action in Actions)
            if (!shortcuts.ContainsKey(action))
            {
                KeyboardShortcut fallback = Defaults[action];
                // When the default is already taken, FreeShortcut picks a replacement from the
                // current values.
                shortcuts[action] = shortcuts.Values.Any(s => s.Overlaps(fallback)) ? FreeShortcut(shortcuts.Values) : fallback;
            }
        return new(shortcuts);
        bool Conflicts(KeyValuePair<HotkeyAction, KeyboardShortcut> h) => dictionary.Any(a => a.Key != h.Key && a.Value.Overlaps(h.Value));
    }

    private static HotkeyBindings FromJson(string raw)
    {
        Dictionary<HotkeyAction, KeyboardShortcut[]> dictionary = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            foreach (HotkeyAction action in Actions)
                if (document.RootElement.TryGetProperty(ActionKey(action), out JsonElement groupElement) && groupElement.ValueKind == JsonValueKind.Array)
                {
                    // Non-string items, unparsable text and shortcuts that fail Validate are
                    // dropped, and duplicates are collapsed.
                    KeyboardShortcut[] members = groupElement.EnumerateArray().Where(static c => c.ValueKind == JsonValueKind.String).Select(static c => KeyboardShortcut.FromPersisted(c.GetString()!)).OfType<KeyboardShortcut>().Where(static a => a.Validate() == ShortcutProblem.None).Distinct().ToArray();
                    // An explicit [] keeps the action disabled, while a non-empty array whose
                    // members were all dropped counts as missing and is refilled below.
                    if (groupElement.GetArrayLength() == 0 || members.Length > 0)
                        dictionary[action] = members;
                }
        }
        catch (JsonException)
        {
            // Any JSON syntax error discards the whole input in favour of the defaults.
            return Default;
        }
        // A group is removed whole if any of its shortcuts overlaps any shortcut in another
        // action's group.
        foreach (HotkeyAction key in dictionary.Where(Conflicts).Select(static a => a.Key).ToArray())
            dictionary.Remove(key);
        foreach (HotkeyAction action in Actions)
            if (!dictionary.ContainsKey(action))
            {
                // Rebuilt on each pass so that groups filled for earlier actions count as taken.
                KeyboardShortcut[] all = [..dictionary.Values.SelectMany(static h => h)];
                // A refilled action always gets a one-element group.
                dictionary[action] = [all.Any(s => s.Overlaps(Defaults[action])) ? FreeShortcut(all) : Defaults[action]];
            }
        return new(dictionary);
        bool Conflicts(KeyValuePair<HotkeyAction, KeyboardShortcut[]> h) => dictionary.Any(a => a.Key != h.Key && h.Value.Any(s => a.Value.Any(s.Overlaps)));
    }

    /// <summary>挑一个与已占用键都不重叠的键:先按 B…Z、A 的次序试 `ctrl+win+` + 字母,再试各修饰键组合下的 F1…F24;都被占了就抛异常。</summary>
    private static KeyboardShortcut FreeShortcut(IEnumerable<KeyboardShortcut> taken)
    {
        List<KeyboardShortcut> list = [..taken];
        // B is tried first and A last.
        const string Order = "BCDEFGHIJKLMNOPQRSTUVWXYZA";
        for (int i = 0; i < Order.Length; i++)
        {
            char letter = Order[i];
            KeyboardShortcut candidate = KeyboardShortcut.CtrlWin(letter);
            if (!list.Any(s => s.Overlaps(candidate)))
                return candidate;
        }
        // Each integer from 0 to 15 is cast to ShortcutModifiers, and Validate filters out the
        // combinations it rejects.
        foreach (ShortcutModifiers mods in Enumerable.Range(0, 16).Select(static i => (ShortcutModifiers)i))
            for (int n = 1; n <= 24; n++)
            {
                KeyboardShortcut candidate = new(mods, $"F{n}", ShortcutSides.None);
                if (candidate.Validate() == ShortcutProblem.None && !list.Any(s => s.Overlaps(candidate)))
                    return candidate;
            }
        // Reached only when every letter candidate and every valid F-key candidate overlaps
        // something already taken.
        throw new InvalidOperationException("找不到空闲字母可用——已占用字母数超过字母表容量,当前动作数量下不应该发生。");
    }

    /// <summary>
    /// These strings are the persisted field names; they must match ParseAction, or saved settings
    /// stop loading.
    /// </summary>
    private static string ActionKey(HotkeyAction action) => action switch
    {
        HotkeyAction.Ask => "ask",
        HotkeyAction.Translate => "translate",
        HotkeyAction.VoiceDialog => "voice_dialog",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "不在可持久化的动作列表里"),
    };

    /// <summary>
    /// An unknown name yields null, and the caller skips that entry.
    /// </summary>
    private static HotkeyAction? ParseAction(string key) => key switch
    {
        "ask" => HotkeyAction.Ask,
        "translate" => HotkeyAction.Translate,
        "voice_dialog" => HotkeyAction.VoiceDialog,
        _ => null,
    };
}
