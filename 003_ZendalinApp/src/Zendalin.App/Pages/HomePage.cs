/*
 * Drives the home page: shortcut rows, entry tiles, a stats card, a quota card, an announcement
 * banner and an update footer. All card content flows through the immutable lastState record. Data
 * loads, quota frames and entitlement changes each build a new record with `with`, store it
 * through SetState on the UI thread, and ApplyState then pushes its fields onto the controls. The
 * announcement banner is rebuilt separately from the service's current home card, and its decoded
 * image is cached by local path. Layout events re-run the overlay alignment and the stat-cell
 * fitting whenever sizes change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Icon-font glyph shown beside the stats header. The inset values below are device-independent
    /// units that AlignScrollOverlay uses for the overlay margins.
    /// </summary>
    private const string ChevronGlyph = "\uE72D";
    private const double BannerSideInset = 20;
    private const double BannerBottomInset = 14;
    private const double ImageBannerInset = 8;
    /// <summary>
    /// Horizontal room added to a stat's widest text before RelayoutStatsSpans compares it with its
    /// grid column.
    /// </summary>
    private const double StatCellOuterWidth = 40;

    private readonly AppServices services = AppServices.Shared;
    private AnnouncementImage? promoBannerImage;
    /// <summary>
    /// Holds the last decoded banner bitmap with the local path it came from, so a refresh for the
    /// same path skips decoding.
    /// </summary>
    private (string Path, BitmapImage Bitmap)? promoBannerImageSource;
    /// <summary>
    /// Set on mouse-down over the card and cleared on mouse-leave. A release opens the link only
    /// when the press also started on the card.
    /// </summary>
    private bool promoBannerPressStarted;
    private Announcement? bannerCard;
    /// <summary>
    /// Starts with no quota, stats or errors. Every later change replaces the whole record through
    /// with-expressions.
    /// </summary>
    private HomePageState lastState = new(null, null, null, null);

    public HomePage()
    {
        InitializeComponent();
        ManagementHost.PageTitle = HomePageState.Headline;
        ManagementHost.IsLargeTitle = true;

        StatsSectionHeader.Text = HomePageState.StatsSectionTitle;
        StatsIcon.Text = ChevronGlyph;
        StatsShareText.Text = HomePageState.StatsShareTitle;
        StatsCharsCaptionText.Text = HomePageState.StatsCharsCaption;
        DictateDurationTitle.Text = HomePageState.StatsDictateDurationTitle;
        SavedDurationTitle.Text = HomePageState.StatsSavedDurationTitle;
        SpeedTitle.Text = HomePageState.StatsAverageSpeedTitle;

        QuotaSectionHeader.Text = HomePageState.QuotaSectionTitle;
        QuotaSyncingPlaceholder.Text = HomePageState.QuotaSyncingText;
        QuotaDailyLabel.Text = HomePageState.QuotaDailyRowLabel;
        QuotaWeeklyLabel.Text = HomePageState.QuotaWeeklyRowLabel;

        QuickStartTileIcon.Text = "\uE897";
        QuickStartTileTitle.Text = HomePageState.QuickStartTileTitle;
        QuickStartTileSubtitle.Text = HomePageState.QuickStartTileSubtitle;
        VoiceDialogTileIcon.Text = "\uE8BD";
        VoiceDialogTileTitle.Text = HomePageState.VoiceDialogTileTitle;
        // Builds the shortcut rows now. Loaded and entitlement changes rebuild them, because
        // bindings and gates can differ by then.
        ApplyShortcutTileSubtitle();

        ExperimentBadgeText.Text = HomePageState.ExperimentBadgeText;
        ExperimentBadgeBorder.Visibility
            = lastState.ShowVoiceDialogExperimentBadge
                ? Visibility.Visible
                : Visibility.Collapsed;

        StatsSyncingText.Text = HomePageState.QuotaSyncingText;
        BrushHelpers.ApplyTextTone(StatsErrorText, true);
        BrushHelpers.ApplyTextTone(QuotaErrorText, true);

        VersionText.Text = $"Zendalin {VersionInfo.Marketing}";
        CheckUpdateButton.Content = HomePageState.CheckUpdateFooterTitle;
        ProBadgeText.Text = "Pro";

        // Fills VoiceAgent before the first ApplyState, so the initial render already sees the
        // current voice-agent gate.
        lastState = lastState with { VoiceAgent = VoiceAgentState() };

        // EntitlementsChanged sends its work through the Dispatcher before it touches any control.
        services.Entitlements.Changed += EntitlementsChanged;

        WireAnnouncementCards();
        WireScrollOverlay();

        // Column widths are only known after layout, so the stat cells are refitted on every
        // resize.
        StatsColumnsGrid.SizeChanged += (_, _) => RelayoutStatsSpans();

        // First render, with no data loaded yet.
        ApplyState();
        RefreshPromoBanner();
        // On load the shortcut rows and banner are rebuilt and the banner refresh starts without
        // being awaited. Quota and stats are then fetched and awaited last.
        Loaded += async (_, _) =>
        {
            ApplyShortcutTileSubtitle();
            (Application.Current as App)?.DeferHudShow();
            RefreshPromoBanner();
            _ = RefreshBannerAsync();
            await LoadDataAsync();
        };
    }

    /// <summary>
    /// Combines the voice-agent feature and the current entitlements into a gate state through
    /// FeatureGate.
    /// </summary>
    private FeatureGate.State VoiceAgentState()
        => FeatureGate.StateOf(FeatureGate.Feature.VoiceAgent, services.Entitlements.Current);

    /// <summary>
    /// Queues the work on the UI thread: stores the recomputed gate in lastState, then rebuilds the
    /// shortcut rows and banner, which depend on entitlements.
    /// </summary>
    private void EntitlementsChanged()
        => Dispatcher.InvokeAsync(() =>
        {
            SetState(lastState with { VoiceAgent = VoiceAgentState() });
            ApplyShortcutTileSubtitle();
            RefreshPromoBanner();
        });

    /// <summary>
    /// Builds one row for dictation, plus one each for translate and ask when their gate is not
    /// Off, and binds the list to ShortcutRows.
    /// </summary>
    private void ApplyShortcutTileSubtitle()
    {
        var primary = services.CurrentDictateShortcut();
        var dictate = services.DictateGesture();

        IReadOnlyList<string> dictateCaps;
        // Dictation keycaps are chosen in this order: an unbound label when the gesture is
        // disabled, the custom shortcut's keycaps when a custom one exists, a double-tap label,
        // and otherwise the fixed Ctrl and Win pair.
        if (dictate == DictateGesture.Disabled)
            dictateCaps = new[] { L.T("未绑定") };
        else if (dictate == DictateGesture.Custom && primary is not null)
            dictateCaps = primary.KeycapLabels;
        else
            dictateCaps = dictate == DictateGesture.DoubleTapCtrl
                ? new[] { L.T("双击 Ctrl") }
                : new[] { "Ctrl", "Win" };

        var bindings = services.Bindings();
        var rows = new List<HomeShortcutRow>
        {
            new(L.T("听写"),
                dictateCaps,
                services.DictateGestureTitle())
        };
        foreach (var action in new[] { HotkeyAction.Translate, HotkeyAction.Ask })
        {
            var state = FeatureGate.StateOf(action, services.Entitlements.Current);
            // Off hides the action entirely. Locked still lists it, with a Pro suffix on the
            // title.
            if (state == FeatureGate.State.Off)
                continue;
            var title = action == HotkeyAction.Translate
                ? L.T("翻译")
                : L.T("说说");
            rows.Add(new HomeShortcutRow(
                title + (state == FeatureGate.State.Locked ? " · Pro" : ""),
                bindings.Primary(action)?.KeycapLabels ?? new[] { L.T("未绑定") },
                bindings.Primary(action)?.DisplayText ?? L.T("未绑定")));
        }

        ShortcutRows.ItemsSource = rows;
        VoiceDialogTileSubtitle.Text = HomePageState.VoiceDialogTileSubtitle;
    }

    /// <summary>
    /// Sets the card labels and wires its events. The button opens the link, close dismisses the
    /// card, and a full press on the card also opens it. Width changes resize the image area, and
    /// becoming visible records an impression.
    /// </summary>
    private void WireAnnouncementCards()
    {
        AnnouncementLearnMoreButton.Content = AnnouncementHomeCard.LearnMoreTitle;
        AnnouncementCloseButton.ToolTip = AnnouncementHomeCard.CloseTooltip;
        AutomationProperties.SetName(AnnouncementCloseButton, AnnouncementHomeCard.CloseTooltip);
        AnnouncementLearnMoreButton.Click += (_, _) => OpenAnnouncementCardLink();
        AnnouncementCloseButton.Click += (_, _) => DismissAnnouncementCard();

        AnnouncementCardBorder.MouseLeftButtonDown += (_, _) => promoBannerPressStarted = true;
        AnnouncementCardBorder.MouseLeave += (_, _) => promoBannerPressStarted = false;
        AnnouncementCardBorder.MouseLeftButtonUp += (_, _) =>
        {
            if (!promoBannerPressStarted)
                return;
            promoBannerPressStarted = false;
            OpenAnnouncementCardLink();
        };
        // Image height depends on the border's actual width, so it is recomputed only when the
        // width changes.
        AnnouncementImageBorder.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged)
                ReserveAnnouncementImageSpace();
        };
        AnnouncementCardBorder.IsVisibleChanged += (_, _) => RecordAnnouncementCardShownIfVisible();

        // Queued on the Dispatcher because RefreshPromoBanner writes control properties.
        services.Announcements.Changed += () => Dispatcher.InvokeAsync(RefreshPromoBanner);
    }

    private void WireScrollOverlay()
    {
        LayoutUpdated += (_, _) => AlignScrollOverlay();
        ScrollOverlayGrid.MouseWheel += (_, e) => ManagementHost.ForwardMouseWheel(e);
    }

    /// <summary>
    /// Lines the overlay's left edge up with the shortcuts panel, less BannerSideInset. Its inner
    /// panel ends where the shortcuts panel ends. Example: origin.X 120, panel width 400, root
    /// width 700 gives left 100 and right 700 − 8 − 520 = 172.
    /// </summary>
    private void AlignScrollOverlay()
    {
        // Runs on every LayoutUpdated. It exits until the elements have sizes, and assigns margins
        // only when they moved more than half a unit, so an unchanged layout does not trigger
        // another pass.
        if (!IsVisible || ShortcutsPanel.ActualWidth <= 0 || RootGrid.ActualWidth <= 0)
            return;

        Point origin;
        // TranslatePoint throws InvalidOperationException when the two elements share no visual
        // ancestor. In that case the overlay is left unchanged.
        try
        {
            origin = ShortcutsPanel.TranslatePoint(new Point(0, 0), RootGrid);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        var left = Math.Max(0, origin.X - BannerSideInset);
        var right = Math.Max(0, RootGrid.ActualWidth - ImageBannerInset - (origin.X + ShortcutsPanel.ActualWidth));
        if (Math.Abs(ScrollOverlayGrid.Margin.Left - left) > 0.5
            || Math.Abs(ScrollOverlayGrid.Margin.Right - ImageBannerInset) > 0.5)
            ScrollOverlayGrid.Margin = new Thickness(left, 0, ImageBannerInset, 0);
        if (Math.Abs(ScrollOverlayPanel.Margin.Right - right) > 0.5)
            ScrollOverlayPanel.Margin = new Thickness(0, 0, right, BannerBottomInset);
        if (ScrollOverlayGrid.Visibility != Visibility.Visible)
            ScrollOverlayGrid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Refreshes announcements when they are stale, and otherwise only ensures the home card images
    /// are present. Any exception is swallowed, and the banner is then rebuilt from whatever the
    /// service holds.
    /// </summary>
    private async Task RefreshBannerAsync()
    {
        try
            {
            var center = services.Announcements;
            if (center.IsStale(DateTimeOffset.UtcNow))
            {
                await center.RefreshAsync();
            }
            else
            {
                await center.EnsureHomeCardImagesAsync();
            }
        }
        catch
        {
        }
        RefreshPromoBanner();
    }

    /// <summary>
    /// Rebuilds the banner from the service's current home card and collapses it when there is
    /// none. The image shows only when its bitmap loads. Over an image the close button is
    /// translucent black and the badge white; without one they use theme brushes.
    /// </summary>
    private void RefreshPromoBanner()
    {
        var poster = services.Announcements.HomeCard();
        bannerCard = poster;
        AnnouncementCardBorder.Visibility = poster is null ? Visibility.Collapsed : Visibility.Visible;
        if (poster is null)
        {
            // Clearing this stops ReserveAnnouncementImageSpace from sizing space for a card that
            // no longer exists.
            promoBannerImage = null;
            return;
        }
        var posterCard = new AnnouncementHomeCard(poster);
        var bitmap = LoadPromoBannerImage(posterCard.Image);
        // Kept only when the bitmap loaded, so a missing or undecodable image reserves zero
        // height.
        promoBannerImage = bitmap is null ? null : posterCard.Image;
        AnnouncementImageBorder.Visibility = bitmap is null ? Visibility.Collapsed : Visibility.Visible;
        AnnouncementImageBorder.Background = bitmap is null
            ? null
            : new ImageBrush(bitmap)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
        ReserveAnnouncementImageSpace();
        AnnouncementTitleText.Text = posterCard.Title;
        AnnouncementSummaryText.Text = posterCard.Summary;
        AnnouncementSummaryText.Visibility = posterCard.Summary.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        var hasImage = bitmap is not null;
        AnnouncementCloseButton.Background = hasImage
            ? new SolidColorBrush(
                Color.FromArgb(0x66, 0x00, 0x00, 0x00))
            : (Brush)FindResource("SubtleFillBrush");
        AnnouncementBadgeText.Foreground = hasImage
            ? Brushes.White
            : (Brush)FindResource("PrimaryTextBrush");
        // Without an image the title keeps a 28-unit right margin; with one it spans the full
        // width.
        AnnouncementTitleText.Margin = new Thickness(0, 0, hasImage ? 0 : 28, 0);
        RecordAnnouncementCardShownIfVisible();
    }

    /// <summary>
    /// Height comes from AnnouncementHomeCard.ImageHeight for the current width, or is 0 when no
    /// image is held.
    /// </summary>
    private void ReserveAnnouncementImageSpace()
    {
        var image = promoBannerImage;
        AnnouncementImageBorder.Height = image is null
            ? 0
            : AnnouncementHomeCard.ImageHeight(image, AnnouncementImageBorder.ActualWidth);
    }

    /// <summary>
    /// Records a show only when a card is set and the border is actually visible. A collapsed or
    /// detached card is not counted.
    /// </summary>
    private void RecordAnnouncementCardShownIfVisible()
    {
        var banner = bannerCard;
        if (banner is not null && AnnouncementCardBorder.IsVisible)
            services.Announcements.RecordHomeCardShown(banner);
    }

    /// <summary>
    /// Asks the service for the click target. A returned link opens externally; otherwise the app
    /// shows the announcement itself. Exceptions are swallowed here.
    /// </summary>
    private void OpenAnnouncementCardLink()
    {
        var banner = bannerCard;
        if (banner is null) return;
        try
        {
            var link = services.Announcements.ClickHomeCard(banner);
            if (link is not null)
                App.OpenUrl(link);
            else
                (Application.Current as App)?.OpenAnnouncement(banner);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Dismisses through the service, then rebuilds the banner so the next home card, if any, takes
    /// its place.
    /// </summary>
    private void DismissAnnouncementCard()
    {
        var banner = bannerCard;
        if (banner is null) return;
        try
        {
            services.Announcements.DismissHomeCard(banner);
        }
        catch (Exception)
        {
        }
        RefreshPromoBanner();
    }

    /// <summary>
    /// Returns null when there is no image, no local path, or the file fails to decode.
    /// </summary>
    private BitmapImage? LoadPromoBannerImage(AnnouncementImage? image)
    {
        var path = image is null ? null : services.AnnouncementImages.LocalPath(image);
        if (path is null)
            return null;
        // On the same path, returns the already frozen bitmap.
        if (promoBannerImageSource is { } cached && cached.Path == path)
            return cached.Bitmap;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open.
            // IgnoreImageCache forces a fresh read even for a URI WPF has loaded before.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Decodes at 408 pixels wide (816 / 2). With only the width set, WPF scales the height
            // to keep the aspect ratio.
            bitmap.DecodePixelWidth = 816 / 2;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // Freezing makes the bitmap immutable and usable across threads.
            bitmap.Freeze();
            promoBannerImageSource = (path, bitmap);
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal Task ReloadAsync() => LoadDataAsync();

    /// <summary>
    /// Merges quota header values into the state and re-renders synchronously on the UI thread.
    /// </summary>
    public void ApplyQuotaFrame(QuotaHeaderSnapshot headers)
        => Dispatcher.Invoke(() =>
        {
            lastState = lastState.WithQuotaFrame(headers);
            ApplyState();
        });

    /// <summary>
    /// Dispatcher.Invoke blocks until the UI thread has stored and rendered the state, so any later
    /// read of lastState sees it.
    /// </summary>
    private void SetState(HomePageState state)
        => Dispatcher.Invoke(() =>
        {
            lastState = state;
            ApplyState();
        });

    /// <summary>
    /// Clears both errors, then loads quota and then stats. Each has its own try, so a quota
    /// failure still lets stats load. Each failure becomes an error string on its own card.
    /// </summary>
    private async Task LoadDataAsync()
    {
        SetState(lastState with { QuotaError = null, StatsError = null });
        try
        {
            var incoming = await services.Backend.GetQuotaAsync();
            SetState(lastState with { Quota = incoming });
            // The main window renders the same quota object.
            Dispatcher.Invoke(() =>
                (Window.GetWindow(this) as MainWindow)?.RenderQuota(incoming));
        }
        catch (Exception ex)
        {
            SetState(lastState with { QuotaError = PageErrors.Describe(ex, HomePageState.CardErrorPrefix) });
        }
        try
        {
            var incoming = services.Backend.GetStatsAsync();
            await incoming;
            // The task has completed here, so Result does not block. lastState is read after the
            // await, so the new record keeps the quota update.
            var incomingState = lastState with { Stats = incoming.Result };
            SetState(incomingState);
        }
        catch (Exception ex)
        {
            SetState(lastState with { StatsError = PageErrors.Describe(ex, HomePageState.CardErrorPrefix) });
        }
    }

    /// <summary>
    /// Only reads lastState and writes controls, so it can run any number of times.
    /// </summary>
    private void ApplyState()
    {
        var state = lastState;

        EntryTilesRow.Visibility = state.ShowEntryTilesRow ? Visibility.Visible : Visibility.Collapsed;
        VoiceDialogTile.Visibility = state.ShowVoiceDialogTile ? Visibility.Visible : Visibility.Collapsed;
        VoiceDialogProBadgeBorder.Visibility = state.ShowVoiceDialogProBadge ? Visibility.Visible : Visibility.Collapsed;
        QuickStartTile.Visibility = state.ShowQuickStartTile ? Visibility.Visible : Visibility.Collapsed;
        // Quick start sits in column 1 beside the voice tile, or alone in column 0. Its 7-unit
        // margin is on the side facing the other tile.
        Grid.SetColumn(QuickStartTile, state.ShowVoiceDialogTile ? 1 : 0);
        QuickStartTile.Margin = state.ShowVoiceDialogTile
            ? new Thickness(7, 0, 0, 0)
            : new Thickness(0, 0, 7, 0);

        // SetHomeCardVisibility chooses among the syncing, error and content views from each
        // card's state.
        VisibilityHelpers.SetHomeCardVisibility(state.StatsCard, StatsSyncingText, StatsErrorText, StatsCardPanel);
        VisibilityHelpers.SetHomeCardVisibility(state.QuotaCard, QuotaSyncingPlaceholder, QuotaErrorText, QuotaCardGrid);
        StatsErrorText.Text = state.StatsError ?? "";
        QuotaErrorText.Text = state.QuotaError ?? "";

        PlanBadgeLabel.Text = state.PlanBadgeText;
        PlanBadge.SetResourceReference(Border.BackgroundProperty,
            state.IsPro ? "PrimaryTextBrush" : "SubtleFillBrush");
        PlanBadgeLabel.SetResourceReference(TextBlock.ForegroundProperty,
            state.IsPro ? "InverseTextBrush" : "MutedTextBrush");

        var p = state.Stats;
        // Missing stats render as zeros.
        StatsCharsValue.Text = HomePageState.FormatChars(p?.TotalCharsAllTime ?? 0);
        DictateDurationValue.Text = HomePageState.FormatDuration(p?.TotalDictateSeconds ?? 0);
        SavedDurationValue.Text = HomePageState.FormatDuration(p?.SecondsSavedAllTime ?? 0);
        SpeedValue.Text = HomePageState.FormatSpeed(p?.AverageCharsPerMinute ?? 0);
        RelayoutStatsSpans();

        var q = state.Quota;
        // Missing quota counts as limited, so the limited panel shows until data arrives.
        var unlimited = q?.Unlimited ?? false;
        QuotaLimitedPanel.Visibility = unlimited ? Visibility.Collapsed : Visibility.Visible;
        QuotaLimitedPanelStack.Visibility = unlimited ? Visibility.Collapsed : Visibility.Visible;
        QuotaUnlimitedPanel.Visibility = unlimited ? Visibility.Visible : Visibility.Collapsed;
        if (q is not null)
        {
            QuotaHeaderNoteText.Text = HomePageState.QuotaUnlimitedText;
            QuotaDailyValue.Text = HomePageState.QuotaRowText(q.Daily, q.Unlimited);
            QuotaWeeklyValue.Text = HomePageState.QuotaRowText(q.Weekly, q.Unlimited);
            QuotaDailyBar.Visibility = state.ShowQuotaBars ? Visibility.Visible : Visibility.Collapsed;
            QuotaWeeklyBar.Visibility = state.ShowQuotaBars ? Visibility.Visible : Visibility.Collapsed;
            QuotaDailyBar.Value = HomePageState.QuotaRatio(q.Daily);
            QuotaWeeklyBar.Value = HomePageState.QuotaRatio(q.Weekly);
        }
    }

    /// <summary>
    /// Shows the three stat cells only if all of them fit, otherwise collapses them together. Each
    /// column must be at least 40 plus the wider of its value and title text. Example: value 60 and
    /// title 72 need a column of 112.
    /// </summary>
    private void RelayoutStatsSpans()
    {
        if (StatsColumnsGrid.ActualWidth <= 0)
            return;

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        (int Index, Border Cell, TextBlock Value, TextBlock Title)[] cells =
        {
            (0, DictateStatCell, DictateDurationValue, DictateDurationTitle),
            (2, SavedStatCell, SavedDurationValue, SavedDurationTitle),
            (4, SpeedStatCell, SpeedValue, SpeedTitle)
        };
        var fits = cells.All(c =>
            StatsColumnsGrid.ColumnDefinitions[c.Index].ActualWidth
            >= StatCellOuterWidth + Math.Max(InkWidth(c.Value, dpi), InkWidth(c.Title, dpi)));
        foreach (var c in cells)
            c.Cell.Visibility = fits ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Measures the text with the block's own font settings and DPI, trailing spaces included.
    /// </summary>
    private static double InkWidth(TextBlock t, double dpi)
        => new FormattedText(
            t.Text ?? "", CultureInfo.CurrentUICulture, t.FlowDirection,
            new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch),
            t.FontSize, Brushes.Black, dpi).WidthIncludingTrailingWhitespace;

    private void OnShortcutSettingsClick(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Settings);

    /// <summary>
    /// Opens the insights dialog modally with the stats currently held, which are null before
    /// loading.
    /// </summary>
    private void OnInsightsClick(object sender, RoutedEventArgs e)
        => InsightsCardWindow.For(lastState.Stats, Window.GetWindow(this)).ShowDialog();

    private void OnQuickStartTileClick(object sender, RoutedEventArgs e)
        => OnboardingWindow.For(Window.GetWindow(this)).ShowDialog();

    private void OnVoiceDialogTileClick(object sender, RoutedEventArgs e)
        => (Application.Current as App)?.OpenVoiceDialog();

    /// <summary>
    /// While the check runs, the button is disabled and shows checking text. The finally block
    /// restores both whether an update was found, none was found, or the check threw.
    /// </summary>
    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateButton.Content = SettingsPageState.CheckUpdateCheckingText;
        try
        {
            var update = await services.CheckForUpdateAsync();
            // Prompts only when an update is flagged and carries a version. Any other result is
            // reported as up to date.
            if (update is not null && update.HasUpdate && update.LatestVersion is { } version)
                (Application.Current as App)?.ShowUpdateAvailable(version, update.Notes);
            else
                ConfirmDialog.Inform(Window.GetWindow(this),
                    SettingsPageState.CheckUpdateUpToDateText,
                    $"Zendalin {VersionInfo.Marketing}");
        }
        catch (Exception ex)
        {
            ConfirmDialog.Inform(Window.GetWindow(this), L.T("检查失败"), PageErrors.Describe(ex, ""));
        }
        finally
        {
            CheckUpdateButton.Content = HomePageState.CheckUpdateFooterTitle;
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the pending update's prompt when it has a version and the App instance is available.
    /// Otherwise opens the download page. Exceptions are swallowed.
    /// </summary>
    internal static void ShowUpdatePrompt()
    {
        try
        {
            var pending = AppServices.Shared.PendingUpdate;
            if (pending?.LatestVersion is { } version && Application.Current is App app)
            {
                app.ShowUpdateAvailable(version, pending.Notes);
                return;
            }
            UpdateDialog.OpenDownloadPage();
        }
        catch (Exception)
        {
        }
    }
}
