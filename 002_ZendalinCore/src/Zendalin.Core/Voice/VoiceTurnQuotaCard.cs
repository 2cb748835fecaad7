using Zendalin.Core.I18n;

namespace Zendalin.Core.Voice;

/// <summary>
/// The voice quota card tells users the daily cap is exhausted. Free users are offered an upgrade;
/// Pro users never see the upgrade button.
/// </summary>
public sealed record VoiceTurnQuotaCard(
    bool Visible,
    string Headline,
    string Subtitle,
    bool ShowUpgradeButton)
{
    /// <summary>
    /// Hidden carries empty copy; callers should check Visible before reading the text.
    /// </summary>
    public static readonly VoiceTurnQuotaCard Hidden = new(false, "", "", false);

    /// <summary>
    /// Properties, not fields, so L.T runs on each access and follows the current language.
    /// </summary>
    public static string FreeHeadline => L.T("免费版体验人数较多");
    public static string FreeSubtitle => L.T("明天再来，或升级 Pro 畅聊");
    public static string ProHeadline => L.T("今日体验已用完");
    public static string ProSubtitle => L.T("明天再来吧");
    public static string UpgradeButtonTitle => L.T("升级 Pro");

    /// <summary>One place maps quota + plan to copy — the page must not duplicate this.</summary>
    public static VoiceTurnQuotaCard For(VoiceTurnQuota quota, bool isPro)
    {
        // A null quota hides the card, the same as a quota under the cap.
        if (quota == null || !quota.Exceeded)
            return Hidden;
        return isPro
            ? new VoiceTurnQuotaCard(true, ProHeadline, ProSubtitle, false)
            : new VoiceTurnQuotaCard(true, FreeHeadline, FreeSubtitle, true);
    }
}
