/*
 * Reads the giftTime block of a /me JSON response into a record, treating missing or mistyped
 * fields as absent instead of throwing.
 */
using System.Text.Json;

namespace Zendalin.Core;

/// <summary>礼品卡时长(/me 的 giftTime):Pro 期间冻结,剩余天数在 Pro 结束后自动续上。</summary>
public sealed record GiftTime(bool Paused, int? RemainingDays)
{
    /// <summary>从 /me 根读 giftTime;没有这个字段(旧服务器)→ null。</summary>
    public static GiftTime? Parse(JsonElement root)
    {
        // An absent giftTime or one that is not a JSON object gives null, not a record with
        // default values.
        if (!root.TryGetProperty("giftTime", out JsonElement g) || g.ValueKind != JsonValueKind.Object)
            return null;
        // Only a literal JSON true counts as paused; false, missing, strings or numbers all give
        // false.
        bool paused = g.TryGetProperty("paused", out JsonElement p) && p.ValueKind == JsonValueKind.True;
        // RemainingDays stays null unless the value is a number that fits Int32, so 3.5 or 1e12
        // also give null.
        int? days = g.TryGetProperty("remainingDays", out JsonElement d) && d.ValueKind == JsonValueKind.Number
            && d.TryGetInt32(out int n) ? n : null;
        return new GiftTime(paused, days);
    }
}
