/*
 * Derives what the dictionary page shows from an ordered term list, an optional term-to-source
 * map, a source filter and a search query. It also returns new immutable states for add, bulk add,
 * remove and replace. Visible rows are shown newest first but carry each term's position in
 * Entries, so that removal and replacement can target it. A companion editor record counts the
 * parsed terms to enable and label its save button.
 */
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>词典页的纯派生状态。<see cref="Entries"/> 按添加顺序保存，列表倒序显示。</summary>
public sealed record DictionaryPageState(
    IReadOnlyList<string> Entries,
    IReadOnlyDictionary<string, DictionaryTermSource>? Sources = null,
    DictionaryFilter Filter = DictionaryFilter.All,
    string Query = "")
{
    public static string EmptyTitle => L.T("尚无词典内容");
    public static string EmptyDetail => L.T("添加人名、品牌名、专业术语后，Zendalin 会在语音识别时优先按这里的写法输出。");
    public bool ShowEmptyState => Entries.Count == 0;
    /// <summary>
    /// A term missing from Sources counts as Manual, and so does every term when Sources is null.
    /// </summary>
    public DictionaryTermSource SourceOf(string term)
        => Sources is not null && Sources.TryGetValue(term, out var source) ? source : DictionaryTermSource.Manual;
    /// <summary>
    /// The index is taken before filtering and reversing, so it stays the position in Entries that
    /// WithEntryRemovedAt and WithEntryReplacedAt expect. For example, [a, b, c] with nothing
    /// filtered gives rows c(2), b(1), a(0).
    /// </summary>
    public IReadOnlyList<(string Term, DictionaryTermSource Source, int Index)> VisibleRows =>
        Entries.Select((term, index) => (Term: term, Source: SourceOf(term), Index: index))
            .Where(row => DictionaryFilters.Matches(Filter, row.Source) && MatchesQuery(row.Term, Query))
            .Reverse().ToArray();

    /// <summary>空态不叠加筛选栏。</summary>
    public bool ShowFilterBar => !ShowEmptyState;
    public static bool MatchesQuery(string term, string? query) => ContextSearch.Matches(query, term);
    /// <summary>
    /// This count applies only the given source filter and ignores the search query.
    /// </summary>
    public int CountFor(DictionaryFilter filter) => Entries.Count(term => DictionaryFilters.Matches(filter, SourceOf(term)));
    /// <summary>
    /// Covers entries that exist but are all hidden by the filter or the query. A truly empty
    /// dictionary uses ShowEmptyState instead.
    /// </summary>
    public bool ShowFilteredEmpty => !ShowEmptyState && VisibleRows.Count == 0;
    public string FilteredEmptyText => string.IsNullOrWhiteSpace(Query)
        ? DictionaryFilters.EmptyMessage(Filter) : L.T("没有找到匹配的词");

    /// <summary>筛选和搜索同时关闭时保留真正的词典空态；否则仍留筛选栏，空态只替换列表。</summary>
    public bool ShowList => !ShowEmptyState && VisibleRows.Count > 0;
    public string CountHeader => L.T("共 {0} 条", VisibleRows.Count);
    public bool ShowAddButton => true;

    public DictionaryPageState WithEntryAdded(string raw)
    {
        var entry = TextCount.TrimWhitespaceAndNewlines(raw);
        // Duplicates are matched by exact ordinal comparison, so "Apple" and "apple" can both be
        // kept. Blank or duplicate input returns the same state.
        if (entry.Length == 0 || Entries.Contains(entry, System.StringComparer.Ordinal)) return this;
        return this with { Entries = [.. Entries, entry] };
    }

    /// <summary>解析粘贴/输入的一批词，把尚未存在的按原顺序追加；返回实际新增数。</summary>
    public (DictionaryPageState State, int AddedCount) WithEntriesAdded(string raw)
    {
        var parsed = DictionaryBulkInput.Parse(raw);
        if (parsed.Count == 0) return (this, 0);
        // The set also grows with each accepted term, so a term repeated within one batch is added
        // only once. For example, entries [a] with input parsed as [b, a, b] appends only b and
        // reports 1.
        var existing = new System.Collections.Generic.HashSet<string>(Entries, System.StringComparer.Ordinal);
        var additions = new System.Collections.Generic.List<string>();
        foreach (var term in parsed)
        {
            if (existing.Add(term))
                additions.Add(term);
        }
        if (additions.Count == 0) return (this, 0);
        IReadOnlyList<string> next = Entries.Concat(additions).ToArray();
        return (this with { Entries = next }, additions.Count);
    }

    /// <summary>
    /// An out-of-range index leaves the state unchanged.
    /// </summary>
    public DictionaryPageState WithEntryRemovedAt(int index) =>
        index >= 0 && index < Entries.Count ? this with { Entries = Entries.Where((_, i) => i != index).ToList() } : this;

    /// <summary>把 <paramref name="index"/> 处的词换成 <paramref name="raw"/> 并移到末尾，沿用去重 / 长度规则。</summary>
    public (DictionaryPageState State, DictionaryReplaceOutcome Outcome) WithEntryReplacedAt(int index, string raw)
    {
        // Checks run in this order and the first failing one decides the outcome. For example,
        // over-long text that also contains a separator reports HasSeparator, not TooLong.
        if (index < 0 || index >= Entries.Count)
            return (this, DictionaryReplaceOutcome.OutOfRange);
        var trimmed = TextCount.TrimWhitespaceAndNewlines(raw);
        if (trimmed.Length == 0)
            return (this, DictionaryReplaceOutcome.Empty);
        if (string.Equals(trimmed, Entries[index], System.StringComparison.Ordinal))
            return (this, DictionaryReplaceOutcome.Unchanged);
        if (DictionaryBulkInput.ContainsExplicitSeparator(trimmed))
            return (this, DictionaryReplaceOutcome.HasSeparator);
        if (trimmed.Length > DictionaryBulkInput.MaxTermChars)
            return (this, DictionaryReplaceOutcome.TooLong);
        // The duplicate check skips the slot being replaced. On success the old entry is dropped
        // and the new text is appended, so it shows as the newest row.
        IEnumerable<string> others = Entries.Where((_, i) => i != index);
        if (others.Contains(trimmed, System.StringComparer.Ordinal))
            return (this, DictionaryReplaceOutcome.Duplicate);
        var next = others.ToList();
        next.Add(trimmed);
        return (this with { Entries = next }, DictionaryReplaceOutcome.Changed);
    }

    /// <summary>自动筛选下编辑后切到「手动」，其它筛选保持不变。</summary>
    public DictionaryFilter FilterAfterEntryReplaced => Filter switch
    {
        DictionaryFilter.Auto => DictionaryFilter.Manual,
        _ => Filter,
    };
}

/// <summary>「新增词典」表单状态。</summary>
public sealed record DictionaryEntryEditorState(string Text)
{
    public static string Title => L.T("新增词典");
    public static string FieldPlaceholder => L.T("人名、品牌名、术语等");
    public static string SaveButtonTitle => L.T("添加");
    public static string CancelButtonTitle => L.T("取消");
    /// <summary>
    /// Text is re-parsed on every read. Text that parses to three terms enables saving with the "添加
    /// 3 个" label, while a single term keeps the plain title.
    /// </summary>
    public int ParsedCount => DictionaryBulkInput.Parse(Text).Count;
    public bool CanSave => ParsedCount > 0;
    public string SaveButtonText => ParsedCount > 1
        ? L.T("添加 {0} 个", ParsedCount)
        : SaveButtonTitle;
    public static string BulkHint => L.T("一次可粘贴多个词，用逗号、换行或空格分开。");
    public bool ShowPlaceholder => Text.Length == 0;
    public string SaveValue => Text;
}
