using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>
/// The 热词词库 filter row: pure policy only — match + labels, unit-testable. 全部/自动/手动 partition TERMS by
/// <see cref="Profile.DictionaryTermSource"/>. Which chip is active is the manager's state, not the policy's.
/// </summary>
public static class DictionaryFilters {
    /// <summary>全部 / 自动 / 手动 — display order.</summary>
    public static IReadOnlyList<DictionaryFilter> All { get; } = [
        DictionaryFilter.All,
        DictionaryFilter.Auto,
        DictionaryFilter.Manual,
    ];

    /// <summary>Chip title per filter.</summary>
    public static string Title(DictionaryFilter filter) => filter switch {
        DictionaryFilter.Auto => L.T("自动学到"),
        DictionaryFilter.Manual => L.T("我添加的"),
        _ => L.T("全部"),
    };

    /// <summary>Row-level match for <paramref name="filter"/>. 全部 matches every source; 自动/手动 compare
    /// the term's <see cref="DictionaryTermSource"/> stamp — ONE definition, so the chip counts and the
    /// filtered list can never disagree.</summary>
    public static bool Matches(DictionaryFilter filter, DictionaryTermSource source) => filter switch {
        DictionaryFilter.Auto => source == DictionaryTermSource.Auto,
        DictionaryFilter.Manual => source == DictionaryTermSource.Manual,
        _ => true,
    };

    /// <summary>Empty-list line per filter.</summary>
    public static string EmptyMessage(DictionaryFilter filter) => filter switch {
        DictionaryFilter.Auto => L.T("还没有自动学到的词。Zendalin 会从你对听写结果的修改里，慢慢记住你常用的名称和写法。"),
        DictionaryFilter.Manual => L.T("还没有你添加的词。点右上角「+」可以一次粘贴多个词。"),
        _ => L.T("还没有词典内容"),
    };

    /// <summary>The row glyph per <see cref="DictionaryTermSource"/>: 自动 → \uE734 FavoriteStar,
    /// 手动 → \uE8D2 Contact.</summary>
    public static string SourceGlyph(DictionaryTermSource source) =>
        source == DictionaryTermSource.Auto ? "\uE734" : "\uE8D2";
}

/// <summary>
/// The 热词词库 manager's multi-delete tick set — pure, unit-testable, no UI types. Pruned against the visible
/// order, so the tick set never addresses rows the user cannot see.
/// </summary>
public sealed class DictionarySelection {
    /// <summary>Terms ticked for deletion.</summary>
    private readonly HashSet<string> ticked = new(StringComparer.Ordinal);

    /// <summary>How many terms are ticked.</summary>
    public int Count => ticked.Count;

    /// <summary>Whether <paramref name="term"/> is ticked.</summary>
    public bool Contains(string term) => ticked.Contains(term);

    /// <summary>Drops the WHOLE tick set.</summary>
    public void Clear() => ticked.Clear();

    /// <summary>Flips <paramref name="term"/> — a no-op for a term NOT in <paramref name="visible"/>.</summary>
    public void Toggle(string term, IReadOnlyList<string> visible) {
        // Membership is checked with ordinal comparison by a linear scan of `visible`. A term that
        // differs only in case from a visible row is ignored.
        if (!visible.Contains(term, StringComparer.Ordinal)) return;
        // Remove returns false when the term was not ticked, so a single call either unticks it or
        // falls through to tick it.
        if (!ticked.Remove(term)) ticked.Add(term);
    }

    /// <summary>全选 over the visible list: when every visible term is already ticked, clears the set; otherwise
    /// ticks everything visible.</summary>
    public void SelectAll(IReadOnlyList<string> visible) {
        // The Any() guard matters because All() is true on an empty list. Without it, 全选 over an
        // empty view would clear the whole set. That clear also drops ticks outside `visible` if
        // Reconcile has not pruned them.
        if (visible.Any() && visible.All(ticked.Contains)) ticked.Clear();
        else ticked.UnionWith(visible);
    }

    /// <summary>Prunes the tick set to <paramref name="visible"/>.</summary>
    public void Reconcile(IReadOnlyList<string> visible) => ticked.IntersectWith(visible);

    /// <summary>The currently ticked terms in visible order.</summary>
    public IReadOnlyList<string> Snapshot(IReadOnlyList<string> visible) {
        // The result follows visible order, not tick order, and leaves out ticked terms that are
        // no longer visible. It is a new list, so later changes to the tick set do not alter it.
        List<string> picked = new();
        picked.AddRange(visible.Where(ticked.Contains));
        return picked;
    }
}
