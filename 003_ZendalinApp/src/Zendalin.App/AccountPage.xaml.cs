/*
 * Drives the account page: signed out, it shows a code login form (email or phone, ordered by
 * system region) and an optional Google button; signed in, it shows plan and quota, linked login
 * methods, settings sync and account deletion. Every successful sign-in path sets
 * entitlementLoaded, calls the app's OnLoggedIn and then LoadQuotaAsync, which fetches the quota
 * snapshot, rebuilds pageState and re-renders through ApplyAccountRendering. Personalization cards
 * are built once in the constructor, and their subtitle and badge TextBlocks are kept in
 * dictionaries that LoadPersonalizationAsync later refreshes. Async replies are checked against
 * generation counters, account or cache stamps, and the current googleLoginCts, so results from a
 * superseded request, a sign-out or an account switch are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zendalin.App.Controls;
using Zendalin.App.Pages;
using Zendalin.Core;
using Zendalin.Core.Auth;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Settings;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.App;

/// <summary>账户页：验证码/Google 登录、套餐与额度、登录方式绑定、个性化入口、退出与注销。</summary>
public partial class AccountPage : UserControl
{
    /// <summary>
    /// All backend calls, token reads and app-wide resets on this page go through this instance.
    /// </summary>
    private readonly AppServices services;
    // 世代号:异步回包时比对,切号/退出后的过期结果直接丢弃。
    private long quotaGeneration;
    /// <summary>
    /// Bumped by each LoadPersonalizationAsync call and by SignOut; a souls fetch whose number no
    /// longer matches is discarded.
    /// </summary>
    private long personalizationGeneration;

    /// <summary>
    /// Replaced by ConfigurePhoneLoginUi on every mode switch and on sign-out, so any code already
    /// sent or typed for the old flow is forgotten.
    /// </summary>
    private Zendalin.Core.Auth.PhoneLoginFlow phoneLogin;
    // 个性化卡片的副标题/角标 TextBlock
    private readonly Dictionary<Zendalin.Core.Pages.ShellItem, System.Windows.Controls.TextBlock> personalizationSubtitles = new();
    /// <summary>
    /// Keyed by the same ShellItem values as the subtitles; filled while the cards are built.
    /// </summary>
    private readonly Dictionary<Zendalin.Core.Pages.ShellItem, System.Windows.Controls.TextBlock> personalizationBadges = new();
    /// <summary>
    /// Starts as Loading so the souls badge reflects a pending state before the first fetch; Failed
    /// holds the described error text, Count the number of custom souls, ActiveName the active
    /// soul's display name.
    /// </summary>
    private (bool Loading, string? Failed, int Count, string? ActiveName) soulsSnapshot = (true, null, 0, null);
    /// <summary>
    /// All-empty placeholder until LoadQuotaAsync builds one from the quota snapshot;
    /// ApplyDisplayName patches only the display name.
    /// </summary>
    private Zendalin.Core.Pages.AccountPageState pageState = new(null, null, false, null, null, null, null, null, null, false, null, false);
    /// <summary>
    /// Set before the first quota load starts, so later Loaded events do not fetch again; SignOut
    /// clears it for the next account.
    /// </summary>
    private bool entitlementLoaded;
    /// <summary>
    /// True after the first quota attempt finishes, whether it succeeded or failed; it controls
    /// whether the plan action button shows.
    /// </summary>
    private bool quotaLoaded;
    /// <summary>
    /// Page-level login error, such as a Google failure; it is shown only when the phone login flow
    /// has no error of its own.
    /// </summary>
    private string? phoneLoginErrorMessage;
    private bool emailLogin;
    /// <summary>
    /// Re-reads the phone login state once a second while the page is loaded, so button text and
    /// enabled flags follow changes that raise no event.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer livenessTimer = new System.Windows.Threading.DispatcherTimer {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// The Google login or bind flow that is still current; a flow whose token source is no longer
    /// stored here treats its result as stale.
    /// </summary>
    private CancellationTokenSource? googleLoginCts;

    /// <summary>
    /// Parameterless path used when the page is created from XAML; it uses the shared service
    /// instance.
    /// </summary>
    public AccountPage() : this(AppServices.Shared)
    {
    }

    /// <summary>
    /// Order matters: InitializeComponent creates the named elements and resources the builders
    /// use, the cards must exist before ApplyPersonalizationRows indexes their dictionaries, and
    /// ConfigureLoginMethodsUi may set emailLogin, which decides the flow kind
    /// ConfigurePhoneLoginUi creates.
    /// </summary>
    internal AccountPage(AppServices services)
    {
        this.services = services;
        InitializeComponent();
        managementPage.PageTitle = Zendalin.Core.Pages.ShellState.Title(Zendalin.Core.Pages.ShellItem.Account);
        BuildPersonalizationRows();
        ApplyPersonalizationRows();
        ConfigureLoginMethodsUi();
        ConfigurePhoneLoginUi();
        livenessTimer.Tick += LivenessTimer_OnTick;
        Loaded += Page_OnLoaded;
        Unloaded += Page_OnUnloaded;
    }
    /// <summary>
    /// Loaded can fire more than once; the event subscription here is paired with the unsubscribe
    /// in Page_OnUnloaded, and entitlementLoaded keeps the quota from being fetched on each reload.
    /// </summary>
    private void Page_OnLoaded(object sender, RoutedEventArgs e)
    {
        livenessTimer.Start();
        services.GoogleSignInChanged += HandleGoogleSignInChanged;
        ConfigureGoogleSignInUi();
        ApplyAccountState();
        // Not awaited, so the page renders at once and the souls rows update when the fetch
        // completes.
        LoadPersonalizationAsync();
        if (services.Tokens.Get() != null && !entitlementLoaded)
        {
            entitlementLoaded = true;
            LoadQuotaAsync();
        }
    }

    /// <summary>
    /// Cancelling the Google flow here makes its later result stale, so nothing is applied to a
    /// page that is no longer shown.
    /// </summary>
    private void Page_OnUnloaded(object sender, RoutedEventArgs e)
    {
        livenessTimer.Stop();
        services.GoogleSignInChanged -= HandleGoogleSignInChanged;
        CancelGoogleLogin();
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the refresh is queued on the dispatcher.
    /// </summary>
    private void HandleGoogleSignInChanged() =>
        Dispatcher.BeginInvoke(new Action(RefreshGoogleUi));

    /// <summary>
    /// The account rendering is redone only when signed in, because the login method rows include
    /// the Google enabled flag.
    /// </summary>
    private void RefreshGoogleUi()
    {
        ConfigureGoogleSignInUi();
        if (services.Tokens.Get() != null)
        {
            ApplyAccountRendering();
        }
    }

    private void LivenessTimer_OnTick(object? sender, EventArgs e) => ApplyPhoneLoginState();

    /// <summary>
    /// Cards alternate between columns by index parity: index 0 goes to column 0 with an 8-unit
    /// right margin, index 1 to column 1 with an 8-unit left margin, leaving a 16-unit gap between
    /// the pair.
    /// </summary>
    private void BuildPersonalizationRows()
    {
        // 两列卡片:图标 + 角标 / 标题 + 右箭头 / 副标题
        for (var i = 0; i < Zendalin.Core.Pages.ShellState.PersonalizationItems.Count; i++)
        {
            var target = Zendalin.Core.Pages.ShellState.PersonalizationItems[i];
            // Tag carries the ShellItem that PersonalizationRow_OnClick reads back to choose the
            // page to open.
            var button = new Button { Style = (Style)FindResource("NavRowStyle"), Padding = new Thickness(20), VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top, Content = BuildPersonalizationCardContent(target), Tag = target };
            Zendalin.App.Theme.ButtonCorner.SetRadius(button, (CornerRadius)FindResource("CardCorner"));
            button.Click += PersonalizationRow_OnClick;
            var card = new Border { Style = (Style)FindResource("CardStyle"), Padding = new Thickness(0), Margin = i % 2 == 0 ? new Thickness(0, 0, 8, 0) : new Thickness(8, 0, 0, 0), Child = button };
            Grid.SetColumn(card, i % 2);
            personalizationGrid.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds a three-row card (header with icon and badge, title with arrow, subtitle) and records
    /// the badge and subtitle TextBlocks under the item key, so later refreshes change their text
    /// without rebuilding the card.
    /// </summary>
    private UIElement BuildPersonalizationCardContent(Zendalin.Core.Pages.ShellItem item)
    {
        var card = new Grid();
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new TextBlock { Text = Zendalin.Core.Pages.ShellState.Glyph(item), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 22, Foreground = (Brush)FindResource("MutedTextBrush"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        var badge = new TextBlock { Style = (Style)FindResource("RowSubtitleStyle"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        personalizationBadges[item] = badge;
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(badge, 1);
        header.Children.Add(icon);
        header.Children.Add(badge);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        titleRow.Children.Add(new TextBlock { Text = Zendalin.Core.Pages.ShellState.Title(item), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("PrimaryTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        titleRow.Children.Add(new TextBlock { Text = "\uE76C", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11, Foreground = (Brush)FindResource("MutedTextBrush"), Margin = new Thickness(6, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var subtitle = new TextBlock { Style = (Style)FindResource("RowSubtitleStyle"), Margin = new Thickness(0, 6, 0, 0) };
        personalizationSubtitles[item] = subtitle;
        Grid.SetRow(header, 0); Grid.SetRow(titleRow, 1); Grid.SetRow(subtitle, 2);
        card.Children.Add(header);
        card.Children.Add(titleRow);
        card.Children.Add(subtitle);
        return card;
    }

    /// <summary>
    /// Souls and Skills must both be among the personalization items, because their dictionary
    /// entries are read directly.
    /// </summary>
    private void ApplyPersonalizationRows()
    {
        var loggedIn = services.Tokens.Get() != null;
        personalizationSubtitles[Zendalin.Core.Pages.ShellItem.Souls].Text = Zendalin.Core.Pages.PersonalizationRows.SoulsSubtitle(loggedIn, soulsSnapshot.Failed, soulsSnapshot.ActiveName);
        personalizationSubtitles[Zendalin.Core.Pages.ShellItem.Skills].Text = Zendalin.Core.Pages.PersonalizationRows.SkillsSubtitle;
        ApplyPersonalizationBadge(Zendalin.Core.Pages.ShellItem.Souls, Zendalin.Core.Pages.PersonalizationRows.TrailingCount(loggedIn, soulsSnapshot.Loading, soulsSnapshot.Failed, soulsSnapshot.Count));
        ApplyPersonalizationBadge(Zendalin.Core.Pages.ShellItem.Skills, null);
    }

    /// <summary>
    /// A null text hides the badge; an empty string keeps it visible but blank.
    /// </summary>
    private void ApplyPersonalizationBadge(Zendalin.Core.Pages.ShellItem item, string? text)
    {
        var badge = personalizationBadges[item];
        badge.Text = text ?? "";
        badge.Visibility = VisibilityHelpers.ToVisibility(text != null);
    }

    public void RefreshPersonalization() => LoadPersonalizationAsync();

    // 进页拉取:系统灵魂清单 / 自定义灵魂清单 / 当前激活灵魂
    internal async Task LoadPersonalizationAsync()
    {
        // The generation number and the soul cache stamp are both captured; Current() is false
        // once a newer load starts or the stamp changes, for example after an account switch.
        var gen = ++personalizationGeneration;
        var cacheStamp = services.BuildSoulCacheStamp();
        bool Current() => gen == personalizationGeneration && cacheStamp == services.BuildSoulCacheStamp();
        // Signed out: no backend calls, the snapshot becomes not loading with no error, a count of
        // 0 and no active name, and the rows render at once.
        if (services.Tokens.Get() == null)
        {
            soulsSnapshot = (false, null, 0, null);
            ApplyPersonalizationRows();
            return;
        }
        try
        {
            // The three requests run one after another, with a staleness check after each, so a
            // superseded load stops before doing further work.
            var systemSouls = await services.Backend.GetSystemSoulsAsync();
            if (!Current()) return;
            var customSouls = await services.Backend.GetSoulsAsync();
            if (!Current()) return;
            var activeSoulId = await services.Backend.GetActiveSoulAsync();
            if (!Current()) return;
            // SoulsPageState is used here only to resolve the active soul from both lists and the
            // active id; the badge count covers custom souls only.
            var soulsState = new Zendalin.Core.Pages.SoulsPageState(systemSouls, customSouls, activeSoulId, false, null, false);
            var activeSoul = soulsState.ActiveSoul;
            soulsSnapshot = (false, null, customSouls.Count, activeSoul is null ? null : Zendalin.Core.Pages.SoulsPageState.DisplayName(activeSoul));
        }
        catch (Exception exception)
        {
            // Failures from a stale load are dropped as well, so they cannot overwrite a newer
            // snapshot.
            if (!Current()) return;
            soulsSnapshot = (false, PageErrors.Describe(exception, L.T("灵魂同步失败：")), 0, null);
        }
        Dispatcher.Invoke(ApplyPersonalizationRows);
    }

    /// <summary>
    /// Email mode builds the flow through ForEmail, phone mode through the constructor; both route
    /// to the backend wrappers below.
    /// </summary>
    private void ConfigurePhoneLoginUi()
    {
        phoneLogin = emailLogin
            ? PhoneLoginFlow.ForEmail(RequestEmailCodeAsync, VerifyEmailAsync, null)
            : new PhoneLoginFlow(RequestPhoneCodeAsync, VerifyPhoneAsync, null, null, null);
        phoneLogin.StateChanged += () =>
        {
            // StateChanged may be raised from a background continuation, so the render is queued
            // on the dispatcher when not already on the UI thread.
            if (Dispatcher.CheckAccess()) ApplyPhoneLoginState();
            else Dispatcher.BeginInvoke(new Action(ApplyPhoneLoginState));
        };
    }

    private void ConfigureLoginMethodsUi()
    {
        // The first channel offered for the region decides the default; if it is email, the radios
        // are reordered to put email first and email is selected.
        var offered = Zendalin.Core.Pages.WelcomeChannels.OfferedFor(WebsiteLinks.SystemRegion());
        if (offered[0] == LoginChannel.Email)
        {
            radioHost.Children.Clear();
            emailRadio.Margin = new Thickness(0);
            phoneRadio.Margin = new Thickness(3, 0, 0, 0);
            radioHost.Children.Add(emailRadio);
            radioHost.Children.Add(phoneRadio);
            emailRadio.IsChecked = true;
            emailLogin = true;
        }
        UpdatePhoneLoginMode();
    }

    private void ConfigureGoogleSignInUi()
    {
        // The button shows only when Google is among the offered channels; when it comes first, it
        // moves ahead of the code form.
        var offered = GoogleSignInRules.LoginOrder(WebsiteLinks.SystemRegion(), false, services.GoogleSignInEnabled);
        googleSignInTitle.Text = GoogleSignInRules.ButtonTitle;
        googleSignInButton.Visibility = VisibilityHelpers.ToVisibility(offered.Contains(LoginChannel.Google));
        var googleFirst = offered.Count > 0 && offered[0] == LoginChannel.Google;
        // Google 排首位时插在登录表单前部,否则放到末尾
        loginFormPanel.Children.Remove(googleSignInButton);
        if (googleFirst)
        {
            googleSignInButton.Margin = new Thickness(0, 0, 0, 14);
            // Inserted after the first two children when the panel has at least two, otherwise at
            // the end of the shorter list.
            loginFormPanel.Children.Insert(Math.Min(2, loginFormPanel.Children.Count), googleSignInButton);
        }
        else
        {
            googleSignInButton.Margin = new Thickness(0, 14, 0, 0);
            loginFormPanel.Children.Add(googleSignInButton);
        }
    }

    /// <summary>
    /// Starting a new flow cancels the previous one, and storing the new source is what marks this
    /// flow as current.
    /// </summary>
    private CancellationTokenSource BeginGoogleLogin()
    {
        googleLoginCts?.Cancel();
        var cts = new CancellationTokenSource();
        googleLoginCts = cts;
        return cts;
    }

    /// <summary>
    /// The field is cleared before cancelling, so a flow that finishes afterwards sees it is no
    /// longer current and leaves the UI alone.
    /// </summary>
    private void CancelGoogleLogin()
    {
        var cts = googleLoginCts;
        googleLoginCts = null;
        cts?.Cancel();
        googleSignInButton.IsEnabled = true;
    }

    /// <summary>
    /// Clicking the radio that is already selected changes nothing; a real switch clears inputs and
    /// errors and builds a fresh flow for the new mode.
    /// </summary>
    private void LoginMode_OnClick(object sender, RoutedEventArgs e)
    {
        var emailMode = emailRadio.IsChecked == true;
        if (emailMode == emailLogin)
        {
            return;
        }
        emailLogin = emailMode;
        phoneLoginErrorMessage = null;
        UpdatePhoneLoginMode();
        identifierBox.Text = string.Empty;
        codeBox.Text = string.Empty;
        ConfigurePhoneLoginUi();
        ApplyPhoneLoginState();
    }

    private void UpdatePhoneLoginMode()
    {
        inputLabel.Text = emailLogin ? L.T("邮箱") : L.T("手机号");
        identifierBox.MaxLength = emailLogin ? 254 : 20;
        countryCodeText.Text = "+86";
        countryCodeText.Visibility = (emailLogin ? Visibility.Collapsed : Visibility.Visible);
    }

    /// <summary>
    /// The callback passed to LoginAsync re-enables the button on the UI thread only while this
    /// flow is still current; after the await, a superseded flow returns without touching the page.
    /// </summary>
    private async void GoogleLoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        var cts = BeginGoogleLogin();
        phoneLoginErrorMessage = null;
        googleSignInButton.IsEnabled = false;
        ApplyPhoneLoginState();
        var result = await DesktopUtilities.CreateGoogleSignInSession(services).LoginAsync(() =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (googleLoginCts == cts)
                {
                    googleSignInButton.IsEnabled = true;
                }
            }));
        }, cts.Token);
        if (googleLoginCts != cts)
        {
            return;
        }
        googleLoginCts = null;
        googleSignInButton.IsEnabled = true;
        // The window is brought forward when there is a token or a message to show.
        if (result.Token is not null || result.Message is not null)
        {
            DesktopUtilities.ActivateWindow(Window.GetWindow(this));
        }
        if (result.Token is not null)
        {
            identifierBox.Text = string.Empty;
            codeBox.Text = string.Empty;
            entitlementLoaded = true;
            (Application.Current as App)?.OnLoggedIn();
            await LoadQuotaAsync();
            return;
        }
        // With no token, the message may be null, in which case ApplyPhoneLoginState hides the
        // error line.
        phoneLoginErrorMessage = result.Message;
        ApplyPhoneLoginState();
    }

    private Task RequestEmailCodeAsync(string account, CancellationToken cancellationToken) =>
        services.Backend.RequestEmailCodeAsync(account, cancellationToken);

    private Task<StoredToken> VerifyEmailAsync(
        string account,
        string code,
        CancellationToken cancellationToken
    ) => services.Backend.VerifyEmailAsync(account, code, cancellationToken);

    private Task RequestPhoneCodeAsync(string phone, CancellationToken cancellationToken) =>
        services.Backend.RequestPhoneCodeAsync(phone, cancellationToken);

    private Task<StoredToken> VerifyPhoneAsync(
        string phone,
        string code,
        CancellationToken cancellationToken
    ) => services.Backend.VerifyPhoneAsync(phone, code, cancellationToken);

    /// <summary>
    /// Any running Google flow is cancelled first, so two sign-in attempts never run at once; the
    /// page error is cleared so only the flow's own error can show.
    /// </summary>
    private async void SendCodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        CancelGoogleLogin();
        phoneLoginErrorMessage = null;
        await phoneLogin.SendCodeAsync(identifierBox.Text);
        ApplyPhoneLoginState();
    }

    private async void SubmitCodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        CancelGoogleLogin();
        await phoneLogin.VerifyAsync(codeBox.Text);
        // Only the Done stage counts as signed in; any other stage re-renders the form so the
        // flow's error and button states show.
        if (phoneLogin.State.Stage == PhoneLoginStage.Done)
        {
            codeBox.Text = string.Empty;
            entitlementLoaded = true;
            (Application.Current as App)?.OnLoggedIn();
            await LoadQuotaAsync();
            return;
        }
        ApplyPhoneLoginState();
    }

    private async void RefreshQuotaButton_OnClick(object sender, RoutedEventArgs e)
    {
        await LoadQuotaAsync();
    }

    private void PhoneOrCode_OnChanged(object sender, TextChangedEventArgs e) => ApplyPhoneLoginState();

    private void SignOutButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (ConfirmDialog.Ask(Window.GetWindow(this), AccountPageState.SignOutConfirmTitle, AccountPageState.SignOutConfirmMessage, L.T("退出登录"), false))
        {
            SignOut();
        }
    }

    /// <summary>
    /// The generation counters are bumped first, so quota or souls replies still in flight are
    /// dropped; then account tasks, sync state, tokens and entitlements are reset, and with no
    /// token the final personalization load only resets the souls snapshot.
    /// </summary>
    private void SignOut()
    {
        CancelGoogleLogin();
        phoneLoginErrorMessage = null;
        quotaGeneration++;
        personalizationGeneration++;
        services.CancelAccountTasks();
        services.Clipboard.ResetSyncState();
        services.Tokens.Clear();
        services.StopQuotaLoop();
        services.HistorySync.ResetForAccountSwitch(DateTimeOffset.UtcNow);
        (Application.Current as App)?.OnSignedOut();
        services.SetCachedPro(false);
        services.Entitlements.Reset();
        entitlementLoaded = false;
        quotaLoaded = false;
        identifierBox.Text = string.Empty;
        codeBox.Text = string.Empty;
        statusText.Text = string.Empty;
        ConfigurePhoneLoginUi();
        ApplyAccountState();
        LoadPersonalizationAsync();
    }

    private void InviteButton_OnClick(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Invites);
    }

    private void RedeemLinkButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the redeem link in the default browser; any failure to start it is swallowed,
            // so the click never throws.
            Process.Start(new ProcessStartInfo { FileName = WebsiteLinks.Redeem, UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void ProfileButton_OnClick(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Profile);
    }

    /// <summary>
    /// Only the display name changes; all other plan and channel data stays from the last quota
    /// load.
    /// </summary>
    public void ApplyDisplayName(string saved)
    {
        pageState = pageState with { DisplayName = saved };
        ApplyAccountRendering();
    }

    private async void LoginMethodBindButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Each login method row's DataContext is its ChannelRow; Google binds through the Google
        // session flow, every other channel through a modal dialog, and a successful bind reloads
        // the quota to refresh the bound channels.
        var row = (ChannelRow)((FrameworkElement)sender).DataContext;
        if (row.Channel == LoginChannel.Google)
        {
            await GoogleLoginBindButton_OnClickAsync();
        }
        else if (BindChannelDialog.For(row.Channel, Window.GetWindow(this)).ShowDialog() == true)
        {
            SetStatusText(L.T("已绑定。"));
            await LoadQuotaAsync();
        }
    }

    private async void DeleteAccountButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The trailing true argument marks this confirmation as destructive, unlike the sign-out
        // prompt.
        if (!ConfirmDialog.Ask(Window.GetWindow(this), AccountPageState.DeleteAccountTitle, AccountPageState.DeleteAccountConfirmText, AccountPageState.DeleteAccountTitle, true))
        {
            return;
        }
        try
        {
            await services.Backend.DeleteAccountAsync();
        }
        catch (Exception exception)
        {
            SetStatusText(PageErrors.Describe(exception, L.T("注销失败：")));
            return;
        }
        // SignOut clears statusText, so the success message is set afterwards; on failure the
        // session stays and only the error shows.
        Dispatcher.Invoke(SignOut);
        SetStatusText(L.T("账号已注销。"));
    }

    internal void ApplyAccountState()
    {
        var token = services.Tokens.Get();
        var signedInVisibility = token != null ? Visibility.Visible : Visibility.Collapsed;
        // Settings sync needs both the feature gate and the current entitlements; the checkbox
        // mirrors the stored preference.
        syncSettingsBorder.Visibility = FeatureGate.IsOn(FeatureGate.Feature.SettingsSync, services.Entitlements.Current) ? Visibility.Visible : Visibility.Collapsed;
        syncSettingsCheckBox.IsChecked = SettingsSyncPreference.IsEnabled(services.Preferences.Load());
        accountSectionGrid.Visibility = signedInVisibility;
        linkedLoginsBorder.Visibility = signedInVisibility;
        deleteAccountBorder.Visibility = signedInVisibility;
        // The delete button needs both a session and the AccountDeletion gate; its border still
        // follows sign-in alone.
        deleteAccountButton.Visibility = FeatureGate.IsOn(FeatureGate.Feature.AccountDeletion, services.Entitlements.Current) ? signedInVisibility : Visibility.Collapsed;
        statusText.Visibility = signedInVisibility;
        loggedOutBorder.Visibility = token == null ? Visibility.Visible : Visibility.Collapsed;
        inviteHeadlineText.Text = InvitePageState.Headline(InviteRewards.FromConfig(services.RemoteConfig.Current?.Json));
        if (token == null)
        {
            ApplyPhoneLoginState();
            return;
        }
        ApplySignedInState();
    }

    private void SyncSettingsCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        services.SetSettingsSyncEnabled(syncSettingsCheckBox.IsChecked == true);
    }

    private void ApplyPhoneLoginState()
    {
        var state = phoneLogin.State;
        identifierBox.IsEnabled = state.IsPhoneEditable;
        sendCodeButton.IsEnabled = state.CanResend;
        sendCodeButton.Content = state.SendCodeButtonText;
        codeBox.IsEnabled = state.IsCodeEditable;
        submitButton.IsEnabled = state.CanSubmit;
        submitButton.Content = state.SubmitButtonText;
        // The flow's own error takes precedence over the page-level message.
        var message = state.ErrorMessage ?? phoneLoginErrorMessage;
        loginErrorText.Text = message ?? "";
        loginErrorText.Visibility = (message is null ? Visibility.Collapsed : Visibility.Visible);
        nonMainlandHintText.Text = WelcomeCopy.NonMainlandHint;
        // The non-mainland hint applies only in phone mode and depends on the number typed so far.
        nonMainlandHintText.Visibility = (!emailLogin && PhoneLoginRules.ShowsNonMainlandHint(identifierBox.Text) ? Visibility.Visible : Visibility.Collapsed);
    }

    private void ApplySignedInState()
    {
        loginMethodsHeaderText.Text = AccountPageState.LoginMethodsHeader;
        deleteAccountButton.Content = AccountPageState.DeleteAccountTitle;
        ApplyAccountRendering();
    }

    private void ApplyAccountRendering()
    {
        heroTitleText.Text = pageState.HeroTitle;
        planText.Text = pageState.PlanText;
        // Pro plans swap to the primary brush for the hero background and inverse text for the
        // plan, giving an inverted look.
        heroBorder.Background = (Brush)FindResource(pageState.IsPro ? "PrimaryTextBrush" : "SubtleFillBrush");
        planText.Foreground = (Brush)FindResource(pageState.IsPro ? "InverseTextBrush" : "MutedTextBrush");
        giftNoteText.Text = pageState.GiftTimeNote ?? "";
        giftNoteText.Visibility = VisibilityHelpers.ToVisibility(pageState.GiftTimeNote != null);
        planActionButton.Visibility = VisibilityHelpers.ToVisibility(quotaLoaded);
        if (quotaLoaded) { planActionButton.Content = pageState.PlanActionButtonTitle; }
        // The current login method and Google flag are injected into a copy for the rows only;
        // pageState itself is not changed.
        loginMethodsList.ItemsSource = ChannelRow.All(pageState with { CurrentMethod = services.Tokens.Get()?.Method, GoogleSignInEnabled = services.GoogleSignInEnabled });
    }

    private void SetStatusText(string text)
    {
        // Goes through the dispatcher, so it can be called from async continuations.
        Dispatcher.Invoke(() => statusText.Text = text);
    }

    // 拉额度:渲染主窗口额度、刷新套餐与已绑定渠道
    internal async Task LoadQuotaAsync()
    {
        // The epoch and the account key taken from the current token let IsCurrent reject replies
        // that arrive after a newer load, a sign-out or a switch to another account.
        var epoch = ++quotaGeneration;
        var accountKey = AccountKey.Of(services.Tokens.Get());
        bool IsCurrent() => epoch == quotaGeneration && accountKey == AccountKey.Of(services.Tokens.Get());
        try
        {
            var snapshot = await services.Backend.GetQuotaAsync();
            if (!IsCurrent()) return;
            Dispatcher.Invoke(() => (Window.GetWindow(this) as MainWindow)?.RenderQuota(snapshot));
            var phone = snapshot.Channels.Phone;
            var email = snapshot.Channels.Email;
            // Empty phone or email strings become null, so an unbound channel is always
            // represented the same way.
            pageState = new Zendalin.Core.Pages.AccountPageState(
                string.IsNullOrEmpty(phone) ? null : phone,
                string.IsNullOrEmpty(email) ? null : email,
                snapshot.Channels.Apple,
                snapshot.DisplayName,
                snapshot.Tier,
                snapshot.Plan,
                snapshot.PlanSource,
                snapshot.ProUntil,
                snapshot.GiftTime,
                snapshot.Channels.Google,
                null,
                false);
            quotaLoaded = true;
            ApplyAccountRendering();
        }
        catch (Exception exception)
        {
            if (!IsCurrent()) return;
            // A failed load still counts as loaded and re-renders with the previous pageState,
            // then shows the described error.
            quotaLoaded = true;
            ApplyAccountRendering();
            SetStatusText(PageErrors.Describe(exception, L.T("拉取失败：")));
        }
    }

    private async void UpgradeButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The dialog gets the current plan key, source and expiry; the quota reloads only when it
        // reports a purchase.
        var dialog = UpgradeDialog.For(pageState.PlanKey, pageState.PlanSource, pageState.ProUntil, Window.GetWindow(this), UpgradeReason.General);
        dialog.ShowDialog();
        if (dialog.Purchased)
        {
            await LoadQuotaAsync();
        }
    }

    private void PersonalizationRow_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ShellItem target })
        {
            (Window.GetWindow(this) as MainWindow)?.SelectPage(target);
        }
    }

    private async Task GoogleLoginBindButton_OnClickAsync()
    {
        // Shares googleLoginCts with the login flow, so starting a bind cancels a pending Google
        // login and the reverse.
        var cts = BeginGoogleLogin();
        SetStatusText("");
        var session = DesktopUtilities.CreateGoogleSignInSession(services);
        var result = await session.BindAsync(null, cts.Token);
        if (googleLoginCts != cts)
        {
            return;
        }
        var window = Window.GetWindow(this);
        // Any status other than Succeeded is treated as having no outcome.
        var outcome = result.Status == GoogleSignInStatus.Succeeded
            ? result.Outcome
            : null;
        // Without an outcome the flow ends; the window is raised and a status shown only when
        // there is a message.
        if (outcome is null)
        {
            googleLoginCts = null;
            if (result.Message is { } message)
            {
                DesktopUtilities.ActivateWindow(window);
                SetStatusText(message);
            }
            return;
        }
        DesktopUtilities.ActivateWindow(window);
        var title = AccountPageState.ChannelTitle(LoginChannel.Google);
        // A merge with another account needs both the flag and a ticket; the user must confirm,
        // and a flow superseded while the dialog was open stops too.
        if (outcome.NeedsMergeConfirm && result.Ticket is { } ticket)
        {
            if (!ConfirmDialog.Ask(
                window,
                title,
                BindFlowState.MergeConfirmText(outcome.Preview),
                Zendalin.Core.Pages.BindFlowState.MergeConfirmTitle,
                false) || googleLoginCts != cts)
            {
                if (googleLoginCts == cts)
                {
                    googleLoginCts = null;
                }
                return;
            }
            var merged = await session.ConfirmMergeAsync(ticket, cts.Token);
            if (googleLoginCts != cts)
            {
                return;
            }
            var mergedOutcome = merged.Status == GoogleSignInStatus.Succeeded
                ? merged.Outcome
                : null;
            // A merge that still asks for confirmation is treated as a failure, and the generic
            // failed message is used when none came back.
            if (mergedOutcome is null || mergedOutcome.NeedsMergeConfirm)
            {
                googleLoginCts = null;
                SetStatusText(merged.Message ?? GoogleSignInRules.FailedMessage);
                return;
            }
            outcome = mergedOutcome;
        }
        googleLoginCts = null;
        // 双方都是有效 Pro:信息对话说明,不写错误行
        if (outcome.IsBothPro)
        {
            ConfirmDialog.Inform(
                window,
                title,
                AccountPageState.BothProText
            );
            return;
        }
        SetStatusText(GoogleSignInRules.BoundMessage);
        await LoadQuotaAsync();
    }
}
