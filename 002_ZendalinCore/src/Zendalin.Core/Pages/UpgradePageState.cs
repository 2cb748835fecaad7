/*
 * Models the Pro upgrade page as an immutable record that moves through Choosing, Paying and Paid.
 * Fresh builds the starting state, and each transition returns a copy made with `with`.
 * KeepingSelectionIn keeps the selected plan among those offered, and Applied folds an Alipay poll
 * result into the page. The remaining members derive button enablement, button titles and notice
 * text from the phase and from CurrentPlanSource ("apple", "google" or "alipay").
 * SelectedPlanRenewableAt and CanUsePaymentActionAt block payment until the renewal window opens,
 * and the button title shows that date instead.
 */
using System.Globalization;
using System.Text.Json;
using Zendalin.Core.I18n;
using Zendalin.Core.Pay;

namespace Zendalin.Core.Pages;

/// <summary>会员升级页的状态机。两个平台共用同一套规则——原先这套分支在 macOS 窗口和
/// Android 弹窗里各写了一遍，付款完成后只更新 macOS 那一份，Android 就改不过来。
/// 放在 Core 是为了让状态转换能被单测覆盖（App 层没有测试能引用到）。</summary>
public sealed record UpgradePageState(
    UpgradePhase Phase = UpgradePhase.Choosing,
    string SelectedPlanKey = "year",
    string? CurrentPlanKey = null,
    string? CurrentPlanSource = null,
    long? CurrentProUntil = null,
    string? Message = null,
    bool IsError = false,
    bool IsCreatingOrder = false)
{
    /// <summary>
    /// Each of these getters calls L.T on every access instead of caching, so text is looked up at
    /// the time it is read.
    /// </summary>
    public static string Title { get => L.T("升级到 Pro"); }
    public static string AppStoreManageButtonTitle { get => L.T("前往 App Store 管理"); }
    public static string AppleSubscriptionNotice { get => L.T("你已通过 App Store 订阅 Zendalin Pro，无需重复付费。"); }
    public static string GooglePlayManageButtonTitle { get => L.T("前往 Google Play 管理"); }
    public static string GoogleSubscriptionNotice { get => L.T("你已通过 Google Play 订阅 Zendalin Pro，无需重复付费。"); }
    public static string PayingHint { get => L.T("已在浏览器打开收银台，付完这里会自动更新"); }
    public static string PayingHintEmbedded { get => L.T("付完这里会自动更新"); }
    public static string PaidText { get => L.T("已开通 Pro，感谢支持"); }
    /// <summary>“进入 Zendalin Pro”下那行副标题。</summary>
    public static string HeroSubtitle { get => L.T("解锁完整体验，专注表达"); }
    public static string PaidTitle { get => L.T("已开通 Zendalin Pro"); }
    public static string PaidDetail { get => L.T("感谢支持，更高额度已生效。"); }
    public static string PaidDoneTitle { get => L.T("完成"); }
    public static string CurrentPlanBadge { get => L.T("当前方案"); }
    public static string TimedOutText { get => L.T("支付超时，未完成扣款不会开通。请重新选择套餐下单。"); }

    /// <summary>打开页面时的初始状态；Android 每次显式打开弹窗都从这里重置。</summary>
    public static UpgradePageState Fresh(
        string? currentPlanKey = null,
        string? currentPlanSource = null,
        long? currentProUntil = null)
        => new(
            Phase: UpgradePhase.Choosing,
            SelectedPlanKey: "year",
            CurrentPlanKey: currentPlanKey,
            CurrentPlanSource: currentPlanSource,
            CurrentProUntil: currentProUntil,
            Message: null,
            IsError: false,
            IsCreatingOrder: false);

    public bool IsChoosing => Phase == UpgradePhase.Choosing;
    public bool IsPaying => Phase == UpgradePhase.Paying;
    public bool IsPaid => Phase == UpgradePhase.Paid;

    /// <summary>
    /// A store subscription blocks creating orders in every phase; for those users the button goes
    /// to store management instead.
    /// </summary>
    public bool CanCreateOrder => IsChoosing && !IsCreatingOrder && !UsesStoreSubscription;

    /// <summary>付款按钮允许被按下的时机：商店订阅时按钮用于前往商店管理，
    /// 只要还在选择套餐且没在下单即可；其余情况与 CanCreateOrder 相同。</summary>
    public bool CanUsePaymentAction
        => UsesStoreSubscription
            ? (IsChoosing && !IsCreatingOrder)
            : CanCreateOrder;

    /// <summary>
    /// Source matching is exact and case-sensitive, so "Apple" or a null source counts as none of
    /// the stores.
    /// </summary>
    public bool UsesAppleSubscription
        => string.Equals(CurrentPlanSource, "apple", StringComparison.Ordinal);
    public bool UsesGoogleSubscription
        => string.Equals(CurrentPlanSource, "google", StringComparison.Ordinal);
    public bool UsesStoreSubscription => UsesAppleSubscription || UsesGoogleSubscription;
    public bool UsesAlipaySubscription
        => string.Equals(CurrentPlanSource, "alipay", StringComparison.Ordinal);

    /// <summary>选中套餐最早可以续费的时间；在这之前付款按钮不可用，
    /// 不必等下单接口返回才知道被拒。没有价表或走商店订阅时返回 null。
    /// 价表里没有该套餐时按套餐键推算月数（月度 1、季度 3、其余 12）。</summary>
    public DateTimeOffset? SelectedPlanRenewableAt(RemoteProPricing? pricing, DateTimeOffset now)
    {
        // Null means nothing blocks payment; store subscribers never get a renewal date because
        // they cannot pay through Alipay here.
        if (pricing is null || UsesStoreSubscription) return null;
        // A plan missing from the price table, or present with a null value, falls back by key:
        // "month" gives 1, "quarter" gives 3, and "year" or any unknown key gives 12.
        var months = pricing.Plans.TryGetValue(SelectedPlanKey, out var plan) && plan is not null
            ? plan.Months
            : SelectedPlanKey switch
            {
                "month" => 1,
                "quarter" => 3,
                _ => 12,
            };
        // CurrentProUntil may be null here and is passed through unchanged.
        return pricing.AlipayRenewableAt(months, CurrentProUntil, now);
    }

    /// <summary>续费说明文案；抽出来给 macOS 窗口和 Android 弹窗共用，免得按钮点不动时
    /// 用户不知道原因。</summary>
    public static string RenewableFromText(DateTimeOffset at) => L.T(
        "{0} 起可以续费",
        at.ToLocalTime().ToString(L.T("yyyy年M月d日"), CultureInfo.InvariantCulture));

    /// <summary>按钮已被本地续费窗口挡住时的文案：带上可续费日期而不是只剩一个禁用的按钮；
    /// 两端都走这条，免得文字各写一份再漂走。</summary>
    public string PaymentButtonTitle(ProPlanDisplay selectedPlan, DateTimeOffset? renewableAt)
        => renewableAt is { } at
            ? RenewableFromText(at)
            : PaymentButtonTitle(selectedPlan);

    /// <summary>
    /// Only nullness is checked, so any renewal date passed in disables the action whether or not
    /// it has already passed.
    /// </summary>
    public bool CanUsePaymentActionAt(DateTimeOffset? renewableAt)
        => CanUsePaymentAction && renewableAt is null;

    public string PaymentButtonTitle(ProPlanDisplay selectedPlan)
    {
        // Apple is checked before Google; a null or unrecognised source falls to the plain "pay"
        // wording below.
        if (UsesAppleSubscription) return AppStoreManageButtonTitle;
        if (UsesGoogleSubscription) return GooglePlayManageButtonTitle;
        return UsesAlipaySubscription
            ? L.T("使用支付宝续费 {0}", selectedPlan.Price)
            : L.T("使用支付宝支付 {0}", selectedPlan.Price);
    }

    public string? SubscriptionNotice
    {
        get
        {
            if (UsesAppleSubscription) return AppleSubscriptionNotice;
            if (UsesGoogleSubscription) return GoogleSubscriptionNotice;
            // An Alipay subscriber without a usable expiry gets no notice at all.
            if (!UsesAlipaySubscription) return null;
            var proUntil = ProUntilText;
            return proUntil is null ? null : L.T("当前 Pro 至 {0}，续费时长顺延叠加", proUntil);
        }
    }

    /// <summary>当前方案说明：方案名加有效期。</summary>
    public string? CurrentPlanLine
    {
        get
        {
            // Without a usable expiry the whole line is null, even when CurrentPlanKey is known.
            var proUntil = ProUntilText; if (proUntil is null) return null;
            return CurrentPlanKey switch
            {
                "year" => L.T("当前方案：年度 · 有效期至 {0}", proUntil),
                "quarter" => L.T("当前方案：季度 · 有效期至 {0}", proUntil),
                "month" => L.T("当前方案：月度 · 有效期至 {0}", proUntil),
                _ => L.T("当前方案：有效期至 {0}", proUntil),
            };
        }
    }

    private string? ProUntilText
    {
        get
        {
            // The `is not > 0` pattern covers null, zero and negative timestamps in one test.
            if (CurrentProUntil is not > 0) return null;
            try
            {
                // Out-of-range millisecond values throw ArgumentOutOfRangeException, which becomes
                // null, so a bad timestamp hides the expiry text instead of failing the page.
                return DateTimeOffset.FromUnixTimeMilliseconds(CurrentProUntil.Value)
                    .ToLocalTime().ToString(L.T("yyyy年M月d日"), CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException) { return null; }
        }
    }

    /// <summary>
    /// A null CurrentPlanKey never matches, so no plan is badged when the current plan is unknown.
    /// </summary>
    public bool IsCurrentPlan(ProPlan plan)
        => CurrentPlanKey is not null
            && string.Equals(CurrentPlanKey, plan.Key, StringComparison.Ordinal);

    public bool IsSelected(ProPlan plan)
        => string.Equals(SelectedPlanKey, plan.Key, StringComparison.Ordinal);

    /// <summary>
    /// ProPlan.Year is returned even if it is not among the offered plans.
    /// </summary>
    public ProPlan SelectedPlan(IReadOnlyList<ProPlan> offered)
        => offered.FirstOrDefault(IsSelected) ?? ProPlan.Year;

    /// <summary>提供的档位里没有当前选中项时，退回年度方案，保证升级入口可用。</summary>
    public UpgradePageState KeepingSelectionIn(IReadOnlyList<ProPlan> offered)
        => offered.Any(IsSelected)
            ? this
            : this with { SelectedPlanKey = ProPlan.Year.Key };

    /// <summary>把一轮轮询的结果叠加到页面状态上。</summary>
    public UpgradePageState Applied(AlipayPollOutcome outcome)
    {
        // Paid is tested first, so an outcome marked both paid and timed out counts as paid.
        if (outcome.Paid)
            return this with { Phase = UpgradePhase.Paid, Message = PaidText, IsError = false };
        // A timeout returns to Choosing with an error message so the user can place a new order.
        if (outcome.TimedOut)
            return this with { Phase = UpgradePhase.Choosing, Message = TimedOutText, IsError = true };
        // Any other outcome also returns to Choosing and clears the message; the selected and
        // current plan fields and IsCreatingOrder are carried over unchanged by `with`.
        return this with { Phase = UpgradePhase.Choosing, Message = null, IsError = false };
    }
}
