/*
 * Derives the invite page's view state from an optional invite snapshot, a loading flag and an
 * error message. Reward figures come from the snapshot, else the fallback rewards, else
 * InviteRewards.Default, and feed the headline and detail text. Static helpers normalize invite
 * codes and build share text and claim links. Each helper normalizes its own input, so callers may
 * pass raw codes.
 */
using System;
using System.Collections.Generic;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

public sealed record InvitePageState(
    InviteSnapshot? Snapshot = null,
    bool IsLoading = false,
    string? ErrorMessage = null,
    InviteRewards? FallbackRewards = null)
{
    public const string StatusAvailable = "available";

    public static string LoadingText => L.T("正在读取邀请码...");
    public static string EmptyCodesText => L.T("暂无邀请码");
    public static string CopyButtonTitle => L.T("复制");
    public static string CopiedButtonTitle => L.T("已复制");

    /// <summary>
    /// Fallback order: snapshot rewards, then FallbackRewards, then InviteRewards.Default.
    /// </summary>
    public InviteRewards Rewards => Snapshot?.Rewards ?? FallbackRewards ?? InviteRewards.Default;

    public string HeadlineText => Headline(Rewards);
    public string DetailText => Detail(Rewards);
    /// <summary>
    /// Reads Snapshot.Rewards directly rather than Rewards, so with no snapshot this is null even
    /// when fallback rewards exist.
    /// </summary>
    public string? EarnedLine => Snapshot is null ? null : EarnedText(Snapshot.Rewards);

    /// <summary>
    /// Equal claimer and inviter days select the "both get N days" wording; otherwise only the
    /// inviter's days are shown.
    /// </summary>
    public static string Headline(InviteRewards r) =>
        r.ClaimerProDays == r.InviterProDays
            ? L.T("邀请好友，各得 {0} 天 Pro", r.InviterProDays)
            : L.T("邀请好友，得 {0} 天 Pro", r.InviterProDays);

    public static string Detail(InviteRewards r) =>
        L.T("好友用你的邀请码可领 {0} 天 Pro；好友用起来后，你也得 {1} 天 Pro（最多 {2} 位）。", r.ClaimerProDays, r.InviterProDays, r.MaxRewardedInvites);

    public static string? EarnedText(InviteRewards r) =>
        r.RewardedInviteCount > 0 ? L.T("已获得 {0} 次奖励", r.RewardedInviteCount) : null;

    public static string DownloadLink => WebsiteLinks.Download;

    /// <summary>
    /// A loaded snapshot takes precedence over the flags: error and loading show only while no
    /// snapshot exists, and error is checked first, so both set gives Error. A snapshot with zero
    /// codes shows Empty even while loading.
    /// </summary>
    public ListContentKind ListContent =>
        ErrorMessage is not null && Snapshot is null ? ListContentKind.Error
        : IsLoading && Snapshot is null ? ListContentKind.Loading
        : Snapshot is { Codes.Count: > 0 } ? ListContentKind.Items
        : ListContentKind.Empty;

    public IReadOnlyList<InviteCode> Codes => Snapshot?.Codes ?? Array.Empty<InviteCode>();

    public static bool ShowCopyButton(InviteCode code) => code.Status == StatusAvailable;

    /// <summary>
    /// Matching is exact and case-sensitive; any unrecognized status is shown as its raw string.
    /// </summary>
    public static string StatusText(InviteCode code) => code.Status switch
    {
        StatusAvailable => L.T("可发送给好友"),
        "claimed" => L.T("好友已领取"),
        "activated" => L.T("好友已激活"),
        "revoked" => L.T("已失效"),
        _ => code.Status,
    };

    /// <summary>
    /// Upper-cases with the invariant culture after trimming, so the same code typed in different
    /// cases yields one form.
    /// </summary>
    public static string NormalizeCode(string code) => TextCount.TrimWhitespaceAndNewlines(code).ToUpperInvariant();

    /// <summary>
    /// A null template counts as empty, and a blank one falls back to DefaultShareText.
    /// Placeholders are replaced by exact ordinal match. Both {downloadLink} and {inviteLink}
    /// receive the download link, not ClaimLink.
    /// </summary>
    public static string ShareText(string template, string code)
    {
        var normalized = NormalizeCode(code);
        var body = TextCount.TrimWhitespaceAndNewlines(template ?? "");
        if (body.Length == 0)
            return DefaultShareText(normalized);
        var downloadLink = DownloadLink;
        return body
            .Replace("{code}", normalized, StringComparison.Ordinal)
            .Replace("{downloadLink}", downloadLink, StringComparison.Ordinal)
            .Replace("{inviteLink}", downloadLink, StringComparison.Ordinal);
    }

    /// <summary>
    /// EscapeDataString keeps characters such as '&amp;' or spaces in a code from breaking the
    /// query string.
    /// </summary>
    public static string ClaimLink(string code) => WebsiteLinks.Link("/invite?code=" + Uri.EscapeDataString(NormalizeCode(code)));

    public static string DefaultShareText(string code)
        => L.T("我在用 Zendalin AI 语音输入，邀请你免费体验 Zendalin Pro，邀请码：{0}\n\n领取：{1}\n\n新用户打开链接、登录后即可领取。", NormalizeCode(code), ClaimLink(code));
}
