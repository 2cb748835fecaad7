/*
 * Defines the three built-in Pro tiers and turns optional backend pricing into display text for
 * each tier. Offered, PerMonthText, SavingsBadgeText and Display all take the same nullable
 * pricing object and look a tier up in pricing.Plans by its Key. A null pricing or a missing key
 * gives null text, or the built-in title and price.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>One Pro subscription tier offered to the user.</summary>
public sealed record ProPlan(string Key, string Title, string Price)
{
    /// <summary>
    /// Each access builds a new record and calls L.T again, so the title is localized when it is
    /// read.
    /// </summary>
    public static ProPlan Month => new("month", L.T("月度会员"), "¥12");
    public static ProPlan Quarter => new("quarter", L.T("季度会员"), "¥38");
    public static ProPlan Year => new("year", L.T("年度会员"), "¥98");

    /// <summary>All tiers, yearly first.</summary>
    public static IReadOnlyList<ProPlan> All => [Year, Quarter, Month];

    /// <summary>
    /// Quarter is listed only when pricing has a non-null Quarter, so a null pricing yields Year
    /// then Month.
    /// </summary>
    public static IReadOnlyList<ProPlan> Offered(Zendalin.Core.Pay.RemoteProPricing? pricing)
    {
        if (pricing?.Quarter == null)
            return [Year, Month];
        return [Year, Quarter, Month];
    }

    /// <summary>
    /// Month returns null at once. Other tiers need a matching backend plan and a non-null
    /// PerMonthDisplay result, or no text is shown.
    /// </summary>
    public string? PerMonthText(Zendalin.Core.Pay.RemoteProPricing? pricing)
    {
        if (Key == "month")
            return null;
        if (pricing == null ||
            !pricing.Plans.TryGetValue(Key, out var plan) ||
            Zendalin.Core.Pay.ProPlanSavings.PerMonthDisplay(plan.Amount, plan.Months) is not { } per)
            return null;
        return L.T("{0}/月", per);
    }

    /// <summary>
    /// Only the yearly tier can get a badge. It compares the backend month amount with the yearly
    /// amount over plan.Months, and any missing plan or null percent hides the badge.
    /// </summary>
    public string? SavingsBadgeText(Zendalin.Core.Pay.RemoteProPricing? pricing)
    {
        if (Key != "year")
            return null;
        if (pricing == null ||
            !pricing.Plans.TryGetValue("month", out var monthPlan) ||
            !pricing.Plans.TryGetValue(Key, out var plan) ||
            Zendalin.Core.Pay.ProPlanSavings.SavingsPercent(monthPlan.Amount, plan.Amount, plan.Months) is not { } pct)
            return null;
        return L.T("节省 {0}%", pct);
    }

    /// <summary>Backend pricing 無なら組み込みの表示にフォールバックする。</summary>
    public ProPlanDisplay Display(Zendalin.Core.Pay.RemoteProPricing? pricing)
    {
        // A key that is present but maps to a null plan also takes the built-in fallback.
        if (pricing == null || !pricing.Plans.TryGetValue(Key, out var plan) || plan == null)
            return new ProPlanDisplay(Title, Price, "Zendalin Pro · " + Title);
        // A backend Title wins over Label for the heading and over Subject for the subject; blank
        // strings count as absent. The price always comes from DisplayPrice.
        var title = FirstNonEmpty(plan.Title, plan.Label) ?? Title;
        var subject = FirstNonEmpty(plan.Title, plan.Subject) ?? ("Zendalin Pro · " + Title);
        return new ProPlanDisplay(title, plan.DisplayPrice, subject);
    }

    /// <summary>
    /// Returns null when every value is null, empty or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}

/// <summary>Resolved 価格 / ラベル / 件名（存在しないプランもフォールバック可）。</summary>
public sealed record ProPlanDisplay(string Title, string Price, string Subject);
