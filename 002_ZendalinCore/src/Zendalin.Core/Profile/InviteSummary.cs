using System.Text.Json;
using Zendalin.Core.Internal;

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
    public static readonly InviteSummary Empty = new(0, 0, 0, 0, 0, 0, false, 0, 0);

    internal static InviteSummary Parse(JsonElement e) => new(
        ActivatedInviteCount: e.GetInt32("activatedInviteCount"),
        BonusDailyLimit: e.GetInt32("bonusDailyLimit"),
        BonusWeeklyLimit: e.GetInt32("bonusWeeklyLimit"),
        MaxBonusInviteCount: e.GetInt32("maxBonusInviteCount"),
        NextCompletionAt: e.GetInt32("nextCompletionAt"),
        CompletionExtraInviteCodes: e.GetInt32("completionExtraInviteCodes"),
        IsInvited: e.GetBool("isInvited"),
        ClaimedDailyBonus: e.GetInt32("claimedDailyBonus"),
        ClaimedWeeklyBonus: e.GetInt32("claimedWeeklyBonus"));
}

/// <summary>Result of an invite claim: <c>{ ok, status }</c>.</summary>
public sealed record InviteClaimResult(bool Ok, string Status)
{
    public static InviteClaimResult Parse(string json)
    {
        var r = Json.Read(json);
        if (r is null) return new InviteClaimResult(false, "");
        return new InviteClaimResult(r.Value.GetBool("ok"), r.Value.GetStr("status"));
    }
}
