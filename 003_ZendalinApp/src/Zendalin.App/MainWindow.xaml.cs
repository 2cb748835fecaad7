/*
 * Hosts the main shell: every page is created once and kept in a dictionary, and an immutable
 * ShellState decides which one is visible and which sidebar button is highlighted. Events from
 * AppServices for quota, announcements, entitlements and user-data sync are queued onto the
 * window's dispatcher and then redraw the chrome. RenderQuota is the central step. It rebuilds the
 * account card, caches the plan, and on the first signed-in render also loads the active Soul and
 * may show onboarding. Revisited pages get a synthetic Loaded event, limited by a cooldown keyed
 * by time and user token. Closing the window only hides it unless the app is shutting down.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Zendalin.App.Controls;
using Zendalin.App.Pages;
using Zendalin.App.Theme;
using Zendalin.Core;
using Zendalin.Core.Profile;
using Zendalin.Core.Pages;
using Zendalin.Core.I18n;
using Zendalin.Core.UserData;
using Zendalin.Core.Announcements;
using Zendalin.Core.Pro;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Thickness = System.Windows.Thickness;

namespace Zendalin.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshot that ApplyQuotaHeader merges incoming headers into; it is read from Entitlements,
    /// which RenderQuota updates through ApplyQuota.
    /// </summary>
    private static QuotaSnapshot? LastQuota => AppServices.Shared.Entitlements.Quota;
    // Every page kept alive for the window.
    private readonly Dictionary<ShellItem, UIElement> _pages = new();
    /// <summary>
    /// Maps each destination to its sidebar button so ApplyShell can set checked state and colour;
    /// BuildNav fills it, plus the announcements button added in the constructor.
    /// </summary>
    private readonly Dictionary<ShellItem, RadioButton> _navButtons = new();
    /// <summary>
    /// Immutable; Select returns a new state that replaces this field, and ApplyShell must run
    /// afterwards for the change to show.
    /// </summary>
    private ShellState _shell = new(ShellItem.Home);
    /// <summary>
    /// Time of each page's last accepted refresh; a user-data sync removes entries so the next
    /// visit refreshes again.
    /// </summary>
    private readonly Dictionary<ShellItem, DateTimeOffset> _pageMounted = new();
    /// <summary>
    /// Token that was signed in at each page's last refresh, so a change of account forces a
    /// refresh.
    /// </summary>
    private readonly Dictionary<ShellItem, string?> _pageUsers = new();
    /// <summary>Account-card state; recomputed on
    /// every quota refresh.</summary>
    private AccountStatusCard _accountCard =
        new(false, false, null, null, null);

    // Soul picker.
    private SoulsPageState _soulPickerState = new(
        System.Array.Empty<Soul>(), System.Array.Empty<Soul>(),
        null, true, null, false);
    /// <summary>
    /// The constructor assigns AnnouncementsIndicator after BuildNav has run, so that element
    /// replaces any border NavContent created; the text field is left as NavContent set it.
    /// </summary>
    private FrameworkElement? _announcementDot;
    private TextBlock? _announcementDotText;
    /// <summary>
    /// Ensures LoadActiveSoulAsync starts only once per window, on the first signed-in RenderQuota.
    /// </summary>
    private bool _didLoadActiveSoul;
    /// <summary>
    /// Set on the first signed-in quota render, so the onboarding check runs at most once per
    /// window.
    /// </summary>
    private bool _loadingOnboarding;
    /// <summary>Pull-cooldown window.</summary>
    private static readonly TimeSpan PullCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Order matters: named elements must exist before pages are registered, and pages and buttons
    /// must be registered before ApplyShell so the first visibility pass covers them all.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Sizes the window before it is shown, using the primary work area.
        FitWorkArea(this, SystemParameters.WorkArea);
        ThemeManager.AttachWindow(this);
        _pages[ShellItem.Home] = HomePage;
        _pages[ShellItem.History] = HistoryPage;
        _pages[ShellItem.Context] = ContextPage;
        _pages[ShellItem.Account] = AccountPage;
        _pages[ShellItem.Skills] = SkillsPage;
        _pages[ShellItem.Souls] = SoulsPage;
        _pages[ShellItem.Profile] = ProfilePage;
        _pages[ShellItem.Invites] = InvitePage;
        _pages[ShellItem.Notifications] = NotificationsPage;
        _pages[ShellItem.Settings] = SettingsPage;
        _pages[ShellItem.Diagnostics] = DiagnosticsPage;
        // Primary and secondary lists go into separate panels, but both share the one button
        // dictionary.
        BuildNav(PrimaryNavPanel, ShellState.PrimaryItems);
        BuildNav(SecondaryNavPanel, ShellState.SecondaryItems);
        // The announcements button is declared in markup rather than built by BuildNav, so it is
        // registered and tagged by hand to take part in ApplyShell highlighting.
        _navButtons[ShellItem.Notifications] = AnnouncementsNavButton;
        AnnouncementsNavButton.Tag = ShellItem.Notifications;
        AnnouncementsNavIcon.Text = ShellState.Glyph(ShellItem.Notifications);
        _announcementDot = AnnouncementsIndicator;
        ToolTipService.SetToolTip(AnnouncementsNavButton, ShellState.Title(ShellItem.Notifications));
        AutomationProperties.SetName(AnnouncementsNavButton, ShellState.Title(ShellItem.Notifications));
        ApplyShell();
        // Renders the default signed-out card (every field false or null) until the first quota
        // arrives.
        RefreshAccountCard(null);
        // Live quota and plan changes refresh the chrome.
        AppServices.Shared.Dictation.QuotaUpdated += ApplyQuotaHeader;
        AppServices.Shared.Ask.QuotaUpdated += ApplyQuotaHeader;
        AppServices.Shared.QuotaRefreshed += HandleQuotaRefreshed;
        AppServices.Shared.Announcements.Changed += AnnouncementsChanged;
        AppServices.Shared.Entitlements.Changed += HandleEntitlementsChanged;

        // Sets the badge and button visibility once now, because the Changed event only covers
        // later changes.
        HandleAnnouncementsChanged();
        AppServices.Shared.UserDataSync.Completed += UserDataSyncCompleted;
    }

    /// <summary>
    /// MinWidth and MinHeight are capped at the fitted size, so a small work area is never forced
    /// larger. For example, if For returns 800×500, the minimum becomes 800×500 instead of 900×560.
    /// </summary>
    internal static void FitWorkArea(Window window, Rect work)
    {
        var (w, h) = MainWindowSize.For(work.Width, work.Height);
        window.MinWidth = Math.Min(900, w);
        window.MinHeight = Math.Min(560, h);
        (window.Width, window.Height) = (w, h);
    }

    /// <summary>
    /// Applies a finished sync: Souls refresh the avatar badge and any open picker, and every page
    /// affected by the synced kinds is marked stale.
    /// </summary>
    private void HandleUserDataSynced(UserDataSyncOutcome outcome)
    {
        // Nothing synced means nothing to refresh.
        if (outcome.Synced.Count == 0) return;
        if (outcome.Synced.Contains(UserDataKind.Souls))
        {
            RefreshChromeIdentity();
            if (SoulPickerPopup.IsOpen) _ = RefreshSoulPickerAsync();
        }
        foreach (var item in UserDataPageRefresh.Pages(outcome.Synced))
        {
            // Removing the timestamp unconditionally means hidden pages also refresh on their next
            // visit.
            _pageMounted.Remove(item);
            // Only the page on screen is refreshed now, and only after it has actually loaded.
            if (_shell.IsSelected(item) && _pages.TryGetValue(item, out var page)
                && page is FrameworkElement mounted && mounted.IsLoaded)
            {
                // The Context page is not reloaded as a whole; each synced kind that maps to one
                // of its segments is handed to OnModeChanged.
                if (item == ShellItem.Context)
                {
                    foreach (var kind in outcome.Synced)
                    {
                        // Kinds without a Context segment yield null and are skipped.
                        if (UserDataPageRefresh.ContextSegment(kind) is { } mode)
                            ContextPage.OnModeChanged(mode);
                    }
                }
                else if (MarkPageMounted(item))
                {
                    // With its timestamp just removed, the throttle treats the page as never
                    // refreshed, so re-raising Loaded runs the page's load logic again.
                    page.RaiseEvent(new RoutedEventArgs(LoadedEvent, page));
                }
            }
        }
    }
    private void OpenAnnouncements(object sender, RoutedEventArgs e)
        => SelectInStack(ShellItem.Notifications);

    /// <summary>Keep the announcement badge truthful without building the page.
    /// Hidden — not disabled — when announcements are off, so a stale dot
    /// never invites a dead interaction.</summary>
    private void HandleAnnouncementsChanged()
    {
        // Also runs on entitlement changes, since those can switch announcements on or off.
        var center = AppServices.Shared.Announcements;
        var enabled = center.IsEnabled;
        if (_navButtons.TryGetValue(ShellItem.Notifications, out var button))
            button.Visibility = VisibilityHelpers.ToVisibility(enabled);
        // Moves off a destination whose button has just been hidden.
        if (!enabled && _shell.IsSelected(ShellItem.Notifications))
            SelectPage(ShellItem.Home); // don't trap on a hidden destination
        // When announcements are disabled, a count of zero is passed in, so no badge text is
        // produced.
        var badge = AnnouncementInboxRow.BadgeText(enabled ? center.UnreadCount : 0);
        // The dot is collapsed whenever BadgeText returns null.
        if (_announcementDot is null) return;
        _announcementDot.Visibility = VisibilityHelpers.ToVisibility(badge is not null);
        if (_announcementDotText is not null) _announcementDotText.Text = badge ?? "";
    }

    private void ApplyQuotaHeader(Zendalin.Core.QuotaHeaderSnapshot header)
    {
        // Header events may come from any thread; the call is re-queued on the dispatcher and this
        // invocation returns.
        if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => ApplyQuotaHeader(header)); return; }
        // Headers without data are ignored, so an empty response cannot blank the quota display.
        if (!header.HasData) return;
        // Captured before RenderQuota, so the full-refresh check compares the header against the
        // snapshot from before this header was applied.
        var last = LastQuota;
        // With an earlier snapshot the header is merged into it; otherwise a snapshot is built
        // from the header alone.
        RenderQuota(last?.MergeFrom(header) ?? QuotaSnapshot.FromHeadersOnly(header));
        if (QuotaSnapshot.FrameNeedsFullRefresh(last, header))
            AppServices.Shared.RetryQuotaRefresh();
        // Home receives the raw header frame in addition to the merged sidebar render.
        HomePage.ApplyQuotaFrame(header);
    }

    /// <summary>Context page showing the given mode.</summary>
    internal void ShowContextMode(ContextMode mode)
    {
        // Switch page first so the mode change lands on a visible page; SetModeAsync is not
        // awaited.
        SelectInStack(ShellItem.Context);
        ContextPage.SetModeAsync(mode);
    }

    internal void ShowHistory() => SelectInStack(ShellItem.History);

    /// <summary>Context page in dictionary mode with the add-term dialog open.</summary>
    internal async void AddDictionaryWord()
    {
        // The page is shown before the dialog opens, so the dialog appears over the Context page.
        SelectInStack(ShellItem.Context);
        await ContextPage.AddDictionaryWordAsync();
    }

    /// <summary>Context page, reloaded in its current mode.</summary>
    internal void ShowContextDefault()
    {
        // ReloadAsync is started but not awaited.
        SelectInStack(ShellItem.Context);
        ContextPage.ReloadAsync();
    }

    /// <summary>Show the sidebar update banner for a held release.</summary>
    public void ShowUpdateBanner(string version)
    {
        // Called from the startup task, which may not be the UI thread.
        Dispatcher.Invoke(() =>
        {
            // Uses an icon-font glyph for the download icon.
            UpdateBannerIcon.Text = "\uE896"; // Download icon.
            UpdateBannerSidebarText.Text = HomePageState.UpdateBannerSidebarTitle;
            UpdateBannerTitleText.Text = HomePageState.UpdateBannerTitle;
            ToolTipService.SetToolTip(UpdateBannerButton,
                HomePageState.UpdateBannerTooltip(version));
            UpdateBannerButton.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// A static call: the prompt comes from HomePage, not from this window.
    /// </summary>
    private void BannerClick(object sender, RoutedEventArgs e)
        => Zendalin.App.Pages.HomePage.ShowUpdatePrompt();

    private void MinimizeWindow(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void ToggleMaximize(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;

    /// <summary>
    /// Goes through OnClosing, which normally just hides the window.
    /// </summary>
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    /// <summary>Chrome margin compensation + maximize glyph toggle.</summary>
    protected override void OnStateChanged(EventArgs e)
    {
        // A maximized borderless window extends past the screen edge by the resize border; the
        // extra margin plus 2 px keeps the content visible.
        base.OnStateChanged(e);
        var maximized = WindowState == WindowState.Maximized;
        var border = SystemParameters.WindowResizeBorderThickness;
        RootGrid.Margin = maximized
            ? new Thickness(border.Left + 2, border.Top + 2,
                border.Right + 2, border.Bottom + 2)
            : new Thickness(0);
        // Swaps the caption button between two icon glyphs to match the new state.
        MaximizeButton.Content = maximized ? "\uE923" : "\uE922";
    }

    /// <summary>Open a destination from anywhere.</summary>
    public void SelectPage(ShellItem item) => SelectInStack(item);

    public void OnDisplayNameSaved(string saved) => AccountPage.ApplyDisplayName(saved);

    /// <summary>Every sidebar nav entry is a RadioButton; the click just
    /// selects, ShellState renders highlight + checked state.</summary>
    private void BuildNav(StackPanel host, IReadOnlyList<ShellItem> items)
    {
        // Each button carries its ShellItem in Tag, and SidebarNavClick reads it back; ApplyShell
        // sets IsChecked explicitly rather than relying on the radio group.
        foreach (var item in items)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("SidebarItemStyle"),
                GroupName = "Shell",
                Content = NavContent(item), // Home glyph = HomeSymbol house, upright.
                ToolTip = ShellState.Title(item),
                Tag = item,
            };
            button.Click += SidebarNavClick;
            host.Children.Add(button);
            _navButtons[item] = button;
        }
    }

    private void SidebarNavClick(object sender, RoutedEventArgs e)
    {
        // Clicks from any element without a ShellItem tag are ignored.
        if (((FrameworkElement)sender).Tag is ShellItem item) SelectInStack(item);
    }

    /// <summary>Glyph column + title column; Home gets the drawn house instead
    /// of a font glyph.</summary>
    private static UIElement NavLabel(ShellItem item)
    {
        // Column 0 holds the icon and column 1 the star-sized title; NavContent appends a third
        // column for the badge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var iconBackground = new TextBlock
        {
            Text = ShellState.Glyph(item), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Width = 22, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        };
        var title = new TextBlock { Text = ShellState.Title(item), FontSize = 14, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
        // The glyph TextBlock is built for every item but is used only when the item is not Home.
        var icon = item == ShellItem.Home ? HomeSymbol() : (UIElement)iconBackground;
        Grid.SetColumn(icon, 0); Grid.SetColumn(title, 1);
        grid.Children.Add(icon); grid.Children.Add(title);
        return grid;
    }

    /// <summary>Home's sidebar house, drawn as a path whose stroke follows the
    /// hosting control's foreground.</summary>
    private static UIElement HomeSymbol()
    {
        // Closed outline: from bottom-left (2.56, 14.4) up the wall, to the roof peak (8, 1.92),
        // down the right wall, then closed back along the floor.
        var figure = new PathFigure
        {
            StartPoint = ScaledPoint(0.16, 0.90), IsClosed = true,
            Segments =
            {
                new LineSegment(ScaledPoint(0.16, 0.44), true), new LineSegment(ScaledPoint(0.50, 0.12), true),
                new LineSegment(ScaledPoint(0.84, 0.44), true), new LineSegment(ScaledPoint(0.84, 0.90), true),
            },
        };
        // Open figure, so the door has no line along the floor edge.
        var door = new PathFigure
        {
            StartPoint = ScaledPoint(0.40, 0.90), IsClosed = false,
            Segments = { new LineSegment(ScaledPoint(0.40, 0.66), true), new LineSegment(ScaledPoint(0.60, 0.66), true), new LineSegment(ScaledPoint(0.60, 0.90), true) },
        };
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure); geometry.Figures.Add(door);
        // Frozen so the shared geometry cannot be changed after this point.
        geometry.Freeze();
        var icon = new Path { Data = geometry, Width = 16, Height = 16, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Stroke binds to the Foreground of the nearest ancestor Control, the nav RadioButton, so
        // the house follows the highlighted or muted colour set by ApplyShell.
        icon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Control), 1) });
        // Width 22 and right margin 10 match the glyph TextBlock, so the Home title lines up with
        // the others.
        return new Border { Width = 22, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Child = icon };
    }

    /// <summary>Unit coordinates on the 16 px icon square.</summary>
    internal static Point ScaledPoint(double x, double y) => new(x * 16, y * 16);

    /// <summary>
    /// Returns NavLabel's grid, adding an unread badge only for Notifications.
    /// </summary>
    private UIElement NavContent(ShellItem item)
    {
        var grid = (Grid)NavLabel(item);
        if (item != ShellItem.Notifications) return grid;
        // Nav "text" = dot+count: dot hidden entirely at 0, count text otherwise.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Stored in the field so HandleAnnouncementsChanged can write the count.
        _announcementDotText = new TextBlock
        {
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("InverseTextBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        // Height 18 with corner radius 9 makes a circle for one digit; MinWidth and padding let it
        // stretch into a pill for longer counts. It starts collapsed.
        _announcementDot = new Border
        {
            Background = (Brush)FindResource("AccentBrush"),
            CornerRadius = new CornerRadius(9),
            MinWidth = 18, Height = 18,
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = _announcementDotText,
        };
        _announcementDotText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_announcementDot, 2);
        grid.Children.Add(_announcementDot);
        return grid;
    }

    /// <summary>Show the held page and hide the rest.</summary>
    private void SelectInStack(ShellItem item)
    {
        // Re-selecting the current page does nothing, so it cannot re-raise Loaded or reset state.
        if (_shell.IsSelected(item)) return;
        _shell = _shell.Select(item);
        // Pages and buttons are updated before any refresh, so the page is visible when its Loaded
        // handlers run.
        ApplyShell();
        // Fresh every time it's opened.
        if (item == ShellItem.History) HistoryPage.RefreshLocalList();
        // Page Loaded only fires once; re-raise for re-visits — but only when
        // the pull cooldown has expired, so a quick back-and-forth keeps the
        // page's state.
        if (_pages.TryGetValue(item, out var mounted)
            && mounted is FrameworkElement { IsLoaded: true } fe
            && MarkPageMounted(item))
            mounted.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent, mounted));
    }

    /// <summary>
    /// Pages are only collapsed, never unloaded, so each keeps its state between visits.
    /// </summary>
    private void ApplyShell()
    {
        foreach (var (item, element) in _pages)
            element.Visibility = _shell.IsSelected(item) ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (item, button) in _navButtons)
        {
            // Highlight comes from IsNavHighlighted, not IsSelected, so the button that lights up
            // is decided by ShellState.
            var highlighted = _shell.IsNavHighlighted(item);
            button.IsChecked = highlighted;
            button.Foreground = highlighted
                ? (Brush)FindResource("PrimaryTextBrush")
                : (Brush)FindResource("MutedTextBrush");
        }
    }

    /// <summary>Active-badge / portrait click.</summary>
    private void OpenSoulPicker(object sender, RoutedEventArgs e)
    {
        // Without a token the picker cannot load Souls, so the click opens Account instead.
        if (AppServices.Shared.Tokens.Get() is null)
        {
            SelectInStack(ShellItem.Account);
            return;
        }
        // Toggles the popup; a refresh is started only when it opens.
        SoulPickerPopup.IsOpen = !SoulPickerPopup.IsOpen;
        if (SoulPickerPopup.IsOpen) _ = RefreshSoulPickerAsync();
    }

    /// <summary>Gear — the in-app page, not a window.</summary>
    private void OpenSettings(object sender, RoutedEventArgs e) => SelectInStack(ShellItem.Settings);

    /// <summary>Feedback opens the form when the plan allows it, otherwise
    /// copies the diagnostics.</summary>
    private void OpenReportBug(object sender, RoutedEventArgs e)
    {
        var app = AppServices.Shared;
        // The current entitlements decide between the in-app form and copying diagnostics.
        if (SettingsPageState.FeedbackOpensForm(app.Entitlements.Current))
            Zendalin.App.Pages.FeedbackDialog.Create(app, this).ShowDialog();
        else FeedbackDialog.CopyAndOpenFeedbackLink(app);
    }

    /// <summary>
    /// Renders the current state at once, then loads the system Souls, the user's Souls and the
    /// active Soul one after another.
    /// </summary>
    private async Task RefreshSoulPickerAsync()
    {
        RenderSoulPicker();
        var backend = AppServices.Shared.Backend;
        try
        {
            var presets = await backend.GetSystemSoulsAsync();
            var custom = await backend.GetSoulsAsync();
            var active = await backend.GetActiveSoulAsync();
            // State is replaced only when all three calls succeed; a failure anywhere keeps the
            // previous lists.
            _soulPickerState = new SoulsPageState(presets, custom, active, false, null, false);
        }
        catch (System.Exception)
        {
        }
        // The loading flag is cleared on both success and failure, so the spinner never sticks.
        _soulPickerState = _soulPickerState with { IsLoading = false };
        RenderSoulPicker();
    }

    private void RenderSoulPicker()
    {
        // Header and button labels are set again on every render.
        SoulPickerHeader.Text = SoulPickerState.Header;
        SoulPickerEmptyText.Text = SoulPickerState.EmptyText;
        CustomSoulsHeader.Text = SoulPickerState.CustomSectionHeader;
        ManageSoulsButton.Content = SoulPickerState.ManageButtonTitle;
        SoulRefreshButton.ToolTip = SoulPickerState.RefreshTooltip;

        SoulPickerSpinner.Visibility = VisibilityHelpers.ToVisibility(_soulPickerState.IsLoading);
        var emptyVisible = SoulPickerState.ShowEmpty(_soulPickerState);
        // Empty text stays hidden while loading, so a list that is still filling is not shown as
        // empty.
        SoulPickerEmptyText.Visibility = VisibilityHelpers.ToVisibility(emptyVisible && !_soulPickerState.IsLoading);

        // Rows are built against the whole state, so each row can be compared with the active
        // Soul.
        PresetSoulsList.ItemsSource = SoulPickerRow.All(_soulPickerState.Presets, _soulPickerState);
        CustomSoulsList.ItemsSource = SoulPickerRow.All(_soulPickerState.CustomSouls, _soulPickerState);

        CustomSoulsSection.Visibility = VisibilityHelpers.ToVisibility(SoulPickerState.ShowCustomSection(_soulPickerState));
    }

    /// <summary>
    /// Optimistic switch: the popup closes and the badge updates before the server call.
    /// </summary>
    private async void SwitchSoulFromPicker(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SoulPickerRow row) return;
        SoulPickerPopup.IsOpen = false;
        // Records the pick locally and in the cache before OnActiveSoulChanged, which reads the
        // cached glyph.
        _soulPickerState = _soulPickerState with { ActiveSoulId = row.Source.Id };
        AppServices.Shared.CacheActiveSoul(row.Source);
        OnActiveSoulChanged();
        try { await AppServices.Shared.Backend.SetActiveSoulAsync(row.Source.Id); }
        catch (System.Exception)
        {
            // Server rejected the pick: reconcile to the server's truth.
            await RefreshSoulPickerAsync();
        }
    }

    private void ManageSoulsClick(object sender, RoutedEventArgs e)
    {
        SoulPickerPopup.IsOpen = false;
        SelectInStack(ShellItem.Souls);
    }

    private void RefreshSoulPickerClick(object sender, RoutedEventArgs e)
        => _ = RefreshSoulPickerAsync();

    /// <summary>The single "current Soul changed" update path: avatar badge
    /// and Account panel.</summary>
    public void OnActiveSoulChanged()
    {
        RefreshChromeIdentity();
        AccountPage.RefreshPersonalization();
    }

    private void RefreshChromeIdentity()
    {
        // Reads the glyph cached by CacheActiveSoul; a missing value becomes an empty string
        // before it is resolved.
        var glyph = SoulGlyph.Resolve(
            AppServices.Shared.Preferences.Load().String("zendalin.windows.cachedActiveSoulEmoji", null) ?? "");
        ActiveSoulGlyph.Text = glyph.Text;
        ActiveSoulGlyph.FontFamily = new FontFamily(glyph.IsIconFont
            ? "Segoe Fluent Icons, Segoe MDL2 Assets" : "Segoe UI Emoji");
        var signedIn = AppServices.Shared.Tokens.Get() is not null;
        // Dimmed while signed out, matching OpenSoulPicker's redirect to Account.
        ActiveSoulGlyph.Opacity = signedIn ? 1.0 : 0.55;
        ToolTipService.SetToolTip(SoulPickerButton, SoulPickerState.ButtonTooltip(signedIn));
        // Also resets the Settings and Feedback tooltips and names, so every identity refresh
        // rewrites that chrome text.
        SettingsNavIcon.Text = ShellState.Glyph(ShellItem.Settings);
        ToolTipService.SetToolTip(SettingsNavButton, ShellState.Title(ShellItem.Settings));
        ToolTipService.SetToolTip(FeedbackButton, SettingsPageState.FeedbackRowTitle);
        AutomationProperties.SetName(FeedbackButton, SettingsPageState.FeedbackRowTitle);
    }

    /// <summary>True when the page has never refreshed, or its 30s cooldown
    /// expired, or the signed-in user changed.</summary>
    private bool MarkPageMounted(ShellItem item)
    {
        // The stored times and token change only when a refresh is allowed, so a declined revisit
        // does not push the cooldown further back. For example, a refresh at 0 s means a return at
        // 10 s is declined and a return at 31 s is allowed.
        var now = DateTimeOffset.UtcNow;
        // The token stands for the signed-in user; a null token means signed out.
        var user = AppServices.Shared.Tokens.Get()?.Token;
        DateTimeOffset? lastMounted = _pageMounted.TryGetValue(item, out var mounted) ? mounted : null;
        _pageUsers.TryGetValue(item, out var lastUser);
        if (!RefreshThrottle.ShouldRefresh(now, lastMounted, lastUser, user, PullCooldown))
            return false;
        _pageMounted[item] = now;
        _pageUsers[item] = user;
        return true;
    }

    /// <summary>
    /// Runs after each quota render but acts only on the first signed-in one.
    /// </summary>
    private void InitialQuotaLoaded(bool signedIn)
    {
        if (_loadingOnboarding || !signedIn) return;
        // Set before the preference check, so a user who already finished onboarding is not
        // checked again.
        _loadingOnboarding = true;
        if (AppServices.Shared.Preferences.Load().Bool("zendalin.windows.onboardingCompleted", false)) return;
        // Queued rather than called, so the modal dialog opens after RenderQuota has finished.
        Dispatcher.InvokeAsync(ShowOnboarding);
    }

    /// <summary>
    /// The dialog gets this window as owner only while it is visible; a hidden window gets none.
    /// </summary>
    private bool? ShowOnboarding()
        => OnboardingWindow.For(IsVisible ? this : null).ShowDialog();

    public void RenderQuota(QuotaSnapshot? quota)
    {
        // Sign-in state comes from the token, not from the quota, so a null quota still renders a
        // signed-in card.
        var signedIn = AppServices.Shared.Tokens.Get() is not null;
        var quotaRow = quota is null ? null : L.T("今日 {0}",
            HomePageState.QuotaRowText(quota.Daily, quota.Unlimited));
        // A null quota gives a null Tier, which makes isPro false.
        var isPro = quota?.Tier == "pro";
        var displayName = AccountPageState.DisplayedName(
            quota?.DisplayName, quota?.Channels.Email, quota?.Channels.Phone);
        _accountCard = new AccountStatusCard(
            signedIn, isPro, displayName, quotaRow,
            InviteRewards.FromConfig(AppServices.Shared.RemoteConfig.Current?.Json));
        // Cached plan and entitlements are updated only when there is real quota data.
        if (quota is not null) AppServices.Shared.SetCachedPro(isPro);
        if (quota is not null) AppServices.Shared.Entitlements.ApplyQuota(quota);
        RefreshAccountCard(quota);
        // Starts the active-Soul load once, the first time a render happens while signed in.
        if (signedIn && !_didLoadActiveSoul)
        {
            _didLoadActiveSoul = true;
            _ = LoadActiveSoulAsync();
        }
        InitialQuotaLoaded(signedIn);
    }

    private async Task LoadActiveSoulAsync()
    {
        // The glyph is redrawn only when the service returns an active Soul; the default token
        // means no cancellation.
        if (await AppServices.Shared.GetActiveSoulAsync(default) is not null)
            RefreshChromeIdentity();
    }

    /// <summary>Sidebar account panel.</summary>
    private void RefreshAccountCard(QuotaSnapshot? quota)
    {
        // Draws the sidebar card from _accountCard, which RenderQuota must have set first.
        RefreshChromeIdentity();
        AccountTitleText.Text = _accountCard.Title;
        // The badge is hidden when there is no plan text; Pro inverts the fill and text brushes.
        PlanBadgeBorder.Visibility = VisibilityHelpers.ToVisibility(_accountCard.PlanBadgeText is not null);
        PlanBadgeText.Text = _accountCard.PlanBadgeText ?? "";
        PlanBadgeBorder.Background = (Brush)FindResource(
            _accountCard.ShowProBadge ? "PrimaryTextBrush" : "SubtleFillBrush");
        PlanBadgeText.Foreground = (Brush)FindResource(
            _accountCard.ShowProBadge ? "InverseTextBrush" : "MutedTextBrush");

        RenderCardText(AccountHeadlineText, _accountCard.Headline);
        RenderCardText(AccountSubtitleText, _accountCard.Subtitle);
        // The bar and the quota row are controlled separately: ShowQuotaBar decides the bar, and
        // the row shows whenever a quota exists.
        var bar = HomePageState.ShowQuotaBar(quota);
        QuotaProgressBar.Visibility = VisibilityHelpers.ToVisibility(bar);
        QuotaRowText.Visibility = VisibilityHelpers.ToVisibility(quota is not null);
        if (quota is not null)
        {
            QuotaProgressBar.Value = HomePageState.QuotaRatio(quota.Daily);
            QuotaRowText.Text = L.T("今日 {0}",
                HomePageState.QuotaRowText(quota.Daily, quota.Unlimited));
        }
        AccountActionBorder.Visibility = VisibilityHelpers.ToVisibility(_accountCard.ShowAction);
        AccountActionText.Text = _accountCard.ActionTitle;
        ToolTipService.SetToolTip(AccountActionButton, _accountCard.HelpText);
    }

    private static void RenderCardText(TextBlock block, string? text)
    {
        // Null or empty text collapses the block so it takes no space in the card.
        block.Text = text ?? "";
        block.Visibility = VisibilityHelpers.ToVisibility(!string.IsNullOrEmpty(text));
    }

    private void OpenAccountSheet(object sender, RoutedEventArgs e)
    {
        // The card's action decides between the upgrade dialog and the Account page.
        if (_accountCard.Action == AccountCardAction.Upgrade)
            UpgradeDialog.For(null, this, UpgradeReason.General).ShowDialog();
        else SelectInStack(ShellItem.Account);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless the app is shutting down, closing only hides the window so it can be shown again;
        // base is still called with Cancel set.
        if (!App.IsShuttingDown)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Each wrapper queues its work on the window's dispatcher, so UI updates run on the UI thread
    /// no matter which thread raised the event.
    /// </summary>
    private void HandleQuotaRefreshed(QuotaSnapshot quota)
        => Dispatcher.InvokeAsync(() => RenderQuota(quota));

    private void AnnouncementsChanged()
        => Dispatcher.InvokeAsync(HandleAnnouncementsChanged);

    /// <summary>
    /// Entitlement changes reuse the announcements handler, since the plan can change whether
    /// announcements are enabled.
    /// </summary>
    private void HandleEntitlementsChanged()
        => Dispatcher.InvokeAsync(HandleAnnouncementsChanged);

    private void UserDataSyncCompleted(UserDataSyncOutcome outcome)
        => Dispatcher.InvokeAsync(() => HandleUserDataSynced(outcome));
}
