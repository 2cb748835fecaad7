using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>A dictionary term plus how the server would classify it on the next turn.</summary>
public sealed record DictionaryTermDetail(
    string Term,
    DictionaryTermSource Source)
{
    /// <summary>
    /// Maps the wire `source` value. Anything not equal to `auto` is treated
    /// as `manual`.
    /// </summary>
    public static DictionaryTermSource ParseSource(string? raw) =>
        raw == "auto" ? DictionaryTermSource.Auto : DictionaryTermSource.Manual;

    public static IReadOnlyList<DictionaryTermDetail> ParseList(string json)
    {
        var result = new List<DictionaryTermDetail>();
        // Rows whose term is empty are skipped. The source match is case-sensitive, so "Auto" or a
        // missing source maps to Manual.
        foreach (JsonElement row in JsonHelp.EnumerateArrayProperty(json, "terms"))
        {
            string term = JsonHelp.Str(row, "term");
            if (term.Length == 0)
                continue;
            result.Add(new DictionaryTermDetail(
                Term: term,
                Source: ParseSource(JsonHelp.Str(row, "source"))));
        }
        return result;
    }
}
