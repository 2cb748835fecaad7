/*
 * Holds the home page's view state as an immutable record: a quota snapshot and user stats, each
 * with its own error string, plus the voice-agent gate state. Instance properties derive what the
 * page shows from that data, such as the card kind per section, the plan badge and whether quota
 * bars appear. Static members supply display text and number and duration formatting. Changes
 * produce `with` copies, as WithQuotaFrame does when a quota header frame arrives, so an existing
 * state is never mutated.
 */
using System;
using System.Globalization;
using Zendalin.Core.I18n;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

public sealed record HomePageState(
    QuotaSnapshot? Quota = null,
    UserStats? Stats = null,
    string? QuotaError = null,
    string? StatsError = null)
{
    public static string Headline => L.T("呢喃之声，文字之美。");

    /// <summary>
    /// Fixed "Ctrl+Win" default; callers that know the configured shortcut use HeadlineSubtitleFor
    /// instead.
    /// </summary>
    public static string HeadlineSubtitle => HeadlineSubtitleFor("Ctrl+Win");

    public static string HeadlineSubtitleFor(string dictateShortcut)
        => L.T("按 {0} 开始听写。Zendalin 会在当前应用里直接写入文本。", dictateShortcut);

    public static string OnboardingFinishGuide => OnboardingFinishGuideFor("Ctrl+Win");

    public static string OnboardingFinishGuideFor(string dictateShortcut)
        => L.T("随时按 {0} 就能说话。想再看一遍这个引导，去首页点「快速上手」。", dictateShortcut);

    public static string StatsSectionTitle => L.T("使用概览");
    public static string StatsShareTitle => L.T("分享");
    public static string StatsCharsCaption => L.T("已经通过 Zendalin 听写");
    public static string StatsDictateDurationTitle => L.T("听写时间");
    public static string StatsSavedDurationTitle => L.T("节省时间");
    public static string StatsAverageSpeedTitle => L.T("平均语速");

    /// <summary>
    /// Negative speeds are clamped to 0 before formatting.
    /// </summary>
    public static string FormatSpeed(int charsPerMinute) => L.T("{0} 字/分钟", Math.Max(0, charsPerMinute));

    public const string StatsSectionGlyph = "\uE9D9";
    public const string QuotaSectionGlyph = "\uE9D2";
    public const string ShortcutsSectionGlyph = "\uE765";
    public const string DictateDurationGlyph = "\uE823";
    public const string SavedDurationGlyph = "\uE916";
    public const string AverageSpeedGlyph = "\uE945";
    public const string VoiceDialogGlyph = "\uE8BD";
    public const string QuickStartGlyph = "\uE897";
    public const string UpdateBannerGlyph = "\uE896";
    public const string ProTier = "pro";

    public static string QuotaSectionTitle => L.T("额度");
    public static string QuotaSyncingText => L.T("正在同步使用额度…");
    public static string QuotaDailyRowLabel => L.T("今日用量");
    public static string QuotaWeeklyRowLabel => L.T("本周用量");

    public static string CardErrorPrefix => L.T("加载失败：");

    public HomeCardKind StatsCard => ResolveCardKind(Stats, StatsError);
    public HomeCardKind QuotaCard => ResolveCardKind(Quota, QuotaError);

    /// <summary>
    /// The error check comes first, so a card with both a value and an error resolves to Error.
    /// Only when both are null does it stay Loading. Example: Stats set and StatsError "timeout"
    /// gives Error.
    /// </summary>
    private static HomeCardKind ResolveCardKind(object? value, string? errorMessage) =>
        errorMessage is not null ? HomeCardKind.Error
        : value is not null ? HomeCardKind.Ready
        : HomeCardKind.Loading;

    /// <summary>
    /// Tile visibility and the Pro badge are both decided by FeatureGate from VoiceAgent; if
    /// VoiceAgent isn't set at init, it holds its type's default value.
    /// </summary>
    public bool ShowVoiceDialogTile => FeatureGate.ShowsEntry(VoiceAgent);
    public bool ShowVoiceDialogProBadge => FeatureGate.ShowsProBadge(VoiceAgent);

    public FeatureGate.State VoiceAgent { get; init; }

    public static string VoiceDialogTileTitle => L.T("小Ni");
    public static string VoiceDialogTileSubtitle => L.T("实时语音，想到什么说什么");

    public bool ShowVoiceDialogExperimentBadge => true;

    public static string ExperimentBadgeText => L.T("实验");

    public bool ShowQuickStartTile => true;

    public static string QuickStartTileTitle => L.T("快速上手");
    public static string QuickStartTileSubtitle => L.T("看一遍上手引导");

    /// <summary>
    /// ShowQuickStartTile is constantly true, so this row is shown in every state.
    /// </summary>
    public bool ShowEntryTilesRow => ShowVoiceDialogTile || ShowQuickStartTile;

    public bool ShowCheckUpdateButton => true;

    public static string CheckUpdateFooterTitle => L.T("检查更新");
    public static string UpdateBannerTitle => L.Tc("升级", "应用更新");
    public static string UpdateBannerSidebarTitle => L.T("有新版本");

    public static string UpdateBannerTooltip(string version) => L.T("有新版本 {0}，点击更新", version);

    /// <summary>
    /// String == is an ordinal, case-sensitive comparison, so a null Quota or a tier of "Pro"
    /// yields false.
    /// </summary>
    public bool IsPro => Quota?.Tier == ProTier;

    public string PlanBadgeText => IsPro ? "Pro" : L.T("免费版");

    public bool ShowUpgradeButton => false;

    public static string FormatChars(int value) => L.T("{0} 字", FormatGrouped(value));

    /// <summary>
    /// Works in whole units and drops remainders below the largest unit shown. Examples: -5 gives 0
    /// s, 125 gives 2 min (5 s dropped), 3720 gives 62 min, which becomes 1 h 2 min, and 7200 gives
    /// 2 h with no minutes part.
    /// </summary>
    public static string FormatDuration(int seconds)
    {
        var s = Math.Max(0, seconds);
        if (s < 60) return L.T("{0} 秒", s);
        var m = s / 60;
        if (m < 60) return L.T("{0} 分", m);
        var h = m / 60;
        var rm = m % 60;
        if (rm != 0) return L.T("{0} 小时 {1} 分", h, rm);
        return L.T("{0} 小时", h);
    }

    /// <summary>
    /// The invariant culture keeps grouping independent of the user's locale: 1234567 becomes
    /// "1,234,567".
    /// </summary>
    public static string FormatGrouped(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    public static string QuotaUnlimitedText => L.T("无限");

    /// <summary>
    /// When unlimited, the limit is replaced by the unlimited text and Used goes through
    /// FormatChars; otherwise both Used and Limit are grouped.
    /// </summary>
    public static string QuotaRowText(QuotaWindow window, bool unlimited = false)
        => unlimited
            ? FormatChars(window.Used) + " / " + QuotaUnlimitedText
            : L.T("{0} / {1} 字", FormatGrouped(window.Used), FormatGrouped(window.Limit));

    /// <summary>
    /// A limit of zero or less returns 0, which avoids division by zero. Otherwise the ratio is
    /// clamped to 0..1: 30/100 gives 0.3 and 150/100 gives 1.
    /// </summary>
    public static double QuotaRatio(QuotaWindow window)
    {
        if (window.Limit <= 0) return 0;
        return Math.Clamp((double)window.Used / window.Limit, 0, 1);
    }

    /// <summary>
    /// Bars stay hidden both while the quota is still unknown (null) and when the plan is
    /// unlimited.
    /// </summary>
    public static bool ShowQuotaBar(QuotaSnapshot? quota) => quota is not null && !quota.Unlimited;

    public bool ShowQuotaBars => ShowQuotaBar(Quota);

    /// <summary>
    /// Merges only when a quota already exists and the frame has data; otherwise the same instance
    /// is returned, so a frame arriving before the first quota load is dropped. Callers must keep
    /// the returned record.
    /// </summary>
    public HomePageState WithQuotaFrame(QuotaHeaderSnapshot headers)
    {
        if (Quota is not null && headers.HasData)
            return this with { Quota = Quota.MergeFrom(headers) };
        return this;
    }
}
