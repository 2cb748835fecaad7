/*
 * Rewrites the semicolon-separated cached dictionary without one term; entries are trimmed and
 * empty ones dropped before matching, so "a; b;;a" minus "a" becomes "b".
 */
namespace Zendalin.Core.Dictate;

public static class DictLearnUndo
{
    // “删掉这个词”的缓存重写（对应 learningRewrite.ts）。
    // 缓存词典以分号分隔；去掉与该词完全相同的条目后重新拼接。
    // 没命中（或缓存、词为空）时返回 null。
    public static string? CachedDictionaryWithout(string? cached, string term)
    {
        string t = term.Trim();
        if (string.IsNullOrEmpty(cached) || t.Length == 0)
        {
            return null;
        }
        string[] entries = [.. cached.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        string[] kept = [.. entries.Where(e => !string.Equals(e, t, StringComparison.Ordinal))];
        // Null means nothing matched, so there is nothing to save.
        return kept.Length != entries.Length ? string.Join(';', kept) : null;
    }
}
