/*
 * Immutable records for daily usage totals and invite state, each built from JSON through the
 * JsonEl readers. DailyUsageBucket.ParseList reads the "days" array. InviteSnapshot.Parse reads
 * rewards, invite codes and an optional share template. InviteRewards can also be built from a
 * config document's "invite" object. None of these parse paths throws on bad content: malformed or
 * partial input gives Default rewards, empty lists, empty strings or null fields.
 */
using System.Text.Json;

namespace Zendalin.Core.Profile;

public sealed record DailyUsageBucket(string Date, int Total)
{
    public static IReadOnlyList<DailyUsageBucket> ParseList(string json)
    {
        var list = new List<DailyUsageBucket>();
        // JsonEl.Array yields nothing for a missing or non-array "days" value and skips entries
        // that are not objects. A missing date becomes "" and a missing total becomes 0.
        foreach (var element in JsonEl.Array(json, "days"))
        {
            list.Add(new DailyUsageBucket(
                Date: JsonEl.Str(element, "date"),
                Total: JsonEl.Int(element, "total")));
        }

        return list;
    }
}

public sealed record InviteCode(
    string Code,
    string Status,
    long? ClaimedAt,
    long? ActivatedAt);

public sealed record InviteRewards(
    int ClaimerProDays,
    int InviterProDays,
    int MaxRewardedInvites,
    int RewardedInviteCount)
{
    /// <summary>
    /// Default can refer to the constants declared below it because they are const values fixed at
    /// compile time, so it always holds 7, 7, 4 and 0.
    /// </summary>
    public static readonly InviteRewards Default = new(
        ClaimerProDays: DefaultProDays,
        InviterProDays: DefaultProDays,
        MaxRewardedInvites: DefaultMaxRewardedInvites,
        RewardedInviteCount: 0);

    public const int DefaultProDays = 7;

    public const int DefaultMaxRewardedInvites = 4;

    /// <summary>
    /// Uses the snapshot's own key names and takes the server's rewardedInviteCount. Each missing
    /// or invalid field falls back on its own.
    /// </summary>
    internal static InviteRewards FromInviteSnapshot(JsonElement el) =>
        new(
            ClaimerProDays: IntOr(el, "claimerProDays", DefaultProDays),
            InviterProDays: IntOr(el, "inviterProDays", DefaultProDays),
            MaxRewardedInvites: IntOr(el, "maxRewardedInvites", DefaultMaxRewardedInvites),
            RewardedInviteCount: IntOr(el, "rewardedInviteCount", 0));

    /// <summary>
    /// The config key for the cap is "maxActivatedInviteBonusCount", not the snapshot's
    /// "maxRewardedInvites". RewardedInviteCount is always 0 here because config carries no count.
    /// </summary>
    public static InviteRewards FromConfig(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return Default;
        }

        var root = JsonEl.Object(configJson);
        if (root is null || !root.Value.TryGetProperty("invite", out var invite)
            || invite.ValueKind != JsonValueKind.Object)
        {
            return Default;
        }

        return new InviteRewards(
            ClaimerProDays: IntOr(invite, "claimerProDays", DefaultProDays),
            InviterProDays: IntOr(invite, "inviterProDays", DefaultProDays),
            MaxRewardedInvites: IntOr(invite, "maxActivatedInviteBonusCount", DefaultMaxRewardedInvites),
            RewardedInviteCount: 0);
    }

    private static int IntOr(JsonElement el, string name, int fallback)
    {
        if (!el.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var parsed))
        {
            return fallback;
        }

        // Negative values clamp to 0, so -3 becomes 0. The fallback is returned unclamped, and
        // every fallback passed in this file is zero or more.
        return Math.Max(0, parsed);
    }
}

public sealed record InviteSnapshot(
    InviteRewards Rewards,
    string? ShareTextTemplate,
    IReadOnlyList<InviteCode> Codes)
{
    public static InviteSnapshot Parse(string json)
    {
        var root = JsonEl.Object(json);
        if (root is null)
        {
            // An unparseable text or a root that is not an object gives default rewards, no
            // template and an empty code list.
            return new InviteSnapshot(
                InviteRewards.Default,
                null,
                Array.Empty<InviteCode>());
        }

        var rewards = root.Value.TryGetProperty("rewards", out var rew)
            && rew.ValueKind == JsonValueKind.Object
            ? InviteRewards.FromInviteSnapshot(rew)
            : InviteRewards.Default;

        var codes = new List<InviteCode>();
        // Codes are read from the root that is already parsed instead of through JsonEl.Array,
        // with the same rule of skipping entries that are not objects. Missing or non-integer
        // timestamps stay null.
        if (root.Value.TryGetProperty("codes", out var codesEl)
            && codesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in codesEl.EnumerateArray())
            {
                if (c.ValueKind == JsonValueKind.Object)
                {
                    codes.Add(new InviteCode(
                        Code: JsonEl.Str(c, "code"),
                        Status: JsonEl.Str(c, "status"),
                        ClaimedAt: JsonEl.Long(c, "claimedAt"),
                        ActivatedAt: JsonEl.Long(c, "activatedAt")));
                }
            }
        }

        return new InviteSnapshot(
            rewards,
            JsonEl.Optional(root.Value, "shareTextTemplate"),
            codes);
    }
}
