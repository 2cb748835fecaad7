using Zendalin.Core.Ask;
using Zendalin.Core.I18n;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Knowledge;

/// <summary>
/// Ask's knowledge-base retrieval switch and its side-effect copy. Pure and
/// WinForms-free so the decision logic — the toggle, the quick-intent fence,
/// the FeatureGate double fence, the result-line and detail wording — is
/// covered by the test runner with no window and no clock.
/// </summary>
public static class KnowledgeRetrieval
{
    /// <summary>Default is ON — Ask reads the active notebooks; the toggle in the float settings disables it (persisted per device).</summary>
    public const bool DefaultEnabled = true;

    /// <summary>result-line cap: a third source is context, not a reading list.</summary>
    public const int MaxTitlesInLine = 3;

    // ----------------------------------------------------------------
    // The preference and its toggle copy.
    // ----------------------------------------------------------------

    public static string ToggleTitle => L.T("说说时参考知识库");

    public static string ToggleDetail(bool on) => on
        ? L.T("说说时会自动从启用的文档里找相关内容。")
        : L.T("已关闭，说说不会查知识库。");

    /// <summary>
    /// The per-device switch; without a stored value it is <see cref="DefaultEnabled"/> (ON).
    /// </summary>
    public static bool IsOn(PreferenceSnapshot prefs)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        // Same key as WithToggle; if the two differ, a stored choice is never read back.
        return prefs.Bool("zendalin.windows.knowledgeRetrieval", DefaultEnabled);
    }

    /// <returns>a snapshot that explicitly carries the switch's value.</returns>
    public static PreferenceSnapshot WithToggle(PreferenceSnapshot prefs, bool on)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        return prefs.With("zendalin.windows.knowledgeRetrieval", on);
    }

    // ----------------------------------------------------------------
    // The per-command fence, in one place: a command with a quick intent
    // does not search; otherwise the toggle and the edition gate decide.
    // ----------------------------------------------------------------

    /// <param name="toggleOn">the persisted switch (<see cref="IsOn"/>), dispatch-time.</param>
    /// <param name="knowledgeGate"><see cref="FeatureGate.KnowledgeRetrieval"/> for the edition.</param>
    /// <returns>whether this Ask may read the user's local knowledge base — the toggle and the edition gate are a double fence, and a quick intent never searches.</returns>
    public static bool ForAsk(string? quickIntent, bool toggleOn, FeatureGate.State knowledgeGate)
        => string.IsNullOrWhiteSpace(quickIntent)
            && toggleOn
            && knowledgeGate == FeatureGate.State.On;

    /// <summary>
    /// The side-effect line for an answer that used sources. Listed titles are
    /// deduplicated, in order, capped; joined as 「参考了：A、B、C」或「…等 N 份」.
    /// </summary>
    public static string? SourcesLine(IReadOnlyList<AskKbSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Deduped before counting, so N in "等 N 份" counts distinct sources.
        List<string> titles = Dedupe(sources).Select(s => s.Title).ToList();
        if (titles.Count == 0) return null;
        string joined = string.Join(L.T("、"), titles.Take(MaxTitlesInLine));
        // Example: 5 distinct titles show the first 3, joined, followed by "等 5 份".
        return titles.Count <= MaxTitlesInLine
            ? L.T("参考了：{0}", joined)
            : L.T("参考了：{0} 等 {1} 份", joined, titles.Count);
    }

    /// <returns>the full sources list for the detail view, each title with its snippet; null when empty.</returns>
    public static string? SourcesDetail(IReadOnlyList<AskKbSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Unlike SourcesLine, this lists every source, duplicates included, in input order.
        if (sources.Count == 0) return null;
        // A blank snippet leaves the title alone; otherwise the snippet is trimmed.
        IEnumerable<string> blocks = sources.Select(s =>
            string.IsNullOrWhiteSpace(s.Snippet) ? s.Title : s.Title + "\n" + s.Snippet!.Trim());
        return string.Join("\n\n", blocks);
    }

    // ----------------------------------------------------------------
    // Helpers.
    // ----------------------------------------------------------------

    private static IEnumerable<AskKbSource> Dedupe(IReadOnlyList<AskKbSource> sources)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (AskKbSource source in sources)
        {
            // Ids match after trimming and ignoring case; titles match exactly. The "id:"/"title:"
            // prefixes keep an id from colliding with a title of the same text.
            string key = string.IsNullOrWhiteSpace(source.ItemId)
                ? "title:" + source.Title
                : "id:" + source.ItemId.Trim().ToLowerInvariant();
            if (seen.Add(key)) yield return source;
        }
    }
}
