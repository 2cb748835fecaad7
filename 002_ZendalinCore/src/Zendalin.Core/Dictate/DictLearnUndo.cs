using System.Text.Json;

namespace Zendalin.Core.Dictate;

/// <summary>
/// Taking an autolearned term back out of the cached dictionary, the learn side
/// of "the app touched your dictionary".
/// </summary>
public static class DictLearnUndo
{
    /// <summary>
    /// The saved dictionary string (";"-separated) with every <paramref name="term"/>
    /// entry removed; null when the term is not in it (nothing to write back).
    /// Matching is ordinal and exact — a case- or width-insensitive match would
    /// delete an entry the user wrote differently.
    /// </summary>
    public static string? CachedDictionaryWithout(string? cached, string term)
    {
        var target = term.Trim();
        if (cached is null || target.Length == 0)
            return null;
        var parts = cached.Split(';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var kept = parts.Where(p => !string.Equals(p, target, StringComparison.Ordinal)).ToArray();
        // Surviving entries are trimmed and rejoined without blanks. For example, " a ; b;;a "
        // without "a" gives "b". Removing the only entry gives "", not null.
        return kept.Length == parts.Length ? null : string.Join(';', kept);
    }
}
