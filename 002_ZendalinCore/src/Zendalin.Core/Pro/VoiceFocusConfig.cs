/*
 * Reads the voiceFocus part of an entitlement JSON object into an immutable config record and
 * turns that record into per-engine settings arrays. Parse is lenient: a missing or non-integer
 * revision rejects the whole config, while a bad pack, tuning row, tuning value or epoch entry is
 * dropped on its own. EngineSettings then picks the tuning row whose key is the engine revision
 * written as text and returns it as parallel key and value arrays, together with the retired
 * epochs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Zendalin.Core.Pro;

/// <summary>
/// `entitlement.voiceFocus` — the watchdog/pack slice of the signed
/// entitlement envelope: {pack, tuning, retiredModelEpochs, revision}.
/// </summary>
public sealed record VoiceFocusPackRef(
    string Version,
    string Sha256,
    long Bytes,
    string Url,
    int ModelEpoch);

public sealed record VoiceFocusConfig(
    int Revision,   // REQUIRED.
    VoiceFocusPackRef? Pack = null,
    // outer = ENGINE REVISION; inner = stableKey -> value.
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>? Tuning = null,
    // ints only
    IReadOnlyList<int>? RetiredModelEpochs = null)
{
    /// <summary>
    /// The session's aec_init args for one engine revision: the stableKeys and
    /// values of that revision's tuning row in matching order; a key absent at
    /// this engine revision is omitted; plus the retired model epochs.
    /// </summary>
    public (string[] Keys, double[] Values, int[] Retired) EngineSettings(int engineRevision)
    {
        // The revision is formatted with the invariant culture so that, for example, 3 becomes "3"
        // and matches the JSON member name that Parse stored as the key. Taking keys and values
        // from one ToArray snapshot keeps index i of both arrays paired. A null Tuning or a
        // missing row gives two empty arrays.
        var row = Tuning != null
            && Tuning.TryGetValue(engineRevision.ToString(CultureInfo.InvariantCulture), out var r)
                ? r.ToArray()
                : Array.Empty<KeyValuePair<string, double>>();
        // A null RetiredModelEpochs becomes an empty array rather than null.
        return (
            row.Select(p => p.Key).ToArray(),
            row.Select(p => p.Value).ToArray(),
            RetiredModelEpochs?.ToArray() ?? Array.Empty<int>());
    }

    /// <summary>Lenient reader for the raw entitlement JSON (malformed pack
    /// member => that pack dropped).</summary>
    internal static VoiceFocusConfig? Parse(JsonElement ent)
    {
        if (!ent.TryGetProperty("voiceFocus", out var vf)
            || vf.ValueKind != JsonValueKind.Object) return null;
        // A revision of 2.5, or one beyond the Int32 range, fails TryGetInt32, so the whole config
        // is rejected.
        if (!vf.TryGetProperty("revision", out var revE)
            || revE.ValueKind != JsonValueKind.Number
            || !revE.TryGetInt32(out var rev)) return null;

        VoiceFocusPackRef? pack = null;
        // The pack is kept only if all five members are present with the right types; otherwise
        // Pack stays null and the rest of the config still parses.
        if (vf.TryGetProperty("pack", out var pk) && pk.ValueKind == JsonValueKind.Object)
        {
            string? StringOf(string name) => (pk.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String)
                ? e.GetString() : null;
            var version = StringOf("version");
            var sha = StringOf("sha256");
            var url = StringOf("url");
            if (version != null && sha != null && url != null
                && pk.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number
                && b.TryGetInt64(out var bytes)
                && pk.TryGetProperty("modelEpoch", out var ep) && ep.ValueKind == JsonValueKind.Number
                && ep.TryGetInt32(out var epoch))
                pack = new VoiceFocusPackRef(version, sha, bytes, url, epoch);
        }

        Dictionary<string, IReadOnlyDictionary<string, double>>? tuning = null;
        if (vf.TryGetProperty("tuning", out var tn) && tn.ValueKind == JsonValueKind.Object)
        {
            tuning = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal);
            foreach (var engine in tn.EnumerateObject())
            {
                // Rows that are not objects are skipped, and values that are not numbers are
                // dropped. For a repeated name, the later value overwrites the earlier one.
                if (engine.Value.ValueKind != JsonValueKind.Object) continue;
                var row = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var p in engine.Value.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetDouble(out var v))
                        row[p.Name] = v;
                tuning[engine.Name] = row;
            }
        }

        int[]? retired = null;
        // Entries that are not whole numbers in Int32 range are filtered out, so [1, "x", 2.5, 3]
        // yields [1, 3].
        if (vf.TryGetProperty("retiredModelEpochs", out var re) && re.ValueKind == JsonValueKind.Array)
            retired = re.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _))
                .Select(e => e.GetInt32()).ToArray();

        return new VoiceFocusConfig(rev, pack, tuning, retired);
    }
}
