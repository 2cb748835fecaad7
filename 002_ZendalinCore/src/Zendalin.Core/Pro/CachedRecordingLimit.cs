using System.IO;
using System.Text;
using System.Text.Json;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Pro;

/// <summary>
/// A cached copy of the recording limit the server issued, keyed to one account and one tier.
/// <para>
/// The three fields travel in one JSON object under one preference key, so the slot is coherent
/// by construction: it is read on every hop and written once per quota apply.
/// </para>
/// </summary>
public sealed record CachedRecordingLimit(string Account, string Tier, int Seconds)
{
    /// <summary>Keep one from an authoritative quota that carries a positive recording limit, else null.</summary>
    public static CachedRecordingLimit? FromQuota(QuotaSnapshot? quota, string account)
    {
        // Without an account a copy could never be matched later, so none is kept.
        if (string.IsNullOrEmpty(account) || quota == null) return null;
        // A zero, negative or missing limit keeps no copy.
        if (RecordingTimeLimit.MaxSeconds(quota.Entitlements?.RecordingMaxSeconds) is not { } seconds) return null;
        return new CachedRecordingLimit(account, quota.Tier, seconds);
    }

    /// <summary>
    /// Read the held copy. A malformed read is absence — a corrupt slot must not stop a recording,
    /// and the next quota apply rewrites it.
    /// </summary>
    public static CachedRecordingLimit? Read(PreferenceSnapshot prefs)
    {
        // Blank reads as missing, so the empty string that Cleared writes reads as no copy.
        if (prefs.String("zendalin.windows.cache.recordingLimit", fallback: null) is not { } json) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var account = String(root, "account");
            var tier = String(root, "tier");
            // A blank, missing or non-string account or tier reads as absent.
            if (account == null || tier == null) return null;
            // TryGetInt32 rejects fractions and out-of-range numbers such as 60.5 or 3e10.
            // Nonpositive seconds are rejected, as in FromQuota.
            if (!root.TryGetProperty("seconds", out var el) || el.ValueKind != JsonValueKind.Number
                || !el.TryGetInt32(out var seconds) || RecordingTimeLimit.MaxSeconds(seconds) == null)
                return null;
            return new CachedRecordingLimit(account, tier, seconds);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Write one coherent copy — a new account or tier over-writes the field.</summary>
    public PreferenceSnapshot WriteTo(PreferenceSnapshot prefs)
    {
        using var stream = new MemoryStream();
        // The inner using flushes the writer before ToArray; without it the buffer could be empty
        // or partial.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("account", Account);
            writer.WriteString("tier", Tier);
            writer.WriteNumber("seconds", Seconds);
            writer.WriteEndObject();
        }
        // The whole object goes under one key, so account, tier and seconds are always replaced
        // together.
        return prefs.With("zendalin.windows.cache.recordingLimit", Encoding.UTF8.GetString(stream.ToArray()));
    }

    /// <summary>Empties the held copy.</summary>
    public static PreferenceSnapshot Cleared(PreferenceSnapshot prefs) => prefs.With("zendalin.windows.cache.recordingLimit", "");

    /// <summary>
    /// A whitespace-only string counts as missing.
    /// </summary>
    private static string? String(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(el.GetString())
            ? el.GetString()
            : null;
}
