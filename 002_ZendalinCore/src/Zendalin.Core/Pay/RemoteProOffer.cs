/*
 * Holds a Pro offer read from remote config: optional pricing, extra feature lines and daily
 * quotas for the pro and free tiers. ParseConfig builds it from JSON and falls back to default
 * quotas when values are missing or invalid. ToCacheJson writes it back under the same proFeatures
 * and quota keys, so those fields can be parsed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Pay;

public sealed record RemoteProOffer(
    RemoteProPricing? Pricing,
    IReadOnlyList<string>? RemoteFeatures,
    int ProDaily,
    int FreeDaily,
    bool Unlimited)
{
    /// <summary>
    /// These values match the fallbacks ParseConfig uses: 60000 pro, 3000 free, not unlimited, with
    /// no pricing or remote features.
    /// </summary>
    public static RemoteProOffer Default { get; } = new(null, null, 60000, 3000, false);

    public IReadOnlyList<string> Features
        => ProFeatures.List(ProDaily, FreeDaily, Unlimited, RemoteFeatures);

    public static RemoteProOffer? ParseConfig(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A non-object root such as an array gives null, and so does malformed JSON, through
            // the JsonException catch, instead of a default offer.
            if (root.ValueKind != JsonValueKind.Object) return null;

            IReadOnlyList<string>? features = null;
            if (root.TryGetProperty("proFeatures", out var fe) && fe.ValueKind == JsonValueKind.Array)
            {
                var perks = fe.EnumerateArray()
                              .Where(e => e.ValueKind == JsonValueKind.String)
                              .Select(e => e.GetString())
                              .Where(s => !string.IsNullOrWhiteSpace(s))
                              .ToArray();
                // An array with no non-blank strings leaves features null, the same as an absent
                // key.
                if (perks.Length > 0) features = perks!;
            }

            var pro = Quota(root, "pro");
            var free = Quota(root, "free");
            // Only a JSON literal true counts; the string "true" or the number 1 stays false.
            bool unlimited = pro is { } pe && pe.TryGetProperty("unlimited", out var u) && u.ValueKind == JsonValueKind.True;

            return new RemoteProOffer(
                RemoteProPricing.ParseConfig(json),
                features,
                Int(pro, 60000),
                Int(free, 3000),
                unlimited);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Web defaults write camelCase names, and null fields are written as JSON null.
    /// </summary>
    public string ToCacheJson()
        => JsonSerializer.Serialize(new { pricing = Pricing, proFeatures = RemoteFeatures, quota = new { pro = new { daily = ProDaily, unlimited = Unlimited }, free = new { daily = FreeDaily } } },
                                    new JsonSerializerOptions(JsonSerializerDefaults.Web));

    private static JsonElement? Quota(JsonElement root, string tier)
    {
        if (!root.TryGetProperty("quota", out var q) || q.ValueKind != JsonValueKind.Object
            || !q.TryGetProperty(tier, out var t) || t.ValueKind != JsonValueKind.Object) return null;
        return t;
    }

    /// <summary>
    /// Falls back when the tier, its daily key or a non-negative Int32 is missing, so -5, 3.5 or
    /// 1e12 all give the fallback.
    /// </summary>
    private static int Int(JsonElement? e, int fallback)
        => e is { } t && t.TryGetProperty("daily", out var d) && d.ValueKind == JsonValueKind.Number
           && d.TryGetInt32(out var v) && v >= 0 ? v : fallback;
}
