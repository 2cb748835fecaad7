/*
 * Code-behind for the account page, which switches between a sign-in card and the signed-in
 * account view depending on whether a stored token exists. The constructor builds the
 * personalization tiles, picks phone or email sign-in from the region, and creates a
 * PhoneLoginFlow whose backend calls go through AppServices. Once loaded, a one-second ticker
 * re-renders the sign-in controls, and the souls summary and quota are fetched asynchronously.
 * Each of the two loads stamps itself with a generation counter and an account or cache key, and
 * drops its result when either has moved on. Signing out bumps both counters before clearing the
 * services, so loads still in flight cannot repaint the page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zendalin.App.Controls;
using Zendalin.App.Pages;
using Zendalin.Core;
using Zendalin.Core.Auth;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;
using Zendalin.Core.Settings;

namespace Zendalin.App;

/// <summary>
/// The customer's own account: hero, plan, personalization tiles, bound channels and
/// sign-out. Both sign-in paths stay here too: while nobody is signed in the page carries
/// the sign-in card and the signed-in rows fall away. Phone by default; email where the
/// region offers it first or when the user picks it.
/// </summary>
public partial class AccountPage : UserControl
{
    /// <summary>
    /// Every token, backend and preference access on this page goes through this instance; the
    /// public constructor passes the shared one.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Runs only while the page is loaded, because OnLoaded starts it and OnUnloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Filled by BuildSoulTileContent for every personalization item. RenderPersonalization indexes
    /// Preferences and Skills directly, so both must have tiles before it runs.
    /// </summary>
    private readonly Dictionary<ShellItem, TextBlock> _rowSubtitles = new();
    private readonly Dictionary<ShellItem, TextBlock> _rowValues = new();
    /// <summary>
    /// Assigned by CreateFlow in the constructor before any handler can fire. It is replaced
    /// whenever the login mode changes or the user signs out.
    /// </summary>
    private PhoneLoginFlow _flow = null!;
    /// <summary>
    /// Starts with every fact empty. LoadQuotaAsync replaces it wholesale, and ApplyDisplayName
    /// patches only the name.
    /// </summary>
    private AccountPageState _state = new(null, null, false, null, null, null, null, null, null);

    /// <summary>
    /// The souls tile's copy: whether it is still loading, the error if the load failed,
    /// the custom soul count and the active soul's name.
    /// </summary>
    private (bool Loading, string? Error, int Count, string? SoulName) _souls = (true, null, 0, null);

    /// <summary>
    /// Keeps repeated Loaded events from refetching quota. Verifying a code sets it, and sign-out
    /// clears it.
    /// </summary>
    private bool _quotaFetched;
    /// <summary>
    /// Becomes true only after a quota attempt that is still current has finished, whether it
    /// succeeded or failed. Until then the plan action button stays hidden.
    /// </summary>
    private bool _storeUpgradeVisible;
    private bool _emailMode;
    /// <summary>
    /// Each quota load takes the next value, and sign-out bumps it. A load whose captured value no
    /// longer matches discards its result.
    /// </summary>
    private long _quotaGeneration;
    private long _personalizationGeneration;

    public AccountPage() : this(AppServices.Shared)
    {
    }

    internal AccountPage(AppServices services)
    {
        _services = services;
        // Runs first because the steps below use named XAML elements and resources. The tiles must
        // exist before RenderPersonalization can fill them, and InitializeLoginChannel sets
        // _emailMode before CreateFlow reads it.
        InitializeComponent();
        ManagementHost.PageTitle = ShellState.Title(ShellItem.Account);
        InitializePersonalizationTiles();
        RenderPersonalization();
        InitializeLoginChannel();
        CreateFlow();
        _ticker.Tick += OnTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _ticker.Start();
        Refresh();
        _ = LoadPersonalizationAsync();
        // Quota is fetched at most once per sign-in, and only when a token is present.
        if (_services.Tokens.Get() is not null && !_quotaFetched)
        {
            _quotaFetched = true;
            _ = LoadQuotaAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _ticker.Stop();

    // The resend countdown lives in the flow's state; re-render once a second.
    private void OnTick(object? sender, EventArgs e) => RenderFlow();

    private void InitializePersonalizationTiles()
    {
        // Tiles alternate between the two grid columns by index parity. For example, i=0 goes to
        // column 0 with an 8 px right margin, i=1 to column 1 with an 8 px left margin, and i=2 to
        // column 0 again.
        for (var i = 0; i < ShellState.PersonalizationItems.Count; i++)
        {
            var item = ShellState.PersonalizationItems[i];

            var tile = new Button
            {
                Style = (Style)FindResource("NavRowStyle"),
                Padding = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                Content = BuildSoulTileContent(item),
                Tag = item
            };
            // Gives the button the card's corner radius so its hover fill follows the card's
            // rounded edge.
            Zendalin.App.Theme.ButtonCorner.SetRadius(tile, (CornerRadius)FindResource("CardCorner"));
            // OnTileClicked reads the item back from Tag to choose the page to open.
            tile.Click += OnTileClicked;

            var tileHost = new Border
            {
                Style = (Style)FindResource("CardStyle"),
                Padding = new Thickness(0),
                Margin = i % 2 == 0 ? new Thickness(0, 0, 8, 0) : new Thickness(8, 0, 0, 0),
                Child = tile
            };
            Grid.SetColumn(tileHost, i % 2);
            PersonalizationGrid.Children.Add(tileHost);
        }
    }

    /// <summary>
    /// Builds a three-row tile: a header with the glyph and a trailing value, the bold title with a
    /// small glyph, and a subtitle line. The value and subtitle TextBlocks are stored in the
    /// dictionaries so later renders can update them in place.
    /// </summary>
    private UIElement BuildSoulTileContent(ShellItem item)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The glyph and its trailing value share row 0 in their own two columns, so a grown
        // number pushes inward against the column's locked width — never across the glyph.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new TextBlock
        {
            Text = ShellState.Glyph(item),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 22,
            Foreground = (Brush)FindResource("MutedTextBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        var value = new TextBlock
        {
            Style = (Style)FindResource("RowSubtitleStyle"),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Kept for SetPersonalizationValue, so the trailing value can change without rebuilding
        // the tile.
        _rowValues[item] = value;

        Grid.SetColumn(glyph, 0);
        Grid.SetColumn(value, 1);
        header.Children.Add(glyph);
        header.Children.Add(value);

        var body = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0)
        };
        body.Children.Add(new TextBlock
        {
            Text = ShellState.Title(item),
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (Brush)FindResource("PrimaryTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        body.Children.Add(new TextBlock
        {
            Text = "\uE76C",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = (Brush)FindResource("MutedTextBrush"),
            Margin = new Thickness(6, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        var names = new TextBlock
        {
            Style = (Style)FindResource("RowSubtitleStyle"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Kept for RenderPersonalization, which rewrites this subtitle after each souls load.
        _rowSubtitles[item] = names;

        Grid.SetRow(header, 0);
        Grid.SetRow(body, 1);
        Grid.SetRow(names, 2);
        grid.Children.Add(header);
        grid.Children.Add(body);
        grid.Children.Add(names);
        return grid;
    }

    /// <summary>
    /// Derives both tiles' text from the _souls tuple and the sign-in state. Skills always shows a
    /// fixed subtitle and no trailing value.
    /// </summary>
    private void RenderPersonalization()
    {
        var signedIn = _services.Tokens.Get() is not null;

        _rowSubtitles[ShellItem.Preferences].Text = PersonalizationRows.SoulsSubtitle(
            signedIn, _souls.Error, _souls.SoulName);
        _rowSubtitles[ShellItem.Skills].Text = PersonalizationRows.SkillsSubtitle;

        SetPersonalizationValue(ShellItem.Preferences, PersonalizationRows.TrailingCount(
            signedIn, _souls.Loading, _souls.Error, _souls.Count));
        SetPersonalizationValue(ShellItem.Skills, null);
    }

    /// <summary>
    /// A null value hides the TextBlock. Any non-null string shows it, even an empty one.
    /// </summary>
    private void SetPersonalizationValue(ShellItem item, string? value)
    {
        var text = _rowValues[item];
        text.Text = value ?? "";
        text.Visibility = VisibilityHelpers.ToVisibility(value is not null);
    }

    /// <summary>Reload after a save elsewhere (the soul board calls this on close).</summary>
    public void RefreshPersonalization() => _ = LoadPersonalizationAsync();

    /// <summary>
    /// Signed out, the souls data is reset and rendered at once with no backend call. Signed in,
    /// the system souls, custom souls and active soul id are fetched in sequence, and
    /// SoulsPageState resolves the active soul's display name.
    /// </summary>
    internal async Task LoadPersonalizationAsync()
    {
        var generation = ++_personalizationGeneration;
        // Captured so a sign-out or account switch between awaits can be detected by comparing
        // against a fresh stamp.
        var stamp = _services.BuildSoulCacheStamp();
        if (_services.Tokens.Get() is null)
        {
            _souls = (false, null, 0, null);
            RenderPersonalization();
            return;
        }

        try
        {
            var system = await _services.Backend.GetSystemSoulsAsync();
            // Checked after every await, so a stale load also stops issuing further requests.
            if (!StillCurrent()) return;
            var custom = await _services.Backend.GetSoulsAsync();
            if (!StillCurrent()) return;
            var activeSoulId = await _services.Backend.GetActiveSoulAsync();
            if (!StillCurrent()) return;

            var page = new SoulsPageState(system, custom, activeSoulId, false, null, false);
            // The count shown on the tile is the number of custom souls only. System souls are
            // used solely to resolve the active name.
            _souls = (false, null, custom.Count,
                page.ActiveSoul is null ? null : SoulsPageState.DisplayName(page.ActiveSoul));
        }
        catch (Exception ex)
        {
            if (!StillCurrent()) return;
            // On failure the count is zeroed and the described error becomes the tile's subtitle
            // input.
            _souls = (false, PageErrors.Describe(ex, Localizer.T("灵魂同步失败：")), 0, null);
        }

        // The continuation may resume off the UI thread, so rendering is marshalled through the
        // Dispatcher.
        Dispatcher.Invoke(RenderPersonalization);

        // A sign-out, account switch or newer load makes this result stale.
        bool StillCurrent() =>
            generation == _personalizationGeneration && stamp == _services.BuildSoulCacheStamp();
    }

    /// <summary>
    /// A fresh flow starts from the initial stage with no pending code or countdown. The mode
    /// switch and sign-out rely on this to discard half-finished sign-ins.
    /// </summary>
    private void CreateFlow()
    {
        _flow = _emailMode
            ? PhoneLoginFlow.ForEmail(RequestEmailCode, VerifyEmail, null)
            : new PhoneLoginFlow(RequestCode, VerifyCode, null, null, null);
        _flow.StateChanged += OnFlowStateChanged;
    }

    private void OnLoginModeClicked(object sender, RoutedEventArgs e)
    {
        var email = EmailOption.IsChecked == true;
        // Clicking the option that is already selected does nothing, so typed input survives.
        if (email == _emailMode) return;
        _emailMode = email;
        ApplyLoginMode();
        AccountInput.Text = "";
        CodeInput.Text = "";
        CreateFlow();
        RenderFlow();
    }

    private void ApplyLoginMode()
    {
        InputLabel.Text = _emailMode ? Localizer.T("邮箱") : Localizer.T("手机号");
        // Allows 254 characters for an email address and 20 for a phone number.
        AccountInput.MaxLength = _emailMode ? 254 : 20;
        // The country code label is fixed and only shown in phone mode.
        CountryCodeText.Text = "+86";
        CountryCodeText.Visibility = _emailMode ? Visibility.Collapsed : Visibility.Visible;
    }

    // Where the region offers email first, the email option leads and starts selected.
    private void InitializeLoginChannel()
    {
        // The first channel offered for the system region decides the order, so the offered list
        // must not be empty. When it is email, the two options are swapped and email is
        // preselected; otherwise the XAML order and phone default stay.
        if (WelcomeChannels.OfferedFor(WebsiteLinks.SystemRegion())[0] == LoginChannel.Email)
        {
            LoginMethodPanel.Children.Clear();
            EmailOption.Margin = new Thickness(0);
            PhoneOption.Margin = new Thickness(3, 0, 0, 0);
            LoginMethodPanel.Children.Add(EmailOption);
            LoginMethodPanel.Children.Add(PhoneOption);
            EmailOption.IsChecked = true;
            _emailMode = true;
        }
        ApplyLoginMode();
    }

    private void OnAccountInputChanged(object sender, TextChangedEventArgs e) => RenderFlow();

    private void OnFlowStateChanged()
    {
        // StateChanged may be raised from a background continuation. On the UI thread the page
        // renders inline; otherwise the render is queued.
        if (Dispatcher.CheckAccess())
        {
            RenderFlow();
            return;
        }
        Dispatcher.BeginInvoke(new Action(RenderFlow));
    }

    private void OnTileClicked(object sender, RoutedEventArgs e)
    {
        // Tag holds the ShellItem set in InitializePersonalizationTiles.
        if (((FrameworkElement)sender).Tag is ShellItem item)
        {
            (Window.GetWindow(this) as MainWindow)?.SelectPage(item);
        }
    }

    private Task RequestEmailCode(
        string email, CancellationToken ct) =>
        _services.Backend.RequestEmailCodeAsync(email, ct);

    private Task<StoredToken> VerifyEmail(
        string email, string code, CancellationToken ct) =>
        _services.Backend.VerifyEmailAsync(email, code, ct);

    private Task RequestCode(
        string phone, CancellationToken ct) =>
        _services.Backend.RequestPhoneCodeAsync(phone, ct);

    private Task<StoredToken> VerifyCode(
        string phone, string code, CancellationToken ct) =>
        _services.Backend.VerifyPhoneAsync(phone, code, ct);

    private async void OnChannelRowClick(object sender, RoutedEventArgs e)
    {
        var row = (ChannelRow)((FrameworkElement)sender).DataContext;
        // A cancelled dialog leaves everything as is. A successful bind refetches quota so
        // ChannelList shows the new channel.
        if (BindChannelDialog.For(row.Channel, Window.GetWindow(this)).ShowDialog() != true) return;
        SetStatus(Localizer.T("已绑定。"));
        await LoadQuotaAsync();
    }

    private async void OnSendCodeClicked(object sender, RoutedEventArgs e)
    {
        // The flow validates the input and records any error in its state, which RenderFlow then
        // shows.
        await _flow.SendCodeAsync(AccountInput.Text);
        RenderFlow();
    }

    private async void OnVerifyClicked(object sender, RoutedEventArgs e)
    {
        await _flow.VerifyAsync(CodeInput.Text);
        // On success the code box is cleared and _quotaFetched is set so a later Loaded does not
        // refetch. Refresh then swaps to the signed-in panels before both loads start.
        if (_flow.State.Stage == PhoneLoginStage.SignedIn)
        {
            CodeInput.Text = "";
            _quotaFetched = true;
            Refresh();
            _ = LoadPersonalizationAsync();
            await LoadQuotaAsync();
        }
        else RenderFlow();
    }

    private async void OnRefreshQuotaClicked(object sender, RoutedEventArgs e)
    {
        await LoadQuotaAsync();
    }

    private void OnSignOutClicked(object sender, RoutedEventArgs e)
    {
        if (ConfirmDialog.Ask(Window.GetWindow(this), AccountPageState.SignOutConfirmTitle,
            AccountPageState.SignOutConfirmMessage, Localizer.T("退出登录"), false))
        {
            SignOut();
        }
    }

    private void SignOut()
    {
        // The generations are bumped before the token is cleared so in-flight quota and souls
        // loads discard their results instead of painting over the signed-out page.
        _quotaGeneration++;
        _personalizationGeneration++;
        _services.DisableKnowledge();
        _services.Clipboard.ResetSyncState();
        // Cleared before Refresh and LoadPersonalizationAsync below, which both read the token to
        // decide what to show.
        _services.Tokens.Clear();
        _services.StopQuotaLoop();
        _services.HistorySync.ResetForAccountSwitch(DateTimeOffset.UtcNow);
        (Application.Current as App)?.OnSignedOut();
        _services.SetCachedPro(false);
        _services.Entitlements.Reset();
        _quotaFetched = false;
        _storeUpgradeVisible = false;
        AccountInput.Text = "";
        CodeInput.Text = "";
        AccountNameText.Text = "";
        // A new flow drops any code already requested by the previous session.
        CreateFlow();
        Refresh();
        _ = LoadPersonalizationAsync();
    }

    private void OnInviteClicked(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Invite);
    }

    private void OnGiftCardClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the redeem link through the shell. Any launch failure is swallowed so the
            // click cannot crash the page.
            Process.Start(new ProcessStartInfo { FileName = WebsiteLinks.Redeem, UseShellExecute = true });
        }
        catch { }
    }

    private void OnHeroClicked(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Profile);
    }

    // Pushed by the name dialog's own save, so the hero moves without a refetch.
    public void ApplyDisplayName(string saved)
    {
        // The record copy changes only DisplayName, and RenderFactRows repaints just the hero and
        // plan rows.
        _state = _state with { DisplayName = saved };
        RenderFactRows();
    }

    private async void OpenUpgrade(object sender, RoutedEventArgs e)
    {
        var surface = UpgradeDialog.For(_state.PlanKey, _state.PlanSource, _state.ProUntil,
            Window.GetWindow(this), UpgradeReason.None);
        surface.ShowDialog();
        // Quota is refetched only after a purchase, so the hero picks up the new plan.
        if (!surface.Purchased) return;
        await LoadQuotaAsync();
    }

    private async void ConfirmDeleteAccount(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!ConfirmDialog.Ask(owner, AccountPageState.DeleteAccountTitle,
            AccountPageState.DeleteAccountConfirmText, AccountPageState.DeleteAccountTitle,
            true)) return;
        try
        {
            // On failure the error goes to the status text and the session is kept. Only after the
            // server call succeeds is the local session signed out.
            await _services.Backend.DeleteAccountAsync();
        }
        catch (Exception ex)
        {
            SetStatus(PageErrors.Describe(ex, Localizer.T("注销失败：")));
            return;
        }
        // Marshalled because the await may resume off the UI thread.
        Dispatcher.Invoke(SignOut);
        SetStatus(Localizer.T("账号已注销。"));
    }

    /// <summary>
    /// Visibility follows token presence. The delete button additionally needs the account-deletion
    /// feature, and the Pro section is gated on the cloud-sync entitlement regardless of sign-in.
    /// </summary>
    private void Refresh()
    {
        var token = _services.Tokens.Get();
        var signedIn = token is not null ? Visibility.Visible : Visibility.Collapsed;
        ProSection.Visibility = FeatureGate.IsOn(FeatureGate.Feature.CloudSync, _services.Entitlements.Current)
            ? Visibility.Visible
            : Visibility.Collapsed;
        SettingsSyncCheckBox.IsChecked = SettingsSyncPreference.IsEnabled(_services.Preferences.Load());
        SignedInGrid.Visibility = signedIn;
        SignedInCard.Visibility = signedIn;
        AccountActionsBorder.Visibility = signedIn;
        DeleteAccountButton.Visibility =
            FeatureGate.IsOn(FeatureGate.Feature.AccountDeletion, _services.Entitlements.Current)
                ? signedIn
                : Visibility.Collapsed;
        AccountNameText.Visibility = signedIn;
        SignedOutPanel.Visibility = token is null ? Visibility.Visible : Visibility.Collapsed;

        InviteText.Text = InvitePageState.Headline(
            InviteRewards.FromConfig(_services.RemoteConfig.Current?.Json));

        // Signed out, only the sign-in controls are rendered. Signed in, the fact rows are
        // rendered instead.
        if (token is null)
        {
            RenderFlow();
            return;
        }
        RenderRows();
    }

    private void OnCloudSyncChanged(object sender, RoutedEventArgs e)
        => _services.SetSettingsSyncEnabled(SettingsSyncCheckBox.IsChecked == true);

    // ---- sign-in ----

    private void RenderFlow()
    {
        // Every control is driven from the flow's current state, so this method is safe to call at
        // any time, including once per tick.
        var s = _flow.State;
        AccountInput.IsEnabled = s.IsPhoneEditable;
        SendCodeButton.IsEnabled = s.CanResend;
        SendCodeButton.Content = s.SendCodeButtonText;
        CodeInput.IsEnabled = s.IsCodeEditable;
        SubmitButton.IsEnabled = s.CanSubmit;
        SubmitButton.Content = s.SubmitButtonText;
        ErrorText.Text = s.ErrorMessage ?? "";
        ErrorText.Visibility = s.ErrorMessage is null ? Visibility.Collapsed : Visibility.Visible;

        // Signals the mainland-only limitation of phone sign-in before any request.
        NonMainlandHintText.Text = WelcomeCopy.NonMainlandHint;
        // Shown only in phone mode, and only when PhoneLoginRules flags the typed number.
        NonMainlandHintText.Visibility = !_emailMode && PhoneLoginRules.ShowsNonMainlandHint(AccountInput.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RenderRows()
    {
        LoginMethodsHeaderText.Text = AccountPageState.LoginMethodsHeader;
        DeleteAccountButton.Content = AccountPageState.DeleteAccountTitle;
        RenderFactRows();
    }

    private void RenderFactRows()
    {
        HeroTitleText.Text = _state.HeroTitle;
        PlanText.Text = _state.PlanText;
        // Pro plans invert the hero colours, giving a primary-coloured background with inverse
        // plan text.
        HeroBackground.Background = (Brush)FindResource(_state.IsPro ? "PrimaryTextBrush" : "SubtleFillBrush");
        PlanText.Foreground = (Brush)FindResource(_state.IsPro ? "InverseTextBrush" : "MutedTextBrush");
        GiftNoteText.Text = _state.GiftTimeNote ?? "";
        GiftNoteText.Visibility = VisibilityHelpers.ToVisibility(_state.GiftTimeNote is not null);
        // The button's content is only set while it is visible.
        PlanActionButton.Visibility = VisibilityHelpers.ToVisibility(_storeUpgradeVisible);
        if (_storeUpgradeVisible) PlanActionButton.Content = _state.PlanActionButtonTitle;

        // Channel rows are rebuilt from _state on every render.
        ChannelList.ItemsSource = ChannelRow.All(_state);
    }

    // ---- quota ----

    private void SetStatus(string value)
    {
        // Continuation callbacks can arrive from any thread; UI writes are marshalled back.
        Dispatcher.Invoke(() => AccountNameText.Text = value);
    }

    /// <summary>
    /// Captures a generation and an AccountKey for the current token. It pushes the quota to the
    /// main window, rebuilds _state with empty phone or email values normalized to null, and then
    /// shows the upgrade button.
    /// </summary>
    internal async Task LoadQuotaAsync()
    {
        var generation = ++_quotaGeneration;
        var accountKey = AccountKey.Of(_services.Tokens.Get());
        try
        {
            var quota = await _services.Backend.GetQuotaAsync();
            if (!StillCurrent()) return;
            // The main window's quota display is updated from the same response before this page's
            // own state is rebuilt.
            Dispatcher.Invoke(() => (Window.GetWindow(this) as MainWindow)?.RenderQuota(quota));
            var phone = quota.Channels.Phone;
            var email = quota.Channels.Email;
            _state = new AccountPageState(
                string.IsNullOrEmpty(phone) ? null : phone,
                string.IsNullOrEmpty(email) ? null : email,
                quota.Channels.Apple,
                quota.DisplayName,
                quota.Tier,
                quota.Plan,
                quota.PlanSource,
                quota.ProUntil,
                quota.GiftTime);
            _storeUpgradeVisible = true;
            RenderFactRows();
        }
        catch (Exception ex)
        {
            if (!StillCurrent()) return;
            // On failure the upgrade button still appears, using the previous _state, and the
            // error is shown in the status text.
            _storeUpgradeVisible = true;
            RenderFactRows();
            SetStatus(PageErrors.Describe(ex, Localizer.T("拉取失败：")));
        }

        // A sign-out, account switch or newer fetch makes this result stale.
        bool StillCurrent() =>
            generation == _quotaGeneration && accountKey == AccountKey.Of(_services.Tokens.Get());
    }
}
