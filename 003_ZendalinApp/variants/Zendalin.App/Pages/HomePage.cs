/*
 * Builds the home page: static captions are set once, and everything else is drawn from a
 * HomePageState value in _state. Each change makes a `with` copy and passes it through RenderState
 * or RenderLayout on the dispatcher. On Loaded it refreshes announcements in the background and
 * awaits the quota, then the stats. Header quota frames and entitlement changes also produce new
 * states. Layout callbacks decide whether the three stat columns fit and line the side column up
 * with the shortcuts host. The announcement card shows the service's current home-card
 * announcement with a one-entry image cache, and reports shows, clicks and dismissals back to that
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;
using Zendalin.Core.Update;
using System.IO;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zendalin.App.Pages
{
    public partial class HomePage : UserControl
    {
        private const string ChevronGlyph   = "\uE72D";
        /// <summary>
        /// Subtracted from the shortcuts host's X offset to get the side column grid's left margin.
        /// </summary>
        private const double CardGap        = 20;
        /// <summary>
        /// Used as the side column panel's bottom margin.
        /// </summary>
        private const double RowTextGap     = 14;
        /// <summary>
        /// Used as the side column grid's right margin, and also subtracted when computing the
        /// panel's right margin.
        /// </summary>
        private const double ColumnGap      = 8;
        private const double CellHPadding   = 40;       // a stat column fits when its width is its widest text plus this

        /// <summary>
        /// The announcement last rendered on the card, or null when the card is hidden; the
        /// learn-more, dismiss and record-shown paths all act on this value.
        /// </summary>
        private Announcement? _currentAnnouncement;
        /// <summary>
        /// Set only when the card's image actually decoded, so UpdateAnnouncementImageHeight gives
        /// height 0 for missing or failed images.
        /// </summary>
        private AnnouncementImage? _currentAnnouncementImage;
        /// <summary>
        /// Single-entry decode cache keyed by local file path, so re-rendering the same
        /// announcement does not re-read the file.
        /// </summary>
        private (string Path, BitmapImage Image)? _announcementImage;
        /// <summary>
        /// True from a left press on the card until release or mouse leave, so a press that drags
        /// off the card and is released elsewhere does not count as a click.
        /// </summary>
        private bool _announcementPress;

        private readonly AppServices _shell = AppServices.Shared;
        /// <summary>
        /// Starts empty, so the constructor's first RenderLayout shows zero stats and leaves the
        /// quota rows untouched.
        /// </summary>
        private HomePageState _state = new(null, null, null, null);

        public HomePage()
        {
            InitializeComponent();
            Header.PageTitle   = HomePageState.Headline;
            Header.IsLargeTitle = true;

            StatsHeader.Text        = HomePageState.StatsSectionTitle;
            StatsIcon.Text          = ChevronGlyph;
            StatsShareLabel.Text    = HomePageState.StatsShareTitle;
            TotalCharsCaption.Text  = HomePageState.StatsCharsCaption;
            DictateDurationTitle.Text = HomePageState.StatsDictateDurationTitle;
            SavedDurationTitle.Text = HomePageState.StatsSavedDurationTitle;
            AverageSpeedTitle.Text  = HomePageState.StatsAverageSpeedTitle;
            QuotaTitle.Text      = HomePageState.QuotaSectionTitle;
            QuotaSyncingText.Text = HomePageState.QuotaSyncingText;
            DailyQuotaLabel.Text  = HomePageState.QuotaDailyRowLabel;
            WeeklyQuotaLabel.Text = HomePageState.QuotaWeeklyRowLabel;
            QuickStartIcon.Text   = "\uE897";
            QuickStartTitle.Text  = HomePageState.QuickStartTileTitle;
            QuickStartSubtitle.Text = HomePageState.QuickStartTileSubtitle;
            VoiceDialogIcon.Text  = "\uE8BD";
            VoiceDialogTitle.Text = HomePageState.VoiceDialogTileTitle;
            UpdateShortcutHints();
            ExperimentBadgeText.Text = HomePageState.ExperimentBadgeText;
            ExperimentBadgeBorder.Visibility = VisibilityHelpers.ToVisibility(_state.ShowVoiceDialogExperimentBadge);
            StatsSyncingText.Text = HomePageState.QuotaSyncingText;
            BrushHelpers.ApplyTextTone(StatsErrorText, true);
            BrushHelpers.ApplyTextTone(QuotaErrorText, true);
            VersionText.Text = "Zendalin " + AppBuildInfo.Marketing;
            CheckUpdateButton.Content = HomePageState.CheckUpdateFooterTitle;
            ProBadgeText.Text = "Pro";

            // Computes the voice-agent gate before the first render so tile visibility already
            // reflects the current entitlements.
            _state = _state with { VoiceAgent = VoiceDialogAgentState() };
            _shell.Entitlements.Changed += OnEntitlementsChanged;
            WireAnnouncementCard();
            WireSideColumn();
            StatsGrid.SizeChanged += StatsGrid_SizeChanged;
            // Initial render with placeholder state; real quota and stats replace it once
            // LoadOverviewAsync completes.
            RenderLayout();
            RefreshAnnouncementCard();
            // WPF can raise Loaded again each time the page is re-attached to the tree, so
            // shortcut hints, announcements and the overview are reloaded on every such load.
            Loaded += async (_, _) =>
            {
                UpdateShortcutHints();
                (Application.Current as App)?.DeferHudShow();
                RefreshAnnouncementCard();
                // Fire-and-forget: RefreshAnnouncementsAsync catches its own exceptions and then
                // re-renders the card.
                _ = RefreshAnnouncementsAsync();
                await LoadOverviewAsync();
            };
        }

        private FeatureGate.State VoiceDialogAgentState()
            => FeatureGate.StateOf(FeatureGate.Feature.VoiceAgent, _shell.Entitlements.Current);

        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the duration of the check so repeated clicks cannot start overlapping
            // checks; the finally block restores it.
            CheckUpdateButton.IsEnabled = false;
            CheckUpdateButton.Content = SettingsPageState.CheckUpdateCheckingText;
            try
            {
                var avail = await _shell.CheckForUpdateAsync(CancellationToken.None);
                // The pattern needs HasUpdate true and a non-null LatestVersion; a null result or
                // a missing version falls through to the up-to-date dialog.
                if (avail is { HasUpdate: true, LatestVersion: { } ver })
                {
                    if (Application.Current is App app)
                        app.ShowUpdateDialog(ver, avail.Notes);
                }
                else
                {
                    ConfirmDialog.Inform(Window.GetWindow(this), SettingsPageState.CheckUpdateUpToDateText,
                        "Zendalin " + AppBuildInfo.Marketing);
                }
            }
            catch (Exception ex)
            {
                // Any failure of the check becomes an informational dialog; Describe gets an empty
                // prefix here, unlike the card errors.
                ConfirmDialog.Inform(Window.GetWindow(this), Localizer.T("检查失败"),
                    PageErrors.Describe(ex, ""));
            }
            finally
            {
                CheckUpdateButton.Content = HomePageState.CheckUpdateFooterTitle;
                CheckUpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Static entry point that uses the update cached in PendingUpdate rather than checking
        /// again; with no pending version or no App instance, it opens the download page instead.
        /// </summary>
        internal static void ShowUpdatePrompt()
        {
            try
            {
                if (AppServices.Shared.PendingUpdate is { LatestVersion: { } version } available
                    && Application.Current is App app)
                {
                    app.ShowUpdateDialog(version, available.Notes);
                }
                else
                {
                    UpdateDialog.OpenDownloadPage();
                }
            }
            catch (Exception)
            {
            }
        }

        internal Task RefreshAsync() => LoadOverviewAsync();

        /// Loads the quota and then the stats, rendering each card's result or error as it arrives.
        private async Task LoadOverviewAsync()
        {
            // Clears both error texts before fetching, so stale errors disappear while previously
            // loaded quota and stats stay on screen.
            RenderState(_state with { QuotaError = null, StatsError = null });

            try
            {
                var snapshot = await _shell.Backend.GetQuotaAsync(CancellationToken.None);
                RenderState(_state with { Quota = snapshot });
                // Also pushes the fresh snapshot to the hosting MainWindow, if this page is in
                // one.
                Dispatcher.Invoke(() => (Window.GetWindow(this) as MainWindow)?.RenderQuota(snapshot));
            }
            catch (Exception ex)
            {
                RenderState(_state with { QuotaError = PageErrors.Describe(ex, HomePageState.CardErrorPrefix) });
            }

            // Runs in its own try so stats still load when the quota request failed.
            try
            {
                var userStats = await _shell.Backend.GetStatsAsync(CancellationToken.None);
                // The `with` copy lets Stats be set without touching _state until RenderState
                // swaps the whole value in.
                var pending = _state with { };
                pending.Stats = userStats;
                RenderState(pending);
            }
            catch (Exception ex)
            {
                RenderState(_state with { StatsError = PageErrors.Describe(ex, HomePageState.CardErrorPrefix) });
            }
        }

        /// Applies the quota carried by the latest response headers.
        public void ApplyQuotaFrame(QuotaHeaderSnapshot? headers) => Dispatcher.Invoke(() =>
        {
            // May be called from any thread; Dispatcher.Invoke marshals the state update and
            // re-render onto the UI thread and waits for them.
            _state = _state.WithQuotaFrame(headers);
            RenderLayout();
        });

        private void WireSideColumn()
        {
            // LayoutUpdated fires after every layout pass, so UpdateActionColumns must return
            // quickly and avoid needless margin writes.
            LayoutUpdated += LayoutUpdated_Now;
            SideColumnGrid.MouseWheel += InsightsWheelForward;
        }

        private void StatsGrid_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyStatsColumns();
        private void LayoutUpdated_Now(object? sender, EventArgs e) => UpdateActionColumns();
        private void InsightsWheelForward(object sender, System.Windows.Input.MouseWheelEventArgs e) => Header.ForwardMouseWheel(e);

        /// Dictation-shortcut rows + voice-dialog tile subtitle. Re-called whenever the
        /// entitlements change.
        private void UpdateShortcutHints()
        {
            var shortcut = _shell.CurrentDictateShortcut();
            var dictateGesture = _shell.DictateGesture();
            // Off gives a single label; Shortcut with a known shortcut uses its keycaps; Shortcut
            // without one, and every other gesture, falls through to the Ctrl + Win default.
            IReadOnlyList<string> dictateKeys = dictateGesture switch
            {
                DictateGesture.Off => [Localizer.T("未绑定")],
                DictateGesture.Shortcut when shortcut is not null => shortcut.KeycapLabels,
                DictateGesture.SingleCtrlDoubleTap => [Localizer.T("双击 Ctrl")],
                _ => ["Ctrl", "Win"],
            };
            var bindings = _shell.Bindings();
            var rows = new List<HomeShortcutRow>
            {
                new(Localizer.T("听写"), dictateKeys, _shell.DictateGestureTitle()),
            };
            // Translate and TalkLocal rows are omitted when the feature is NotIncluded and get a "
            // · Pro" suffix when it NeedsPro.
            foreach (var action in new[] { HotkeyAction.Translate, HotkeyAction.TalkLocal })
            {
                FeatureGate.State gateState = FeatureGate.StateOf(action, _shell.Entitlements.Current);
                if (gateState == FeatureGate.State.NotIncluded) continue;
                var title = (action == HotkeyAction.Translate ? Localizer.T("翻译") : Localizer.T("说说")) + (gateState == FeatureGate.State.NeedsPro ? " · Pro" : "");
                // With no primary binding, both the keycaps and the display text fall back to the
                // unbound label.
                rows.Add(new HomeShortcutRow(title, bindings.Primary(action)?.KeycapLabels ?? [Localizer.T("未绑定")], bindings.Primary(action)?.DisplayText ?? Localizer.T("未绑定")));
            }
            // A new list replaces ItemsSource wholesale, so the rows are rebuilt rather than
            // updated in place.
            ShortcutRows.ItemsSource = rows;
            VoiceDialogSubtitle.Text = HomePageState.VoiceDialogTileSubtitle;
        }

        private void OnEntitlementsChanged()
            => Dispatcher.InvokeAsync(() =>
            {
                RenderState(_state with { VoiceAgent = VoiceDialogAgentState() });
                UpdateShortcutHints();
                RefreshAnnouncementCard();
            });

        // ── Layout ──

        private void RenderState(HomePageState state) => Dispatcher.Invoke(() =>
        {
            // Both the state write and the render run inside the dispatcher call, so callers on
            // any thread update _state on the UI thread.
            _state = state;
            RenderLayout();
        });

        private void RenderLayout()
        {
            EntryTilesRow.Visibility       = VisibilityHelpers.ToVisibility(_state.ShowEntryTilesRow);
            VoiceDialogTile.Visibility     = VisibilityHelpers.ToVisibility(_state.ShowVoiceDialogTile);
            VoiceDialogProBadge.Visibility = VisibilityHelpers.ToVisibility(_state.ShowVoiceDialogProBadge);
            QuickStartTile.Visibility      = VisibilityHelpers.ToVisibility(_state.ShowQuickStartTile);
            // With the voice tile shown, quick start moves to column 1 with a 7 left margin;
            // otherwise it takes column 0 with a 7 right margin.
            Grid.SetColumn(QuickStartTile, _state.ShowVoiceDialogTile ? 1 : 0);
            QuickStartTile.Margin = _state.ShowVoiceDialogTile
                ? new Thickness(7, 0, 0, 0)
                : new Thickness(0, 0, 7, 0);

            VisibilityHelpers.SetHomeCardVisibility(_state.StatsCard, StatsSyncingText, StatsErrorText, StatsPanel);
            VisibilityHelpers.SetHomeCardVisibility(_state.QuotaCard, QuotaSyncingText, QuotaErrorText, QuotaPanel);

            StatsErrorText.Text = _state.StatsError ?? "";
            QuotaErrorText.Text = _state.QuotaError ?? "";
            PlanBadgeText.Text = _state.PlanBadgeText;
            // SetResourceReference binds to the named resource dynamically, so the badge colours
            // follow later resource changes.
            PlanBadgeBorder.SetResourceReference(
                Border.BackgroundProperty,
                _state.IsPro
                    ? "PrimaryTextBrush"
                    : "SubtleFillBrush");
            PlanBadgeText.SetResourceReference(
                TextBlock.ForegroundProperty,
                _state.IsPro
                    ? "InverseTextBrush"
                    : "MutedTextBrush");

            var stats = _state.Stats;
            // Missing stats render as zero in every cell.
            TotalCharsValue.Text       = HomePageState.FormatChars(stats?.TotalCharsAllTime ?? 0);
            DictateDurationValue.Text  = HomePageState.FormatDuration(stats?.TotalDictateSeconds ?? 0);
            SavedDurationValue.Text    = HomePageState.FormatDuration(stats?.SecondsSavedAllTime ?? 0);
            AverageSpeedValue.Text     = HomePageState.FormatSpeed(stats?.AverageCharsPerMinute ?? 0);

            // New value text can change the needed widths, so the column fit is re-checked after
            // each render.
            ApplyStatsColumns();

            // With no quota snapshot, the quota rows keep whatever they showed before.
            if (_state.Quota is { } snapshot)
            {
                DailyQuotaValue.Text  = HomePageState.QuotaRowText(snapshot.Daily, snapshot.Unlimited);
                WeeklyQuotaValue.Text = HomePageState.QuotaRowText(snapshot.Weekly, snapshot.Unlimited);
                DailyQuotaBar.Visibility  = VisibilityHelpers.ToVisibility(_state.ShowQuotaBars);
                WeeklyQuotaBar.Visibility = VisibilityHelpers.ToVisibility(_state.ShowQuotaBars);
                DailyQuotaBar.Value  = HomePageState.QuotaRatio(snapshot.Daily);
                WeeklyQuotaBar.Value = HomePageState.QuotaRatio(snapshot.Weekly);
            }
        }

        /// Aligns the side column with the shortcuts column and reveals it once laid out.
        private void UpdateActionColumns()
        {
            // Skips the work until the page is visible and both elements have a width; before
            // that, the side column stays hidden.
            if (!IsVisible || ShortcutsHost.ActualWidth <= 0 || RootGrid.ActualWidth <= 0) return;

            Point origin;
            try
            {
                // TranslatePoint throws InvalidOperationException when the two elements share no
                // visual ancestor, as can happen during re-parenting; the pass is then skipped.
                origin = ShortcutsHost.TranslatePoint(new Point(0, 0), RootGrid);
            }
            catch (InvalidOperationException)
            {
                return;
            }

            // Example: origin.X 300 gives left 280; with RootGrid 1000 wide and the host 400 wide,
            // right is 1000 − 8 − 700 = 292. Both values are clamped at 0.
            var left = Math.Max(0, origin.X - CardGap);
            var right = Math.Max(0, RootGrid.ActualWidth - ColumnGap - (origin.X + ShortcutsHost.ActualWidth));
            // The 0.5 tolerance skips writes when nothing changed; writing a margin on every pass
            // would trigger another layout and another LayoutUpdated.
            if (Math.Abs(SideColumnGrid.Margin.Left - left) > 0.5 || Math.Abs(SideColumnGrid.Margin.Right - ColumnGap) > 0.5)
                SideColumnGrid.Margin = new Thickness(left, 0, ColumnGap, 0);
            if (Math.Abs(SideColumnPanel.Margin.Right - right) > 0.5)
                SideColumnPanel.Margin = new Thickness(0, 0, right, RowTextGap);
            // The side column becomes visible only after its first successful alignment, so it
            // never shows at a wrong offset.
            if (SideColumnGrid.Visibility != Visibility.Visible)
                SideColumnGrid.Visibility = Visibility.Visible;
        }

        /// Shows the dictation, saved-time and speed cells only when every one of them fits its column.
        private void ApplyStatsColumns()
        {
            // Zero width means the grid has not been laid out yet, so nothing can be measured.
            if (StatsGrid.ActualWidth <= 0) return;

            // FormattedText needs the pixels-per-DIP factor to measure text at the current DPI.
            var pxPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Each tuple holds the grid column index, the cell's border, its value text and its
            // title text.
            var group = new[] { (0, DictateColumnBorder, DictateDurationValue, DictateDurationTitle),
                                (2, SavedColumnBorder, SavedDurationValue, SavedDurationTitle),
                                (4, SpeedColumnBorder, AverageSpeedValue, AverageSpeedTitle) };
            // All or nothing: a column of width 150 with value text 95 and title 120 needs 40 +
            // 120 = 160, so all three cells are hidden.
            var fits = group.All(c =>
                StatsGrid.ColumnDefinitions[c.Item1].ActualWidth >=
                CellHPadding + Math.Max(MeasureTextWidth(c.Item3, pxPerDip), MeasureTextWidth(c.Item4, pxPerDip)));
            foreach (var c in group) c.Item2.Visibility = VisibilityHelpers.ToVisibility(fits);
        }

        /// <summary>
        /// Measures with the text block's own font settings; null text measures as empty, and the
        /// brush does not affect the width.
        /// </summary>
        private static double MeasureTextWidth(TextBlock tb, double pixelsPerDip) =>
            new FormattedText(tb.Text ?? "", System.Globalization.CultureInfo.CurrentUICulture, tb.FlowDirection,
                new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black,
                pixelsPerDip).WidthIncludingTrailingWhitespace;

        // ── Announcement card ──

        private void WireAnnouncementCard()
        {
            LearnMoreButton.Content = AnnouncementHomeCard.LearnMoreTitle;
            CloseAnnouncementButton.ToolTip = AnnouncementHomeCard.CloseTooltip;
            AutomationProperties.SetName(CloseAnnouncementButton, AnnouncementHomeCard.CloseTooltip);

            LearnMoreButton.Click += LearnMoreButton_Click;
            CloseAnnouncementButton.Click += AnnouncementCloseButton_Click;
            AnnouncementCard.MouseLeftButtonDown += AnnouncementCardMouse_Down;
            AnnouncementCard.MouseLeave += AnnouncementCardMouse_Leave;
            AnnouncementCard.MouseLeftButtonUp += AnnouncementCardMouse_Up;
            AnnouncementImageBorder.SizeChanged += AnnouncementCard_SizeChanged;
            AnnouncementCard.IsVisibleChanged += AnnouncementCard_IsVisibleChanged;
            // Service-side changes refresh the card through OnAnnouncementsChanged on the
            // dispatcher.
            _shell.Announcements.Changed += OnAnnouncementsChanged;
        }

        private async Task RefreshAnnouncementsAsync()
        {
            try
            {
                var center = _shell.Announcements;
                // A stale list triggers a full refresh; otherwise only the home-card images are
                // ensured.
                if (center.IsStale(DateTimeOffset.UtcNow))
                    await center.RefreshAsync(CancellationToken.None);
                else
                    await center.EnsureHomeCardImagesAsync(CancellationToken.None);
            }
            catch (Exception)
            {
            }
            // Runs even after a failure, so the card still shows whatever the service already
            // holds.
            RefreshAnnouncementCard();
        }

        private void LearnMoreButton_Click(object sender, RoutedEventArgs e)
        {
            LearnMoreAnnouncement();
        }

        private void RefreshAnnouncementCard()
        {
            var active = _shell.Announcements.HomeCard();
            _currentAnnouncement = active;
            // Hides the card and returns early when there is no home-card announcement; the image
            // height is then left unchanged.
            AnnouncementCard.Visibility = VisibilityHelpers.ToVisibility(active is not null);
            if (active is null)
            {
                _currentAnnouncementImage = null;
                return;
            }

            var card = new AnnouncementHomeCard(active);
            var image = LoadAnnouncementImage(card.Image);
            _currentAnnouncementImage = image is null ? null : card.Image;
            AnnouncementImageBorder.Visibility = VisibilityHelpers.ToVisibility(image is not null);
            // UniformToFill, centred, crops the picture to fill the border rather than
            // letterboxing it.
            AnnouncementImageBorder.Background = image is null ? null : new ImageBrush(image)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center,
            };
            UpdateAnnouncementImageHeight();
            AnnouncementTitle.Text = card.Title;
            AnnouncementSummary.Text = card.Summary;
            AnnouncementSummary.Visibility = VisibilityHelpers.ToVisibility(card.Summary.Length > 0);
            // Over an image the close button gets a translucent black fill and a white icon;
            // without one it uses the theme brushes.
            CloseAnnouncementButton.Background = image is null
                ? FindResource("SubtleFillBrush") as Brush
                : new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
            CloseAnnouncementIcon.Foreground = image is null
                ? FindResource("PrimaryTextBrush") as Brush
                : Brushes.White;
            // Reserves 28 on the title's right only when no image is shown.
            AnnouncementTitle.Margin = new Thickness(0, 0, image is null ? 28 : 0, 0);
            // Recording is skipped while the card is not visible; IsVisibleChanged calls it again
            // once the card appears.
            RecordDisplayedAnnouncement();
        }

        private void UpdateAnnouncementImageHeight()
        {
            var image = _currentAnnouncementImage;
            // The height is derived from the image and the border's current width, so it is
            // recomputed whenever the width changes.
            AnnouncementImageBorder.Height = image is null
                ? 0
                : AnnouncementHomeCard.ImageHeight(image, AnnouncementImageBorder.ActualWidth);
        }

        private void RecordDisplayedAnnouncement()
        {
            var active = _currentAnnouncement;
            if (active is null || !AnnouncementCard.IsVisible) return;
            _shell.Announcements.RecordHomeCardShown(active);
        }

        private void LearnMoreAnnouncement()
        {
            var active = _currentAnnouncement;
            if (active is null) return;
            try
            {
                // ClickHomeCard returns a URL to open; when it returns null, the announcement is
                // shown inside the app once ready.
                var openUrl = _shell.Announcements.ClickHomeCard(active);
                if (openUrl is not null) App.OpenUrl(openUrl);
                else (Application.Current as App)?.ShowAnnouncementWhenReady(active);
            }
            catch (Exception)
            {
            }
        }

        private void DismissAnnouncement()
        {
            var active = _currentAnnouncement;
            if (active is null) return;
            try
            {
                _shell.Announcements.DismissHomeCard(active);
            }
            catch (Exception)
            {
            }
            // Re-reads the home card after dismissal, showing the next announcement or hiding the
            // card.
            RefreshAnnouncementCard();
        }

        private BitmapImage? LoadAnnouncementImage(AnnouncementImage? image)
        {
            var path = image is null ? null : _shell.AnnouncementImages.LocalPath(image);
            // Returns null when the announcement has no image or no local file path.
            if (path is null) return null;
            // Cache hit: the same path returns the already decoded bitmap.
            if (_announcementImage is { Path: var cachedPath, Image: var cached } && cachedPath == path)
                return cached;
            try
            {
                var decoded = new BitmapImage();
                decoded.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; IgnoreImageCache forces a fresh read instead of reusing WPF's URI
                // cache.
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                decoded.DecodePixelWidth = 408;
                decoded.UriSource = new Uri(path);
                decoded.EndInit();
                // Freezing makes the bitmap immutable and usable across threads.
                decoded.Freeze();
                _announcementImage = (path, decoded);
                return decoded;
            }
            catch (Exception)
            {
                // A decode failure leaves the cache unchanged, and the card renders without an
                // image.
                return null;
            }
        }

        private void AnnouncementCloseButton_Click(object sender, RoutedEventArgs e) => DismissAnnouncement();
        private void AnnouncementCardMouse_Down(object sender, System.Windows.Input.MouseButtonEventArgs e) => _announcementPress = true;
        private void AnnouncementCardMouse_Leave(object sender, System.Windows.Input.MouseEventArgs e) => _announcementPress = false;
        private void AnnouncementCardMouse_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Counts as a click only when the press also started on the card.
            if (!_announcementPress) return;
            _announcementPress = false;
            LearnMoreAnnouncement();
        }
        private void OpenHelp_Click(object sender, RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Help);
        private void ViewInsights_Click(object sender, RoutedEventArgs e)
            => InsightsCardWindow.For(_state.Stats, Window.GetWindow(this)).ShowDialog();
        private void OpenOnboarding_Click(object sender, RoutedEventArgs e)
            => OnboardingWindow.For(Window.GetWindow(this)).ShowDialog();
        private void OpenVoiceDialog_Click(object sender, RoutedEventArgs e)
            => (Application.Current as App)?.OpenVoiceDialog();
        private void AnnouncementCard_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes matter, because the image height is computed from the width.
            if (e.WidthChanged)
                UpdateAnnouncementImageHeight();
        }
        private void AnnouncementCard_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            => RecordDisplayedAnnouncement();
        private void OnAnnouncementsChanged()
            => Dispatcher.InvokeAsync(RefreshAnnouncementCard);
    }
}
