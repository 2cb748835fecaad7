/*
 * Turns server JSON into immutable records for the user's invite progress and bonus limits, and
 * for the outcome of an invite claim, reading each field by its camelCase key through JsonHelp.
 */
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>Invite progress and bonus limits of the current user.</summary>
public sealed record InviteSummary(
    int ActivatedInviteCount,
    int BonusDailyLimit,
    int BonusWeeklyLimit,
    int MaxBonusInviteCount,
    int NextCompletionAt,
    int CompletionExtraInviteCodes,
    bool IsInvited,
    int ClaimedDailyBonus,
    int ClaimedWeeklyBonus)
{
    /// <summary>
    /// One shared default with every counter at zero and IsInvited false.
    /// </summary>
    public static readonly InviteSummary Empty = new(0, 0, 0, 0, 0, 0, false, 0, 0);

    /// <summary>
    /// Takes an already parsed element, so the caller owns reading the JSON text.
    /// </summary>
    internal static InviteSummary Parse(JsonElement e) => new(
        ActivatedInviteCount: JsonHelp.Int(e, "activatedInviteCount"),
        BonusDailyLimit: JsonHelp.Int(e, "bonusDailyLimit"),
        BonusWeeklyLimit: JsonHelp.Int(e, "bonusWeeklyLimit"),
        MaxBonusInviteCount: JsonHelp.Int(e, "maxBonusInviteCount"),
        NextCompletionAt: JsonHelp.Int(e, "nextCompletionAt"),
        CompletionExtraInviteCodes: JsonHelp.Int(e, "completionExtraInviteCodes"),
        IsInvited: JsonHelp.Bool(e, "isInvited"),
        ClaimedDailyBonus: JsonHelp.Int(e, "claimedDailyBonus"),
        ClaimedWeeklyBonus: JsonHelp.Int(e, "claimedWeeklyBonus"));
}

/// <summary>Result of an invite claim: <c>{ ok, status }</c>.</summary>
public sealed record InviteClaimResult(bool Ok, string Status)
{
    public static InviteClaimResult Parse(string json)
    {
        var r = JsonHelp.RootObject(json);
        // When RootObject finds no root object, the caller gets a not-ok result with an empty
        // status rather than an exception.
        if (r is null) return new InviteClaimResult(false, "");
        // RootObject returns a nullable value, so Value unwraps it after the null check.
        return new InviteClaimResult(JsonHelp.Bool(r.Value, "ok"), JsonHelp.Str(r.Value, "status"));
    }
}
