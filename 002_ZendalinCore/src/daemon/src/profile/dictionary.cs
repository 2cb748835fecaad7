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
        foreach (JsonElement row in mo_wire.JsonHelpers.Rows(json, "terms"))
        {
            string term = mo_wire.JsonHelpers.Str(row, "term");
            if (term.Length == 0)
                continue;
            result.Add(new DictionaryTermDetail(
                Term: term,
                Source: ParseSource(mo_wire.JsonHelpers.Str(row, "source"))));
        }
        return result;
    }
}
