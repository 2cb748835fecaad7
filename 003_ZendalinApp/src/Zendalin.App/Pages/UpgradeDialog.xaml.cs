/*
 * Shows the membership upgrade window, where the user picks a month, quarter or year plan and pays
 * through an Alipay cashier page. Prices appear at once from a per-language cached offer, and a
 * remote fetch started on Loaded then replaces them. Clicking pay creates an order and shows the
 * cashier page inside the window through WebView2, or in the system browser if that fails. The
 * dialog then polls the order status until it settles. All screen state lives in the immutable
 * pageState, which is replaced with `with` and redrawn by Refresh. The closed flag and pricingCts
 * stop any awaited work from touching the window after it closes.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zendalin.App;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pay;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;

namespace Zendalin.App.Pages;

/// <summary>
/// Plus 会员升级对话框 ——「月/季/年 + 支付宝」：三档同一套支付宝电脑网站支付收银台（扫码支付）。
/// 价格与权益取自远端下发的方案（RemoteProOffer），并按界面语言缓存；远端不可达且无缓存时
/// 回退到 RemoteProOffer.Default。
/// 收银台优先嵌进本窗口，不可嵌入时交给系统浏览器；下单后在本窗口轮询到账。
/// 经应用商店订阅的用户只引导到商店的订阅管理页，不在此另行下单。
/// </summary>
public partial class UpgradeDialog : Window
{
    /// <summary>
    /// Supplies the backend calls, the preference store and the quota refresh used throughout the
    /// dialog.
    /// </summary>
    private readonly AppServices services;

    /// <summary>
    /// Set only by PollOrderAsync from the poll outcome, so the caller can read it after the dialog
    /// closes.
    /// </summary>
    public bool Purchased { get; private set; }

    /// <summary>
    /// An immutable record; every change replaces it and is followed by Refresh, which rebuilds the
    /// controls from it.
    /// </summary>
    private UpgradePageState pageState;
    /// <summary>
    /// Stays null until a cached or fetched offer provides it; Refresh and the ProPlan helpers
    /// receive it even when it is null.
    /// </summary>
    private RemoteProPricing? pricing;
    private RemoteProOffer? offer;
    private bool updating = true;                // 进入对话框时远端方案仍在拉取
    /// <summary>
    /// Lets only the first load run; a later call, such as a repeated Loaded event, returns at
    /// once.
    /// </summary>
    private bool offerLoadStarted;

    private const string StoreSubscriptionsApple = "https://apps.apple.com/account/subscriptions";
    private const string StoreSubscriptionsGoogle = "https://play.google.com/store/account/subscriptions";

    // 按界面语言缓存最近一次远端下发的方案。
    private static string OfferCacheKey => "pro.offerCache." + L.LanguageTag;

    // 订单轮询的取消源;每次新轮询先取消上一轮。
    private CancellationTokenSource? orderPollCts;

    // 拉取方案/下单/嵌入收银台共用,窗口关闭时取消。
    private readonly CancellationTokenSource pricingCts = new();

    /// <summary>
    /// The embedded cashier control, owned by this dialog and released only through
    /// DisposeInlineCashier.
    /// </summary>
    private Microsoft.Web.WebView2.Wpf.WebView2? inlineCashier;

    // 窗口已关闭后不再刷新画面、不再写回状态。
    private bool closed;

    /// <summary>
    /// Chooses which paying hint the pay button shows once the order is being paid.
    /// </summary>
    private bool embeddedCashier;

    private UpgradeDialog(string? currentPlanKey, string? currentPlanSource,
        long? currentProUntil, Window? owner, UpgradeReason reason, AppServices? services = null)
    {
        this.services = services ?? AppServices.Shared;
        InitializeComponent();
        // Keeps the dialog inside the work area with a 200 floor: a 1040 work area gives 992,
        // while 230 gives 200 rather than 182.
        MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 48);
        Owner = owner;
        pageState = UpgradePageState.Fresh(currentPlanKey, currentPlanSource, currentProUntil);

        // 上一轮取到的方案存在首选设定里,下一次打开时先用它画出价格。
        var cached = this.services.Preferences.Load().String(OfferCacheKey);
        // If the cached text does not parse into an offer, offer stays null and the loading bar
        // shows until the fetch finishes.
        if (cached is not null) offer = RemoteProOffer.ParseConfig(cached);
        pricing = offer?.Pricing;

        Title = UpgradePageState.Title;
        HeadlineText.Text = UpgradeReasonCopy.Headline(reason) ?? UpgradePageState.Title;
        HeroSubtitleText.Text = UpgradePageState.HeroSubtitle;
        PaidTitleText.Text = UpgradePageState.PaidTitle;
        PaidDetailText.Text = UpgradePageState.PaidDetail;
        PaidDoneButton.Content = UpgradePageState.PaidDoneTitle;
        YearCurrentText.Text = UpgradePageState.CurrentPlanBadge;
        QuarterCurrentText.Text = UpgradePageState.CurrentPlanBadge;
        MonthCurrentText.Text = UpgradePageState.CurrentPlanBadge;

        // Drawn before Loaded so the cached prices appear before the remote fetch returns.
        Refresh();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public static UpgradeDialog For(string? currentPlanKey, Window? owner, UpgradeReason reason = UpgradeReason.General) =>
        new(currentPlanKey, null, null, owner, reason);

    public static UpgradeDialog For(string? currentPlanKey, string? currentPlanSource,
        long? currentProUntil, Window? owner, UpgradeReason reason = UpgradeReason.General) =>
        new(currentPlanKey, currentPlanSource, currentProUntil, owner, reason);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Every exception inside LoadOfferAsync is caught there, so this async void handler does
        // not throw.
        await LoadOfferAsync(services.Backend.GetProOfferAsync);
    }

    /// <summary>供测试注入服务。</summary>
    internal static UpgradeDialog ForTests(AppServices services) =>
     new(null, null, null, null, UpgradeReason.General, services);

    internal Task LoadPricingAsync(Func<CancellationToken, Task<RemoteProPricing?>> fetch)
        => LoadOfferAsync(async token =>
        {
            var p = await fetch(token);
            // A null pricing becomes a null offer, which keeps the cached or default offer;
            // otherwise only Pricing and Unlimited replace the default values.
            return p is null ? null : RemoteProOffer.Default with { Pricing = p, Unlimited = p.ProUnlimited };
        });

    internal async Task LoadOfferAsync(Func<CancellationToken, Task<RemoteProOffer?>> fetch)
    {
        if (offerLoadStarted) return;
        offerLoadStarted = true;
        try
        {
            var body = await fetch(pricingCts.Token);
            // The window may have closed during the await; a late result is then neither shown nor
            // cached.
            if (closed) return;
            if (body is not null)
            {
                offer = body;
                // Saved under the current language key, so the next dialog opened in that language
                // starts from this offer.
                services.Preferences.Update(snapshot => snapshot.With(OfferCacheKey, body.ToCacheJson()));
            }
        }
        catch
        {
            // 拉取失败时沿用缓存或默认方案。
        }
        finally
        {
            if (!closed)
            {
                // Runs after success, failure or cancellation; with no cache and no result, the
                // default offer is used so the page always gets prices.
                offer ??= RemoteProOffer.Default;
                pricing = offer.Pricing;
                // Rechecks the selection against the plans this pricing offers.
                pageState = pageState.KeepingSelectionIn(ProPlan.Offered(pricing));
                updating = false;
                Refresh();
            }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnYearClick(object sender, RoutedEventArgs e) => Select(ProPlan.Year);

    private void OnQuarterClick(object sender, RoutedEventArgs e) => Select(ProPlan.Quarter);

    private void OnMonthClick(object sender, RoutedEventArgs e) => Select(ProPlan.Month);

    private void Select(ProPlan plan)
    {
        // Changes only the selected key; Refresh disables the picker outside the choosing state.
        pageState = pageState with { SelectedPlanKey = plan.Key };
        Refresh();
    }

    private async void OnPayClick(object sender, RoutedEventArgs e)
    {
        if (closed || !pageState.CanUsePaymentAction) return;

        // 经应用商店订阅的用户只打开商店的订阅管理页,不在此另行下单。
        if (pageState.UsesStoreSubscription)
        {
            try
            {
                // Store subscribers only get the store's own management page; no order is created
                // here.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    pageState.UsesGoogleSubscription ? StoreSubscriptionsGoogle : StoreSubscriptionsApple)
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                pageState = pageState with
                {
                    Message = PageErrors.Describe(ex, L.T("打不开订阅管理：")),
                    IsError = true,
                };
                Refresh();
            }
            return;
        }

        // Set before the await so the button shows the order-creation state while the request
        // runs.
        pageState = pageState with { IsCreatingOrder = true, Message = null, IsError = false };
        Refresh();

        AlipayOrder order;
        try
        {
            // Uses the dialog-wide token, so closing cancels the request; the catch then sees
            // closed and returns without redrawing.
            order = await services.Backend.CreateAlipayOrderAsync(
                pageState.SelectedPlanKey, pricingCts.Token);
        }
        catch (Exception ex)
        {
            if (closed) return;
            pageState = pageState with
            {
                IsCreatingOrder = false,
                Message = PageErrors.Describe(ex, L.T("下单失败：")),
                IsError = true,
            };
            Refresh();
            return;
        }
        if (closed) return;

        // 首选嵌进本窗口并就地轮询;嵌入不成时交给系统浏览器。
        var embedded = await TryEmbedCashierAsync(order.PayUrl);
        if (closed) return;
        // The embed result decides whether the system browser still has to open the payment URL.
        if (AlipayCashier.ShouldOpenBrowser(embedded))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(order.PayUrl)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // When no browser opens, polling never starts and the page stays on plan selection
                // with the error shown.
                pageState = pageState with
                {
                    IsCreatingOrder = false,
                    Message = PageErrors.Describe(ex, L.T("打不开收银台：")),
                    IsError = true,
                };
                Refresh();
                return;
            }
        }

        // The Paying phase hides the hero and the plan picker and switches the pay button to a
        // hint.
        pageState = pageState with { IsCreatingOrder = false, Phase = UpgradePhase.Paying };
        Refresh();
        await PollOrderAsync(order.OutTradeNo);
    }

    // ---- 嵌进窗口收银(扫码)--------------------------------------------------

    private void DisposeInlineCashier()
    {
        // The field is cleared before disposal so nothing else reaches a disposed control;
        // disposal errors are ignored.
        var host = inlineCashier;
        inlineCashier = null;
        WebHost.Content = null;
        try { (host as IDisposable)?.Dispose(); } catch { }
    }

    /// <summary>
    /// 把收银台页面嵌进本窗口,并在页面就绪后注入居中脚本;
    /// 不可嵌入或初始化失败时返回 false,由调用方改走系统浏览器。
    /// </summary>
    private async Task<bool> TryEmbedCashierAsync(string url)
    {
        if (!AlipayCashier.CanEmbed(true)) return false;
        try
        {
            // The control gets a fixed 224 by 224 size.
            var cashier = new Microsoft.Web.WebView2.Wpf.WebView2 { Width = 224, Height = 224 };
            inlineCashier = cashier;
            WebHost.Content = cashier;
            WebHostPanel.Visibility = Visibility.Visible;
            // A timeout or cancellation here throws into the catch, which removes the control and
            // returns false so the caller opens the browser.
            await cashier.EnsureCoreWebView2Async(null, null)
                .WaitAsync(AlipayCashier.EmbedTimeout, pricingCts.Token);
            // OnClosed has already disposed the control, so nothing more is set on it.
            if (closed) return false;
            cashier.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            cashier.CoreWebView2.Settings.AreDevToolsEnabled = false;
            cashier.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // The script runs again on every DOMContentLoaded, including reloads inside the
            // cashier; failures are ignored.
            cashier.CoreWebView2.DOMContentLoaded += async (_, _) =>
            {
                try { await cashier.CoreWebView2.ExecuteScriptAsync(AlipayCashier.CenterInjectScript); }
                catch { }
            };
            cashier.CoreWebView2.Navigate(url);
            ScanHintText.Text = AlipayCashier.ScanHint;
            embeddedCashier = true;
            WebHostPanel.Visibility = Visibility.Visible;
            return true;
        }
        catch
        {
            DisposeInlineCashier();
            if (!closed) WebHostPanel.Visibility = Visibility.Collapsed;
            return false;
        }
    }

    // ---- 已付款核对 -----------------------------------------

    private async Task PollOrderAsync(string outTradeNo)
    {
        // Cancels any earlier poll so two polls never write pageState at the same time.
        orderPollCts?.Cancel();
        orderPollCts = new CancellationTokenSource();
        var cts = orderPollCts.Token;
        // The fetch, delay and clock are passed in as functions, so the poller's timing can be
        // driven from outside.
        var outcome = await AlipayOrderPoller.PollUntilPaidAsync(
         token => services.Backend.GetAlipayOrderStatusAsync(outTradeNo, token),
            (delay, token) => Task.Delay(delay, token),
            () => DateTimeOffset.UtcNow,
            cts);
        // The outcome is applied and Purchased is set even after close, so the caller still learns
        // a payment succeeded.
        pageState = pageState.Applied(outcome);
        Purchased = outcome.Paid;
        // The quota refresh is started without awaiting it.
        if (Purchased) _ = services.RequestQuotaRefreshAsync();
        if (closed) return;
        // Redraws through the dispatcher so the controls are updated on the UI thread.
        Dispatcher.Invoke(Refresh);
    }

    private void Refresh()
    {
        // Titles and prices are computed for all three plans; the quarter button hides when the
        // offered list lacks it.
        var offered = ProPlan.Offered(pricing);
        var month = ProPlan.Month.Display(pricing);
        var quarter = ProPlan.Quarter.Display(pricing);
        var year = ProPlan.Year.Display(pricing);
        var selected = pageState.SelectedPlan(offered).Display(pricing);

        QuarterButton.Visibility = VisibilityHelpers.ToVisibility(offered.Contains(ProPlan.Quarter));
        YearTitleText.Text = year.Title;
        YearPriceText.Text = year.Price;
        SetOptionalText(YearPerMonthText, ProPlan.Year.PerMonthText(pricing));
        QuarterTitleText.Text = quarter.Title;
        QuarterPriceText.Text = quarter.Price;
        SetOptionalText(QuarterPerMonthText, ProPlan.Quarter.PerMonthText(pricing));
        MonthTitleText.Text = month.Title;
        MonthPriceText.Text = month.Price;
        SetOptionalText(MonthPerMonthText, ProPlan.Month.PerMonthText(pricing));

        var savings = ProPlan.Year.SavingsBadgeText(pricing);
        YearSavingsText.Text = savings ?? "";
        // The yearly savings badge shows only when a savings text exists.
        YearSavingsBorder.Visibility = VisibilityHelpers.ToVisibility(savings is not null);

        YearCurrentBorder.Visibility = VisibilityHelpers.ToVisibility(pageState.IsCurrentPlan(ProPlan.Year));
        QuarterCurrentBorder.Visibility = VisibilityHelpers.ToVisibility(pageState.IsCurrentPlan(ProPlan.Quarter));
        MonthCurrentBorder.Visibility = VisibilityHelpers.ToVisibility(pageState.IsCurrentPlan(ProPlan.Month));
        BrushHelpers.ApplyControlTone(YearButton, pageState.IsSelected(ProPlan.Year));
        BrushHelpers.ApplyControlTone(QuarterButton, pageState.IsSelected(ProPlan.Quarter));
        BrushHelpers.ApplyControlTone(MonthButton, pageState.IsSelected(ProPlan.Month));

        CurrentPlanLineText.Text = pageState.CurrentPlanLine ?? "";
        CurrentPlanLineText.Visibility = VisibilityHelpers.ToVisibility(pageState.CurrentPlanLine is not null && !pageState.IsPaying);
        HeroSubtitleText.Visibility = VisibilityHelpers.ToVisibility(!pageState.IsPaying);
        HeroBorder.Visibility = VisibilityHelpers.ToVisibility(!pageState.IsPaying);
        // The bar shows only while no offer exists and the load is still pending, so a cached
        // offer hides it from the start.
        LoadingBar.Visibility = VisibilityHelpers.ToVisibility(offer is null && updating);
        FeaturesList.Visibility = VisibilityHelpers.ToVisibility(offer is not null);
        FeaturesList.ItemsSource = offer?.Features;
        PlanPicker.Visibility = VisibilityHelpers.ToVisibility(!pageState.IsPaying);
        UnpaidPanel.Visibility = VisibilityHelpers.ToVisibility(!pageState.IsPaid);
        PaidPanel.Visibility = VisibilityHelpers.ToVisibility(pageState.IsPaid);

        // Uses local time; this one value sets both the pay button title and whether it is
        // enabled.
        var renewableAt = pageState.SelectedPlanRenewableAt(pricing, DateTimeOffset.Now);
        PayButton.Content = pageState.IsPaying
            ? (embeddedCashier ? UpgradePageState.PayingHintEmbedded : UpgradePageState.PayingHint)
            : pageState.PaymentButtonTitle(selected, renewableAt);
        PayButton.IsEnabled = pageState.CanUsePaymentActionAt(renewableAt);
        PlanPicker.IsEnabled = pageState.IsChoosing && !pageState.UsesStoreSubscription;
        // An error or status message takes precedence over the subscription notice.
        MessageText.Text = pageState.Message ?? pageState.SubscriptionNotice ?? "";
        BrushHelpers.ApplyTextTone(MessageText, pageState.IsError);
    }

    private static void SetOptionalText(TextBlock block, string? text)
    {
        // A null text empties the block and collapses it.
        block.Text = text ?? "";
        block.Visibility = VisibilityHelpers.ToVisibility(text is not null);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set first so pending continuations stop; the token sources are cancelled before
        // disposal, and pricingCts is disposed after the cashier it was passed to.
        closed = true;
        pricingCts.Cancel();
        orderPollCts?.Cancel();
        orderPollCts?.Dispose();
        DisposeInlineCashier();
        pricingCts.Dispose();
    }
}
