using System.Text;

namespace Zendalin.Core.Pages;

/// <summary>
/// Pure bulk-term input transactions for the 热词词库 manager: the page detects a pasted batch, asks once, and adds
/// the valid terms. No UI type here, so parsing stays unit testable.
/// </summary>
public static class DictionaryBulkInput {
    /// <summary>The explicit separators of a pasted batch (together with line breaks — see
    /// <see cref="IsExplicitSeparator"/>). When the input holds one of them, terms keep their internal spaces.</summary>
    public const string Delimiters = "，,、;；";

    /// <summary>The ONE definition of an EXPLICIT bulk separator: a delimiter or a line break.</summary>
    public static bool IsExplicitSeparator(char ch) => Delimiters.Contains(ch) || ch is '\n' or '\r';

    /// <summary>True when <paramref name="text"/> contains an explicit separator.</summary>
    public static bool ContainsExplicitSeparator(string? text) => (text ?? "").Any(IsExplicitSeparator);

    /// <summary>Hard cap on bulk-added terms.</summary>
    public const int MaxTerms = 1000;

    /// <summary>Per-term length cap; an over-long fragment is a mis-pasted line, not a term.</summary>
    public const int MaxTermChars = 100;

    /// <summary>The deduped, trimmed terms of <paramref name="raw"/> in first-seen order (capped). Empty for a
    /// blank / delimiter-only input.</summary>
    public static IReadOnlyList<string> Parse(string? raw) {
        // Streams the input and stops once the cap is reached, so a huge paste never allocates every fragment.
        string text = raw ?? "";
        // `ordered` preserves first-seen order for the result, and `seen` gives the duplicate
        // check. Ordinal comparison means "AI" and "ai" stay two distinct terms.
        List<string> ordered = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        // With no explicit separator in the input, whitespace splits the terms too.
        bool lineMode = !ContainsExplicitSeparator(text);
        StringBuilder token = new();
        void Flush() {
            // The fragment is trimmed before the length and duplicate checks, so " foo" and "foo"
            // collapse into one term.
            string candidate = TextCount.TrimWhitespaceAndNewlines(token.ToString());
            token.Clear();
            // Empty fragments (as in "A,,B") and fragments over MaxTermChars are dropped silently.
            // They never count toward MaxTerms.
            if (candidate.Length == 0 || candidate.Length > MaxTermChars) return;
            if (!seen.Add(candidate)) return;
            ordered.Add(candidate);
        }
        foreach (char ch in text) {
            if (ordered.Count >= MaxTerms) break; // nothing appends after the cap — stop walking the input
            // With "A B, C D" the comma turns off lineMode, giving "A B" and "C D". With "A B"
            // alone, the space splits it into "A" and "B".
            if (IsExplicitSeparator(ch) || (lineMode && char.IsWhiteSpace(ch))) Flush();
            else token.Append(ch);
        }
        // the trailing fragment, unless the cap is already reached
        if (ordered.Count < MaxTerms) Flush();
        return ordered;
    }

    /// <summary>True when <paramref name="raw"/> holds more than one term — the paste-or-type question. &quot;A, B&quot; IS bulk; a
    /// lone term is not.</summary>
    public static bool IsBulk(string? raw) => Parse(raw).Count > 1;

}
