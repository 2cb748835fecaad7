/*
 * Runs the settings page: it shows stored preferences, writes the user's edits back, and drives
 * the shortcut, dictation and voiceprint flows. The constructor fills in the localized text and
 * combo lists, loads preferences into a SettingsPageState, and mirrors them into the controls
 * through SyncControls. While SyncControls runs, the isSyncing flag keeps the handlers that check
 * it from saving the values back. Edits go through AdoptSettingsPageState, which merges the change
 * into storage and then syncs again. Service events such as reloads, entitlement changes and
 * download progress are posted to the Dispatcher. Shortcut capture uses a generation counter so
 * that a late callback from an earlier capture is ignored.
 */
using Zendalin.App.Theme;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Zendalin.Core;
using Zendalin.App.Controls;
using Zendalin.Core.Input;
using Zendalin.Core.I18n;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;
using Zendalin.Core.Update;
using Zendalin.Platform;

/// <summary>选项页。</summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Service hub that every preference, hotkey, speech, voice and entitlement call goes through.
    /// Tests or other hosts can supply their own through the internal constructor.
    /// </summary>
    private readonly AppServices appServices;
    /// <summary>
    /// True only inside SyncControls. The selection and location handlers return early while it is
    /// set, so the control values SyncControls writes are not saved back as user edits.
    /// </summary>
    private bool isSyncing;
    /// <summary>
    /// Non-null only while EnrollVoiceprint runs. It is the "enrolling" flag for
    /// RefreshDictationSection, and progress callbacks compare against it to tell whether they
    /// belong to the current run.
    /// </summary>
    private CancellationTokenSource? voiceEnrollment;
    /// <summary>
    /// While true, RefreshDictationSection shows the preparing text and disables both speech
    /// checkboxes.
    /// </summary>
    private bool isPreparingSpeech;
    /// <summary>
    /// Set when PrepareLocalSpeechAsync throws, and cleared when the next preparation starts. It
    /// selects the "download failed" subtitle.
    /// </summary>
    private bool speechPrepareFailed;
    /// <summary>
    /// Filled in later by RefreshMicrophoneName and null until then. It is passed to the microphone
    /// button title and to the picker dialog.
    /// </summary>
    private string? defaultMicrophoneName;
    /// <summary>
    /// Counts location toggles. An awaited result is applied only if no newer toggle has started
    /// since it began.
    /// </summary>
    private int locationAttempt;
    private const bool ShowDebugSettings = false;
    /// <summary>
    /// The action whose shortcut is being recorded, or null when nothing is being recorded.
    /// RebuildShortcutSection marks that row as capturing.
    /// </summary>
    private HotkeyAction? capturingAction;
    /// <summary>
    /// Increases on every capture start and cancel. A capture callback carries the value from when
    /// it started and is dropped if the value has moved on.
    /// </summary>
    private int captureGeneration;
    /// <summary>
    /// Set once a check finds an update. After that, the check button opens the update dialog
    /// instead of checking again.
    /// </summary>
    private UpdateAvailability? availableUpdate;
    private const string KeyboardGlyph = "\uE765";
    private const string SwitchGlyph = "\uE8AB";
    private const string RestoreGlyph = "\uE7A7";
    /// <summary>
    /// Starts as an empty-snapshot state so it is never null. The constructor reads
    /// ShowLaunchAtLoginRow, ShowCheckUpdateRow and the Is…Applied subtitle flags from this state
    /// before it loads the stored preferences.
    /// </summary>
    private SettingsPageState state = new SettingsPageState(PreferenceSnapshot.Empty);
    /// <summary>
    /// Position in the action's shortcut list that the next captured shortcut replaces. Null means
    /// the shortcut is appended instead.
    /// </summary>
    private int? captureSlot = 0;
    /// <summary>
    /// Status or error text per action, shown on its shortcut row. It is cleared whenever a new
    /// capture or shortcut edit begins.
    /// </summary>
    private readonly Dictionary<HotkeyAction, string> shortcutMessages = new();
    /// <summary>
    /// Local copy of the hotkey bindings. It is reloaded from appServices before conflict checks
    /// and replaced on every save.
    /// </summary>
    private HotkeyBindings bindings = HotkeyBindings.Default;

    /// <summary>
    /// Parameterless form, used when the page is created from markup; it works on the shared
    /// services instance.
    /// </summary>
    public SettingsPage() : this(AppServices.Shared)
    {
    }

    internal SettingsPage(AppServices services)
    {
        appServices = services;
        // Must run before any named element below is touched, since those fields are assigned by
        // it.
        InitializeComponent();
        PageFrame.PageTitle = SettingsPageState.Title;
        ShortcutSectionHeader.Text = SettingsPageState.ShortcutSectionTitle;
        LanguageSectionHeader.Text = SettingsPageState.LanguageSectionTitle;
        DictationSectionHeader.Text = SettingsPageState.DictationSectionTitle;
        AccuracyHeader.Text = L.T("识别更准");
        DisplaySendHeader.Text = L.T("显示与发送");
        LiveCaptionsTitle.Text = L.T("实时字幕");
        LiveCaptionsSubtitle.Text = L.T("边说边出个大概，别担心结果");
        OfflineDictationTitle.Text = L.T("离线听写");
        VoiceFocusTitle.Text = L.T("声纹识别");
        VoiceFocusSubtitle.Text = L.T("多人说话时，只认你的声音");
        DeleteVoiceprintButton.Content = L.T("删除声纹");
        ContextHintsTitle.Text = L.T("联系上下文");
        ContextHintsSubtitle.Text = L.T("参考你最近说的几句，用词更准");
        AudioSectionHeader.Text = SettingsPageState.AudioSectionTitle;
        ContextSectionHeader.Text = SettingsPageState.ContextSectionTitle;
        // Leaving the page stops any pending shortcut capture and signals the enrollment token, so
        // the hotkey service and the running enrollment do not keep going without the page.
        Unloaded += delegate {
            CancelShortcutCapture();
            voiceEnrollment?.Cancel();
        };
        // Removing each handler before adding it keeps a page that is loaded more than once from
        // stacking duplicate subscriptions. RequestReload then picks up any changes made while the
        // page was away.
        Loaded += delegate {
            appServices.TranslationTargetChanged -= RequestReload;
            appServices.TranslationTargetChanged += RequestReload;
            appServices.PreferredMicrophoneChanged -= RequestReload;
            appServices.PreferredMicrophoneChanged += RequestReload;
            appServices.SettingsAdopted -= RequestReload;
            appServices.SettingsAdopted += RequestReload;
            RequestReload();
        };
        // These mirror the Loaded subscriptions so that an unloaded page no longer reacts to
        // service events.
        Unloaded += delegate { appServices.TranslationTargetChanged -= RequestReload; };
        Unloaded += delegate { appServices.PreferredMicrophoneChanged -= RequestReload; };
        Unloaded += delegate { appServices.SettingsAdopted -= RequestReload; };
        DebugSectionHeader.Text = SettingsPageState.DebugSectionTitle;
        var debugVisibility = VisibilityHelpers.ToVisibility(SettingsPageState.ShowDebugGroup(ShowDebugSettings));
        DebugSectionHeader.Visibility = debugVisibility;
        DebugSectionDivider.Visibility = debugVisibility;
        AboutSectionHeader.Text = SettingsPageState.AboutSectionTitle;
        TranslationRowTitle.Text = SettingsPageState.TranslationRowTitle;
        UiLanguageRowTitle.Text = SettingsPageState.UiLanguageRowTitle;
        CjkLatinSpaceTitle.Text = SettingsPageState.DictationCjkLatinSpaceRowTitle;
        JoinerTitle.Text = SettingsPageState.DictationJoinerRowTitle;
        NoPunctuationTitle.Text = SettingsPageState.DictationNoPunctuationRowTitle;
        MicrophoneTitle.Text = SettingsPageState.MicrophoneRowTitle;
        InteractionSoundsTitle.Text = SettingsPageState.InteractionSoundsRowTitle;
        MuteWhileDictatingTitle.Text = SettingsPageState.MuteWhileDictatingRowTitle;
        LocationTitle.Text = SettingsPageState.LocationRowTitle;
        AppContextTitle.Text = SettingsPageState.AppContextRowTitle;
        ProBadgeText.Text = "Pro";
        ClipboardTitle.Text = SettingsPageState.ClipboardRowTitle;
        ClipboardSubtitle.Text = SettingsPageState.ClipboardRowSubtitle;
        LocalBackendTitle.Text = SettingsPageState.UseLocalBackendRowTitle;
        LocalBackendUrlTitle.Text = SettingsPageState.LocalBackendUrlRowTitle;
        DebugSectionFooter.Text = SettingsPageState.DebugSectionFooter;
        AppNameText.Text = "Zendalin";
        VersionText.Text = L.T("版本 {0}", new object[] { VersionInfo.Marketing });
        DiagnosticsTitle.Text = L.T("诊断");
        DiagnosticsSubtitle.Text = L.T("自检各项机制,排查问题时用");
        OpenDiagnosticsButton.Content = L.T("打开");
        AboutWebsiteTitle.Text = SettingsPageState.AboutWebsiteRowTitle;
        AboutWebsiteValue.Text = SettingsPageState.AboutWebsiteRowValue;
        AboutWebsiteButton.Content = SettingsPageState.AboutWebsiteButtonTitle;
        FeedbackTitle.Text = SettingsPageState.FeedbackRowTitle;
        FeedbackButton.Content = SettingsPageState.FeedbackButtonTitle;
        // Bindings are loaded here so the first RebuildShortcutSection has rows. They are read
        // again after preferences load, further down.
        bindings = appServices.Bindings();
        RebuildShortcutSection();
        AppBehaviorHeader.Text = SettingsPageState.AppBehaviorSectionTitle;
        LaunchAtLoginTitle.Text = SettingsPageState.LaunchAtLoginRowTitle;
        LaunchAtLoginSubtitle.Text = SettingsPageState.LaunchAtLoginRowSubtitle;
        AppBehaviorHeader.Visibility = VisibilityHelpers.ToVisibility(state.ShowLaunchAtLoginRow);
        AppBehaviorDivider.Visibility = VisibilityHelpers.ToVisibility(state.ShowLaunchAtLoginRow);
        // Reflects the real startup registration reported by the service, not a preference value.
        LaunchAtLoginCheck.IsChecked = appServices.Startup.IsEnabled();
        CheckUpdateTitle.Text = SettingsPageState.CheckUpdateRowTitle;
        CheckUpdateButton.Content = SettingsPageState.CheckUpdateButtonTitle;
        CheckUpdateStatusText.Text = "";
        CheckUpdateRow.Visibility = VisibilityHelpers.ToVisibility(state.ShowCheckUpdateRow);
        CheckUpdateDivider.Visibility = VisibilityHelpers.ToVisibility(state.ShowCheckUpdateRow);
        TranslationRowSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.TranslationRowSubtitle, state.IsTranslationApplied);
        CjkLatinSpaceSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.DictationCjkLatinSpaceRowSubtitle, state.IsDictationFormatApplied);
        JoinerSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.DictationJoinerRowSubtitle, state.IsDictationFormatApplied);
        NoPunctuationSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.DictationNoPunctuationRowSubtitle, state.IsDictationFormatApplied);
        MicrophoneSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.MicrophoneRowSubtitle, state.IsMicrophoneApplied);
        InteractionSoundsSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.InteractionSoundsRowSubtitle, state.IsInteractionSoundsApplied);
        MuteWhileDictatingSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.MuteWhileDictatingRowSubtitle, state.IsMuteWhileDictatingApplied);
        LocationSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.LocationRowSubtitle, state.IsLocationApplied);
        AppContextSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.AppContextRowSubtitle, state.IsAppContextApplied);
        // Each combo is filled in the same order as its option list, so SelectedIndex maps
        // one-to-one onto a list index in SyncControls and in the change handlers.
        foreach (var item in SettingsPageState.UiLanguageOptions)
        {
            UiLanguageCombo.Items.Add(SettingsPageState.UiLanguageDisplayName(item));
        }

        foreach (var mode in AppearanceModes.All)
        {
            AppearanceCombo.Items.Add(AppearanceModes.Title(mode));
        }

        AppearanceTitle.Text = SettingsPageState.AppearanceRowTitle;
        AppearanceSubtitle.Text = SettingsPageState.AppearanceRowSubtitle;
        foreach (var target in SettingsPageState.AllTranslations)
        {
            TranslationCombo.Items.Add(SettingsPageState.DisplayName(target));
        }

        // Starts an asynchronous device lookup. Its continuation stores the name and runs
        // SyncControls again.
        RefreshMicrophoneName();
        // The real preferences replace the empty-snapshot state here, and SyncControls then copies
        // them into the controls.
        state = new SettingsPageState(appServices.Preferences.Load());
        bindings = appServices.Bindings();
        SyncControls();
        RefreshDictationSection();
        // Both handlers post their work to the Dispatcher before touching controls, so these
        // events may be raised from any thread.
        appServices.Entitlements.Changed += RequestRefreshDictationSection;
        appServices.SpeechPacks.TransferProgress += ShowTransferProgress;
    }

    /// <summary>
    /// Writes straight to the service property. This setting does not pass through state or
    /// AdoptSettingsPageState.
    /// </summary>
    private void ToggleHistoryHints(object sender, RoutedEventArgs e)
    {
        appServices.DictationHistoryHintsEnabled = ContextHintsCheck.IsChecked == true;
    }

    private void ToggleVoiceFocus(object sender, RoutedEventArgs e)
    {
        // Turning this on with no saved profile or no downloaded pack starts enrollment instead.
        // The box is reset to unchecked, and the finally block of enrollment refreshes it to the
        // real state.
        if (VoiceFocusCheck.IsChecked == true && (!appServices.VoiceFocusHasProfile || !appServices.VoiceFocus.HasPack))
        {
            VoiceFocusCheck.IsChecked = false;
            EnrollVoiceprint(sender, e);
            return;
        }
        appServices.VoiceFocusEnabled = VoiceFocusCheck.IsChecked == true;
        RefreshDictationSection();
    }

    /// <summary>
    /// The enroll button toggles: a press while enrollment runs only cancels it. Otherwise it
    /// downloads the pack if needed, asks for confirmation, records with live progress, and maps
    /// each failure to status text. The finally block always restores the row.
    /// </summary>
    private async void EnrollVoiceprint(object sender, RoutedEventArgs e)
    {
        // The running call sees the cancellation and clears voiceEnrollment in its own finally
        // block, which ends the toggle.
        if (voiceEnrollment != null)
        {
            voiceEnrollment.Cancel();
            return;
        }

        // The outer try/finally disposes the token source only after the inner finally has run, so
        // nothing touches a disposed source.
        var cancellation = new CancellationTokenSource();
        try
        {
            voiceEnrollment = cancellation;
            // The account key is captured before the download so it can be compared afterwards. If
            // the sign-in changed, or voice focus stopped being offered, the method stops without
            // recording.
            var identity = AccountKey.Of(appServices.Tokens.Get());
            // This also chooses the generic error text: while it is still true, a failure is
            // reported as a model download failure.
            var packMissing = !appServices.VoiceFocus.HasPack;
            EnrollVoiceprintButton.Content = L.T("取消");
            EnrollVoiceprintButton.Visibility = Visibility.Visible;
            VoiceFocusCheck.IsEnabled = false;
            DeleteVoiceprintButton.IsEnabled = false;
            VoiceFocusStatusText.Text = appServices.VoiceFocus.HasPack ? "" : L.T("正在准备…");
            try
            {
                if (packMissing)
                {
                    await appServices.VoiceFocus.DownloadAsync(cancellation.Token);
                    // Turns a cancellation that arrived during or just after the download into the
                    // OperationCanceledException path, instead of continuing to record.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // A null key, meaning no signed-in account, also ends here quietly. The
                    // finally block refreshes the section.
                    if (identity == null
                        || identity != AccountKey.Of(appServices.Tokens.Get())
                        || !appServices.VoiceFocusOffered)
                    {
                        return;
                    }

                    // From here on, failures are reported as "not completed" rather than as a
                    // download failure.
                    packMissing = false;
                    // If a profile already exists once the pack is present, voice focus is simply
                    // switched on and no new recording is made.
                    if (appServices.VoiceFocusHasProfile)
                    {
                        appServices.VoiceFocusEnabled = true;
                        VoiceFocusStatusText.Text = "";
                        return;
                    }
                }

                VoiceFocusStatusText.Text = "";
                // Recording starts only after the user presses OK. Cancel or closing the box ends
                // the run with no message.
                if (MessageBox.Show(
                        L.T("声纹仅保存在本机。请连续说话 15 秒。"),
                        L.T("录入声纹"),
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information) != MessageBoxResult.OK)
                {
                    return;
                }

                EnrollPromptText.Text = L.T("按平时的距离读 15 秒") + "\n"
                    + L.T("今天出门时，我看见路边的小店已经开门了。我买了一杯热茶，在窗边坐了一会儿。等雨停了，我打算沿着河边走回家，顺路买点水果。");
                EnrollPromptText.Visibility = Visibility.Visible;
                // Hidden rather than collapsed so the layout does not jump. ShowLevel makes the
                // meter visible when the first level sample arrives.
                LevelMeterGrid.Visibility = Visibility.Hidden;
                // Progress<T> created on the UI thread posts its callbacks back to that thread, so
                // the handler can update controls directly.
                var progress = new Progress<(int Remaining, double Level)>(
                    sample =>
                    {
                        // Posted samples can still arrive after a cancel or a newer run. Those are
                        // ignored so they do not overwrite the status text.
                        if (!ReferenceEquals(voiceEnrollment, cancellation) || cancellation.IsCancellationRequested)
                        {
                            return;
                        }
                        // A Remaining value of 0 marks the end of recording, while the profile is
                        // still being saved.
                        if (sample.Remaining == 0)
                        {
                            LevelMeterGrid.Visibility = Visibility.Hidden;
                            VoiceFocusStatusText.Text = L.T("正在保存声纹…");
                            return;
                        }
                        ShowLevel(sample.Level);
                        VoiceFocusStatusText.Text = L.T("剩余 {0} 秒", sample.Remaining);
                    });
                await appServices.EnrollVoiceProfileAsync(progress, cancellation.Token);
                VoiceFocusStatusText.Text = "";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // The exception filter treats only our own cancellation as a silent cancel. Any
                // other OperationCanceledException falls through to the generic catch below.
                VoiceFocusStatusText.Text = "";
            }
            catch (VoiceEnrollmentQualityException quality)
            {
                // InsufficientSpeech asks the user to keep reading to the end. Otherwise the
                // recorded segments did not match each other.
                VoiceFocusStatusText.Text = quality.InsufficientSpeech
                    ? L.T("有一段没听清，请读到倒计时结束。")
                    : L.T("几段声音不一致，请在安静处独自朗读。");
            }
            catch
            {
                VoiceFocusStatusText.Text = packMissing ? L.T("模型下载失败，请重试") : L.T("声纹识别未完成");
            }
            finally
            {
                // Cleared before RefreshDictationSection so that the refresh re-enables the
                // checkbox and restores the "re-enroll" label.
                voiceEnrollment = null;
                EnrollPromptText.Visibility = Visibility.Collapsed;
                LevelMeterGrid.Visibility = Visibility.Collapsed;
                // Removing the bars makes ShowLevel build a fresh set on the next run.
                LevelMeterGrid.Children.Clear();
                DeleteVoiceprintButton.IsEnabled = true;
                RefreshDictationSection();
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Scrolling level meter with one bar per grid column. Each sample shifts every bar's height
    /// one place left and writes the newest level into the rightmost bar. The bars are created on
    /// first use.
    /// </summary>
    private void ShowLevel(double level)
    {
        if (LevelMeterGrid.Children.Count == 0)
        {
            for (var index = 0; index < LevelMeterGrid.Columns; index++)
            {
                var bar = new Border { Width = 3, Height = 2, CornerRadius = new(1.5), VerticalAlignment = VerticalAlignment.Center };
                // Each bar's background is bound to the status text's Foreground, so the bars
                // follow whatever color that text has.
                bar.SetBinding(Border.BackgroundProperty, new Binding("Foreground") { Source = VoiceFocusStatusText });
                LevelMeterGrid.Children.Add(bar);
            }
        }
        var bars = LevelMeterGrid.Children;
        // Copies each bar's height from its right-hand neighbour, so the oldest value drops off
        // the left edge.
        for (var index = 1; index < bars.Count; index++)
        {
            ((Border)bars[index - 1]).Height = ((Border)bars[index]).Height;
        }
        // Converts the linear level to decibels and maps −60…0 dB onto 0…1. For example, a level
        // of 0.1 gives −20 dB, (−20+60)/60 ≈ 0.67, and a height of 2+26×0.67 ≈ 19.3. A level of
        // 0.001 or less gives 2, a level of 1 or more gives 28, and zero or negative levels give
        // 0.
        var value = level > 0 ? Math.Clamp((20 * Math.Log10(level) + 60) / 60.0, 0, 1) : 0;
        ((Border)bars[^1]).Height = 2 + 26 * value;
        LevelMeterGrid.Visibility = Visibility.Visible;
    }

    private void RemoveVoicePrint(object sender, RoutedEventArgs e)
    {
        // Nothing is deleted unless the user confirms with OK.
        if (MessageBox.Show(
                L.T("删除后将关闭声纹识别。"),
                L.T("删除声纹"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        try
        {
            appServices.DeleteVoiceProfile();
            VoiceFocusStatusText.Text = "";
        }
        catch
        {
            // On failure the profile is left as it was and only the message changes. The refresh
            // below then shows whatever state the service reports.
            VoiceFocusStatusText.Text = L.T("删除失败，请重试");
        }
        RefreshDictationSection();
    }

    /// <summary>
    /// Returns whether a speech locale is installed when it finishes. If one is already installed,
    /// it only ensures that locale is ready. Otherwise it shows the preparing state, runs
    /// PrepareLocalSpeechAsync, and reports failure through speechPrepareFailed instead of
    /// throwing.
    /// </summary>
    private async Task<bool> DownloadSpeechModelAsync()
    {
        if (appServices.InstalledSpeechLocale != null)
        {
            appServices.EnsureLocalSpeechReady();
            return true;
        }
        isPreparingSpeech = true;
        speechPrepareFailed = false;
        // Refreshes before the await so the preparing text and disabled checkboxes appear
        // immediately.
        RefreshDictationSection();
        appServices.SpeechPacks.RetryNow();
        try
        {
            await appServices.PrepareLocalSpeechAsync();
            // Success is judged by whether a locale is now installed, not by the call completing.
            return appServices.InstalledSpeechLocale != null;
        }
        catch
        {
            speechPrepareFailed = true;
            return false;
        }
        finally
        {
            // The finally block always clears the preparing flag, whether preparation succeeded,
            // failed or threw.
            isPreparingSpeech = false;
            RefreshDictationSection();
        }
    }

    private async void ToggleLiveCaptions(object sender, RoutedEventArgs e)
    {
        // The setting is stored before the download and kept even if the download fails. Only the
        // subtitle shows the failure.
        appServices.LiveCaptionsEnabled = LiveCaptionsCheck.IsChecked == true;
        if (appServices.LiveCaptionsEnabled)
        {
            await DownloadSpeechModelAsync();
        }
    }

    private async void ToggleOfflineDictation(object sender, RoutedEventArgs e)
    {
        var wanted = OfflineDictationCheck.IsChecked == true;
        // The && short-circuits, so turning the setting off never downloads. Turning it on leaves
        // it off unless the model is now installed.
        appServices.OfflineDictationEnabled = wanted && await DownloadSpeechModelAsync();
        RefreshDictationSection();
    }

    /// <summary>
    /// Progress events for other languages are ignored. A null percent returns the rows to their
    /// normal subtitles through a full refresh.
    /// </summary>
    private void ShowTransferProgress(string[] cultureNames, int? percent, long bytes)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (!cultureNames.Contains(L.UiCultureName, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            if (percent == null)
            {
                RefreshDictationSection();
                return;
            }
            // The byte count is rounded up to whole MiB. For example, 12,345,678 bytes gives
            // (12,345,678 + 1,048,575) / 1,048,576 = 12 MiB. Both speech rows show the same text.
            var text = $"{L.T("正在准备…")} {percent}% · {(bytes + 1048575L) / 1048576L} MiB";
            LiveCaptionsSubtitle.Text = text;
            OfflineDictationSubtitle.Text = text;
        });
    }

    /// <summary>
    /// Recomputes which rows of the recognition, context and voiceprint panels are visible and
    /// enabled, from entitlements and service flags. It then rebuilds the shortcut rows and the
    /// entitlement-gated translation and app-context rows, so it serves as the section's single
    /// refresh point.
    /// </summary>
    private void RefreshDictationSection()
    {
        var entitlements = appServices.Entitlements.Current;
        var realtime = FeatureGate.IsOn(FeatureGate.Feature.LiveCaptions, entitlements);
        // The offline row also stays visible whenever offline dictation is already enabled, even
        // without the feature, so that it can still be switched off.
        var offline = FeatureGate.IsOn(FeatureGate.Feature.OfflineDictation, entitlements) || appServices.OfflineDictationEnabled;
        RecognitionPanel.Visibility = VisibilityHelpers.ToVisibility(realtime || offline);
        LiveCaptionsRow.Visibility = VisibilityHelpers.ToVisibility(realtime);
        OfflineDictationRow.Visibility = VisibilityHelpers.ToVisibility(offline);
        // The divider appears only when both rows are shown.
        LiveCaptionsDivider.Visibility = VisibilityHelpers.ToVisibility(realtime && offline);
        if (realtime || offline)
        {
            var offered = appServices.SpeechLanguageOffered;
            // The preparing text takes precedence over the failure text. If neither applies, each
            // row falls back to its own default subtitle.
            var speechText = isPreparingSpeech
                ? L.T("正在准备…")
                : speechPrepareFailed
                    ? L.T("模型下载失败，请重试")
                    : null;
            LiveCaptionsSubtitle.Text = speechText ?? L.T("边说边出个大概，别担心结果");
            LiveCaptionsCheck.IsChecked = appServices.LiveCaptionsEnabled;
            // Each checkbox stays usable when its language is offered, or when it is already on so
            // it can be turned off. It is disabled while preparation runs.
            LiveCaptionsCheck.IsEnabled = !isPreparingSpeech && (offered || appServices.LiveCaptionsEnabled);
            OfflineDictationCheck.IsChecked = appServices.OfflineDictationEnabled;
            OfflineDictationCheck.IsEnabled = !isPreparingSpeech && (offered || appServices.OfflineDictationEnabled);
            OfflineDictationSubtitle.Text = speechText ?? L.T("本机识别，原样输入");
        }

        var hintsAllowed = FeatureGate.IsOn(FeatureGate.Feature.T1PlusContext, entitlements);
        var voiceOffered = appServices.VoiceFocusOffered;
        ContextPanel.Visibility = VisibilityHelpers.ToVisibility(hintsAllowed || voiceOffered);
        ContextRow.Visibility = VisibilityHelpers.ToVisibility(hintsAllowed);
        VoiceprintPanel.Visibility = VisibilityHelpers.ToVisibility(voiceOffered);
        ContextDivider.Visibility = VisibilityHelpers.ToVisibility(hintsAllowed && voiceOffered);
        ContextHintsCheck.IsChecked = appServices.DictationHistoryHintsEnabled;
        if (voiceOffered)
        {
            var hasProfile = appServices.VoiceFocusHasProfile;
            // Disabled during enrollment, so the toggle cannot start a second run.
            VoiceFocusCheck.IsEnabled = voiceEnrollment == null;
            VoiceFocusCheck.IsChecked = hasProfile && appServices.VoiceFocusEnabled;
            DeleteVoiceprintButton.Visibility = VisibilityHelpers.ToVisibility(hasProfile && appServices.VoiceFocusEnabled);
            // The button is visible while enrolling, where it acts as cancel, or when an active
            // profile exists, where it re-enrolls.
            EnrollVoiceprintButton.Visibility = VisibilityHelpers.ToVisibility(voiceEnrollment != null || (hasProfile && appServices.VoiceFocusEnabled));
            if (voiceEnrollment == null)
            {
                // The label is replaced only when idle, so the "cancel" text set by
                // EnrollVoiceprint stays during a run.
                EnrollVoiceprintButton.Content = L.T("重新录入声纹");
            }
        }

        RebuildShortcutSection();
        var translationVisible = VisibilityHelpers.ToVisibility(SettingsPageState.ShowTranslationRow(appServices.Entitlements.Current));
        TranslationRow.Visibility = translationVisible;
        TranslationRowDivider.Visibility = translationVisible;
        var appContextVisible = VisibilityHelpers.ToVisibility(SettingsPageState.ShowAppContextRow(appServices.Entitlements.Current));
        AppContextRow.Visibility = appContextVisible;
        AppContextDivider.Visibility = appContextVisible;
        AppContextLockedBadge.Visibility = VisibilityHelpers.ToVisibility(SettingsPageState.AppContextRowLocked(appServices.Entitlements.Current));
        AppContextCheck.IsChecked = state.AppContextToggleChecked(appServices.Entitlements.Current);
    }

    private void SyncControls()
    {
        // The try/finally guarantees the flag is cleared even if a control update throws.
        // Otherwise, later user edits would be ignored.
        isSyncing = true;
        try
        {
            // IndexOf returns −1 when the stored target is not in the list, which leaves the combo
            // with no selection.
            TranslationCombo.SelectedIndex = SettingsPageState.AllTranslations.ToList().IndexOf(state.Translation);
            var uiLanguageIndex = SettingsPageState.UiLanguageOptions.ToList().IndexOf(state.UiLanguage);
            // An unknown UI language falls back to the first option rather than showing no
            // selection.
            UiLanguageCombo.SelectedIndex = uiLanguageIndex >= 0 ? uiLanguageIndex : 0;
            // Appearance is read from storage directly, not from state. Math.Max turns an
            // unmatched mode (−1) into the first entry.
            AppearanceCombo.SelectedIndex = Math.Max(
                0,
                AppearanceModes.All.ToList().IndexOf(
                    AppearanceModes.Parse(appServices.Preferences.Load().String("zendalin.windows.appearance", null))));
            UiLanguageSubtitle.Text = SettingsPageState.UiLanguageSubtitle(state.UiLanguage, L.SystemTags());
            var microphoneId = state.PreferredMicrophoneId;
            // If the stored microphone is no longer among the capture devices, the button is
            // titled as if none were chosen. The stored id itself is left unchanged.
            if (!AudioDeviceSelection.IsAvailable(WaveInAudioCapture.EnumerateDeviceNames(), microphoneId))
            {
                microphoneId = null;
            }

            MicrophoneButton.Content = SettingsPageState.MicrophoneButtonTitle(microphoneId, defaultMicrophoneName);
            MicrophoneButton.ToolTip = MicrophoneButton.Content;
            CjkLatinSpaceCheck.IsChecked = state.DictationCjkLatinSpace;
            JoinerCheck.IsChecked = state.DictationJoiner;
            NoPunctuationCheck.IsChecked = state.DictationNoPunctuation;
            JoinerRow.IsEnabled = state.IsDictationJoinerEditable;
            InteractionSoundsCheck.IsChecked = state.InteractionSounds;
            MuteWhileDictatingCheck.IsChecked = state.MuteWhileDictating;
            LocationCheck.IsChecked = state.LocationEnabled;
            AppContextCheck.IsChecked = state.AppContextToggleChecked(appServices.Entitlements.Current);
            LocalBackendCheck.IsChecked = state.UseLocalBackend;
            LocalBackendUrlBox.Text = state.LocalBackendUrl ?? "";
        }
        finally
        {
            isSyncing = false;
        }
    }

    /// <summary>
    /// Hands the old and new snapshots to WithChangesFrom on the currently stored preferences
    /// inside Update. The merged result becomes the new state. The translation target and capture
    /// device are re-applied after state is replaced, since both read from it.
    /// </summary>
    private void AdoptSettingsPageState(SettingsPageState snapshot)
    {
        var before = state.Preferences;
        var merged = appServices.Preferences.Update(
            current => current.WithChangesFrom(
                before,
                snapshot.Preferences));
        state = new SettingsPageState(merged);
        appServices.ReloadTranslationTarget();
        ApplyMicrophoneToCaptureService();
        SyncControls();
    }

    /// <summary>
    /// Service events may arrive off the UI thread, so the reload is posted to the Dispatcher. Any
    /// exception thrown while posting is ignored.
    /// </summary>
    private void RequestReload()
    {
        try
        {
            Dispatcher.InvokeAsync(() =>
            {
                state = new SettingsPageState(appServices.Preferences.Load());
                SyncControls();
            });
        }
        catch (Exception)
        {
        }
    }

    private void RequestRefreshDictationSection()
    {
        // Posted because entitlement changes can be raised off the UI thread.
        Dispatcher.InvokeAsync(RefreshDictationSection);
    }

    private void ApplyMicrophoneToCaptureService()
    {
        // The capture service and the voice-audio service always receive the same device name.
        appServices.Capture.PreferredDeviceName = state.PreferredMicrophoneId;
        appServices.VoiceAudio.PreferredDeviceName = state.PreferredMicrophoneId;
    }

    private void HandleAppearanceModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means no selection, which would be out of range for
        // AppearanceModes.All.
        if (isSyncing || AppearanceCombo.SelectedIndex < 0)
        {
            return;
        }
        var mode = AppearanceModes.All[AppearanceCombo.SelectedIndex];
        // Stored under its own key and applied at once through ThemeManager, without going through
        // state.
        appServices.Preferences.Update(current => current.With("zendalin.windows.appearance", AppearanceModes.StorageValue(mode)));
        ThemeManager.Apply(mode);
    }

    private void HandleUiLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isSyncing)
        {
            return;
        }
        var index = UiLanguageCombo.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        AdoptSettingsPageState(state.WithUiLanguage(SettingsPageState.UiLanguageOptions[index]));
        // Runs after the new state is adopted, so local speech is prepared for the newly chosen
        // language.
        appServices.EnsureLocalSpeechReady();
    }

    private void HandleTranslationTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isSyncing)
        {
            return;
        }
        var index = TranslationCombo.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        AdoptSettingsPageState(state.WithTranslation(SettingsPageState.AllTranslations[index]));
    }

    private void RefreshMicrophoneName()
    {
        // The device inventory is read on the thread pool. A null result becomes an empty name.
        // The continuation runs on the synchronization context captured here, so this method must
        // be called on the UI thread.
        Task.Run(() => WindowsMicrophoneInventory.Read(AudioDeviceSelection.SystemDefaultIndex, "")?.UsedName ?? "")
            .ContinueWith(
                t => ApplyMicrophoneName(t.Result),
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ChoosePreferredMicrophone(object sender, RoutedEventArgs e)
    {
        // Device names are trimmed, blank names dropped and duplicates removed, so the picker
        // lists each device once.
        var microphones = WaveInAudioCapture.EnumerateDeviceNames()
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct()
            .ToList();
        var selected = (state.PreferredMicrophoneId ?? "").Trim();
        // A stored device that is not currently present opens the picker with an empty initial
        // selection.
        var initial = microphones.Contains(selected) ? selected : "";
        var window = MicrophonePickerDialog.Create(
            Window.GetWindow(this),
            microphones,
            defaultMicrophoneName,
            initial,
            id => ApplyPreferredMicrophone(id));
        window.ShowDialog();
        // The default device may have changed while the dialog was open, so its name is looked up
        // again.
        RefreshMicrophoneName();
    }

    private void ToggleInteractionSounds(object sender, RoutedEventArgs e)
    {
        ToggleSetting(sender, "zendalin.windows.interactionSounds");
    }

    private void ToggleDictationCjkLatinSpace(object sender, RoutedEventArgs e)
    {
        ToggleSetting(sender, "zendalin.windows.dictationCjkLatinSpace");
    }

    private void ToggleDictationJoiner(object sender, RoutedEventArgs e)
    {
        ToggleSetting(sender, "zendalin.windows.dictationJoiner");
    }

    private void ToggleDictationNoPunctuation(object sender, RoutedEventArgs e)
    {
        ToggleSetting(sender, "zendalin.windows.dictationNoPunctuation");
    }

    private void ToggleMuteWhileDictating(object sender, RoutedEventArgs e)
    {
        ToggleSetting(sender, "zendalin.windows.muteWhileDictating");
    }

    private async void ToggleLocationEnabled(object sender, RoutedEventArgs e)
    {
        if (isSyncing)
        {
            return;
        }
        // The attempt number is captured before the await. For example, if the user checks
        // (attempt 1) and then unchecks (attempt 2) before the first call returns, attempt 1's
        // result is discarded.
        var attempt = ++locationAttempt;
        var wanted = LocationCheck.IsChecked == true;
        try
        {
            var granted = await appServices.SetLocationEnabledAsync(wanted);
            if (attempt != locationAttempt)
            {
                return;
            }
            // The box reflects what was actually granted. If the user asked for location and was
            // refused, the Windows location privacy settings are opened through the shell.
            LocationCheck.IsChecked = granted;
            if (wanted && !granted)
            {
                Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true });
            }
        }
        catch (Exception error)
        {
            OpenErrorText.Text = PageErrors.Describe(error, L.T("打开失败："));
        }
    }

    private void ToggleAppContextEnabled(object sender, RoutedEventArgs e)
    {
        // For any gate other than On, the box is forced back off. The upgrade dialog appears only
        // when the gate is Locked and the user had just checked the box.
        var gate = SettingsPageState.AppContextGate(appServices.Entitlements.Current);
        if (gate != FeatureGate.State.On)
        {
            var wasChecked = AppContextCheck.IsChecked == true;
            AppContextCheck.IsChecked = false;
            if (wasChecked && gate == FeatureGate.State.Locked)
            {
                UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.ProFeature).ShowDialog();
            }

            return;
        }
        ToggleSetting(sender, "zendalin.windows.appContextEnabled");
    }

    private void ToggleUseLocalBackend(object sender, RoutedEventArgs e)
    {
        ToggleSetting(sender, "zendalin.debug.useLocalBackend");
    }

    private void ToggleSetting(object sender, string key)
    {
        // The sender is cast to CheckBox, so every handler routed here must be wired to a
        // CheckBox.
        AdoptSettingsPageState(state.WithBool(key, ((CheckBox)sender).IsChecked == true));
    }

    private void SaveLocalBackendUrl(object sender, RoutedEventArgs e)
    {
        // The box's raw text is stored as typed, with no trimming or validation here.
        AdoptSettingsPageState(state.WithString("zendalin.debug.localBackendUrl", LocalBackendUrlBox.Text));
    }

    private void OpenDiagnostics(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Diagnostics);
    }

    private void OpenSubmitFeedback(object sender, RoutedEventArgs e)
    {
        string? message;
        // Depending on entitlement, feedback opens either an in-app form or a copy-and-open link.
        // A cancelled form hides the status line.
        if (SettingsPageState.FeedbackOpensForm(appServices.Entitlements.Current))
        {
            var submitted = FeedbackDialog.Create(appServices, Window.GetWindow(this), null).ShowDialog() == true;
            message = submitted ? L.T("已收到，谢谢你的反馈") : null;
        }
        else
        {
            var copied = FeedbackDialog.CopyAndOpenFeedbackLink(appServices);
            message = copied ? L.T("已复制版本信息，反馈时粘贴一下更方便") : L.T("打开失败，请稍后再试");
        }

        FeedbackStatusText.Text = message ?? "";
        FeedbackStatusText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenAboutWebsite(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = SettingsPageState.AboutWebsiteUrl,
                UseShellExecute = true,
            });
        }
        catch (Exception error)
        {
            OpenErrorText.Text = PageErrors.Describe(error, L.T("打开失败："));
        }
    }

    /// <summary>
    /// Any capture already running at the service is cancelled first. The callback is posted to the
    /// UI thread and completes only if captureGeneration has not moved on, so a cancel or a newer
    /// capture makes it a no-op.
    /// </summary>
    private void BeginShortcutCapture(HotkeyAction action, int? slot)
    {
        if (capturingAction != null)
        {
            appServices.Hotkeys.CancelShortcutCapture();
        }
        shortcutMessages.Clear();
        capturingAction = action;
        captureSlot = slot;
        var captureToken = ++captureGeneration;
        appServices.Hotkeys.BeginShortcutCapture(
            shortcut => Dispatcher.InvokeAsync(
                () =>
                {
                    if (captureToken == captureGeneration)
                    {
                        FinishShortcutCapture(action, shortcut);
                    }
                }));
        RebuildShortcutSection();
    }

    private void FinishShortcutCapture(HotkeyAction action, KeyboardShortcut shortcut)
    {
        // Guards against a callback arriving after capturingAction has been cleared or changed.
        if (capturingAction != action)
        {
            return;
        }

        capturingAction = null;
        ApplyShortcutStatus(action, CommitShortcutCapture(action, shortcut));
        RebuildShortcutSection();
    }

    /// <summary>
    /// Returns the row's status text: null for no message or for a discarded null shortcut,
    /// validation text, a "taken by" text, or, after saving, any caution for the shortcut. Nothing
    /// is saved unless it passes validation and no other action owns it.
    /// </summary>
    private string? CommitShortcutCapture(HotkeyAction action, KeyboardShortcut? shortcut)
    {
        if (shortcut == null)
        {
            return null;
        }

        ShortcutProblem problem = shortcut.Validate();
        if (problem != ShortcutProblem.None)
        {
            return SettingsPageState.ShortcutProblemText(problem, shortcut);
        }

        // Bindings are re-read so that the conflict check sees changes made outside this page.
        bindings = appServices.Bindings();
        var handledBy = ShortcutConflicts.Owner(
            shortcut,
            action,
            bindings,
            appServices.DictateGesture(),
            appServices.CurrentDictateShortcut());
        // When Dictate uses custom shortcuts, a new shortcut for any other action that overlaps
        // one of them is also reported as taken by Dictate.
        if (action != HotkeyAction.Dictate
            && appServices.DictateGesture() == DictateGesture.Custom
            && appServices.CustomDictateShortcuts().Any(value => value.Overlaps(shortcut)))
        {
            handledBy = HotkeyAction.Dictate;
        }

        if (handledBy is HotkeyAction owner)
        {
            return SettingsPageState.ShortcutTakenText(SettingsPageState.ActionTitle(owner));
        }

        if (action == HotkeyAction.Dictate)
        {
            // Outside Custom mode the list starts empty, so the captured shortcut becomes the only
            // custom dictate shortcut.
            var shortcuts = appServices.DictateGesture() == DictateGesture.Custom
                ? appServices.CustomDictateShortcuts().ToList()
                : new List<KeyboardShortcut>();
            // A slot within range replaces that entry, and otherwise the shortcut is appended. For
            // example, with [A, B], slot 1 replaces B, while slot 2 or null gives [A, B, new].
            if (captureSlot is int slot && slot < shortcuts.Count)
            {
                shortcuts[slot] = shortcut;
            }
            else
            {
                shortcuts.Add(shortcut);
            }

            appServices.SetCustomDictateShortcuts(shortcuts);
        }
        else
        {
            var shortcuts = bindings.For(action).ToList();
            if (captureSlot is int slot && slot < shortcuts.Count)
            {
                shortcuts[slot] = shortcut;
            }
            else
            {
                shortcuts.Add(shortcut);
            }

            var next = bindings.WithBindings(action, shortcuts);
            // A null result from WithBindings saves nothing and shows no message.
            if (next == null)
            {
                return null;
            }

            SaveBindings(next);
        }

        return SettingsPageState.ShortcutCaution(shortcut);
    }

    private void CancelShortcutCapture()
    {
        appServices.Hotkeys.CancelShortcutCapture();
        // Bumping the generation turns any capture callback still queued into a no-op.
        captureGeneration++;
        capturingAction = null;
        RebuildShortcutSection();
    }

    private void ApplyShortcutStatus(HotkeyAction action, string? message)
    {
        // A null or empty message removes the row's entry instead of storing a blank one.
        if (string.IsNullOrEmpty(message))
        {
            shortcutMessages.Remove(action);
        }
        else
        {
            shortcutMessages[action] = message;
        }
    }

    private void ToggleLaunchAtLogin(object sender, RoutedEventArgs e)
    {
        var enabled = LaunchAtLoginCheck.IsChecked == true;
        // The box shows the value SetEnabled returns, so a registration that did not take effect
        // turns the box back off.
        LaunchAtLoginCheck.IsChecked = appServices.Startup.SetEnabled(enabled);
    }

    private async void CheckForUpdate(object sender, RoutedEventArgs e)
    {
        // Once an update is known, the button opens the update dialog instead of checking again.
        var latest = availableUpdate?.LatestVersion;
        if (latest != null)
        {
            (Application.Current as App)?.ShowUpdateDialog(latest, availableUpdate!.Notes);
            return;
        }
        // The button stays disabled until the check finishes, so checks cannot overlap. It is
        // re-enabled in the finally block.
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateStatusText.Text = SettingsPageState.CheckUpdateCheckingText;
        try
        {
            UpdateAvailability result = await appServices.CheckForUpdateAsync(CancellationToken.None);
            if (result.HasUpdate)
            {
                availableUpdate = result;
                CheckUpdateStatusText.Text = SettingsPageState.CheckUpdateAvailableText(result.LatestVersion);
                CheckUpdateButton.Content = SettingsPageState.CheckUpdateDownloadButtonTitle;
            }
            else
            {
                CheckUpdateStatusText.Text = SettingsPageState.CheckUpdateUpToDateText;
            }
        }
        catch (Exception failure)
        {
            CheckUpdateStatusText.Text = PageErrors.Describe(failure, L.T("检查失败："));
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The Dictate row always comes first and is built from the gesture and its custom shortcuts.
    /// The other rows come from ShortcutRows with their Pro-badge flags. ItemsSource is replaced
    /// with a new list each time, so the rows always reflect the current capture state and
    /// messages.
    /// </summary>
    private void RebuildShortcutSection()
    {
        DictateGesture gesture = appServices.DictateGesture();
        IReadOnlyList<KeyboardShortcut> customShortcuts = appServices.CustomDictateShortcuts();
        var rows = new List<ShortcutRow>
        {
            MakeRow(HotkeyAction.Dictate, SettingsPageState.DictateKeycapGroups(gesture, customShortcuts), gesture == DictateGesture.Custom ? customShortcuts.FirstOrDefault() : null, false),
        };
        foreach ((HotkeyAction action, bool showsProBadge) in SettingsPageState.ShortcutRows(appServices.Entitlements.Current))
        {
            IReadOnlyList<KeyboardShortcut> shortcuts = bindings.For(action);
            rows.Add(MakeRow(action, [.. shortcuts.Select(shortcut => shortcut.KeycapLabels)], shortcuts.FirstOrDefault(), showsProBadge));
        }

        ShortcutList.ItemsSource = rows;

        // The local function reads gesture, capturingAction and shortcutMessages at the time the
        // section is rebuilt.
        ShortcutRow MakeRow(
            HotkeyAction action,
            IReadOnlyList<IReadOnlyList<string>> keycapGroups,
            KeyboardShortcut? first,
            bool showsProBadge) =>
            new(
                action,
                SettingsPageState.ActionTitle(action),
                SettingsPageState.ShortcutRowSubtitleFor(action, gesture, first),
                keycapGroups,
                capturingAction == action,
                shortcutMessages.GetValueOrDefault(action),
                showsProBadge,
                action == HotkeyAction.Dictate);
    }

    private void BeginShortcutCapture(object sender, RoutedEventArgs e)
    {
        // The row travels in the button's Tag. Anything else there makes the click do nothing.
        if (((FrameworkElement)sender).Tag is not ShortcutRow row)
        {
            return;
        }

        // Clicking the row that is already capturing cancels the capture instead of restarting it.
        if (capturingAction == row.Action)
        {
            CancelShortcutCapture();
            return;
        }

        // An empty row appends, with a null slot. Otherwise the first shortcut is replaced.
        BeginShortcutCapture(
            row.Action,
            row.IsEmpty ? null : 0);
    }

    private void ShowShortcutMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not ShortcutRow row)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = element };
        // Items come from BuildRowMenu, so the menu reflects bindings at the moment it is opened.
        foreach (var item in BuildRowMenu(row.Action))
        {
            menu.Items.Add(item);
        }

        ActionMenus.Open(menu);
    }

    internal IReadOnlyList<MenuItem> BuildRowMenu(HotkeyAction action)
    {
        var items = new List<MenuItem>();
        items.AddRange(action == HotkeyAction.Dictate ? DictateMenuItems() : ShortcutMenuItems(action));
        return [.. items];
    }

    /// <summary>
    /// This is an iterator, so gesture and shortcuts are read when the menu is enumerated. For
    /// example, with Custom [A, B] it yields change, add another, switch to double-tap, restore
    /// default, then one delete for A and one for B.
    /// </summary>
    private IEnumerable<MenuItem> DictateMenuItems()
    {
        DictateGesture gesture = appServices.DictateGesture();
        IReadOnlyList<KeyboardShortcut> customShortcuts = gesture == DictateGesture.Custom
            ? appServices.CustomDictateShortcuts()
            : Array.Empty<KeyboardShortcut>();

        // When Dictate is disabled, the only capture option is setting a new shortcut, with a null
        // slot so it is appended.
        if (gesture == DictateGesture.Disabled)
        {
            yield return ActionMenus.Item(L.T("设置快捷键"), KeyboardGlyph, () => BeginShortcutCapture(HotkeyAction.Dictate, null), false, true);
        }
        else
        {
            yield return ActionMenus.Item(L.T("更改快捷键"), "\uE70F", () => BeginShortcutCapture(HotkeyAction.Dictate, 0), false, true);
            if (gesture == DictateGesture.Custom)
            {
                yield return ActionMenus.Item(L.T("添加另一个"), "\uE710", () => BeginShortcutCapture(HotkeyAction.Dictate, null), false, true);
            }
        }

        if (gesture != DictateGesture.DoubleTapCtrl)
        {
            yield return ActionMenus.Item(SettingsPageState.DictateSwitchToDoubleTapTitle, SwitchGlyph, () => SwitchDictateGesture(DictateGesture.DoubleTapCtrl), false, true);
        }

        if (gesture != DictateGesture.CtrlWin)
        {
            yield return ActionMenus.Item(L.T("恢复默认"), RestoreGlyph, () => SwitchDictateGesture(DictateGesture.CtrlWin), false, true);
        }

        // With more than one custom shortcut, each one gets its own delete item that saves the
        // others. With one or none, any enabled gesture gets a single delete that clears the
        // custom list.
        if (customShortcuts.Count > 1)
        {
            foreach (var shortcut in customShortcuts)
            {
                // Each delete lambda captures its own shortcut from the loop and filters it out of
                // the list read when the menu was built.
                yield return ActionMenus.Item(L.T("删除「{0}」", shortcut.DisplayText), "\uE74D", () => SaveCustomDictateShortcuts(customShortcuts.Where(value => value != shortcut)), true, true);
            }
        }
        else if (gesture != DictateGesture.Disabled)
        {
            yield return ActionMenus.Item(L.T("删除"), "\uE74D", () => SaveCustomDictateShortcuts(Array.Empty<KeyboardShortcut>()), true, true);
        }
    }

    private IEnumerable<MenuItem> ShortcutMenuItems(HotkeyAction action)
    {
        // Read once when enumeration begins. The delete lambdas filter this captured list.
        var shortcuts = appServices.Bindings().For(action);

        // An action with no shortcut offers only "set", with a null slot. An action with shortcuts
        // can replace the first one or append another.
        if (shortcuts.Count == 0)
        {
            yield return ActionMenus.Item(L.T("设置快捷键"), KeyboardGlyph, () => BeginShortcutCapture(action, null), false, true);
        }
        else
        {
            yield return ActionMenus.Item(L.T("更改快捷键"), "\uE70F", () => BeginShortcutCapture(action, 0), false, true);
            yield return ActionMenus.Item(L.T("添加另一个"), "\uE710", () => BeginShortcutCapture(action, null), false, true);
        }

        // Restore is offered only when the current binding differs from the default.
        if (!SettingsPageState.IsUsingDefaultShortcut(action, appServices.Bindings()))
        {
            yield return ActionMenus.Item(L.T("恢复默认"), RestoreGlyph, () => RestoreShortcutDefault(action), false, true);
        }

        // A single shortcut gets one plain delete and nothing more. With two or more, each gets
        // its own delete item. With none, the loop below yields nothing.
        if (shortcuts.Count == 1)
        {
            yield return ActionMenus.Item(L.T("删除"), "\uE74D", () => SaveBindings(action, Array.Empty<KeyboardShortcut>()), true, true);
            yield break;
        }

        foreach (var shortcut in shortcuts)
        {
            yield return ActionMenus.Item(L.T("删除「{0}」", shortcut.DisplayText), "\uE74D", () => SaveBindings(action, shortcuts.Where(value => value != shortcut)), true, true);
        }
    }

    private void SwitchDictateGesture(DictateGesture gesture)
    {
        if (capturingAction != null)
        {
            CancelShortcutCapture();
        }
        shortcutMessages.Clear();
        // The switch is refused if another action's binding already owns the gesture. The reason
        // is shown on the Dictate row and the gesture stays as it was.
        HotkeyAction? owner = ShortcutConflicts.GestureOwner(gesture, null, appServices.Bindings());
        if (owner is HotkeyAction action)
        {
            ApplyShortcutStatus(HotkeyAction.Dictate, SettingsPageState.DictateGestureBlockedText(gesture, action));
        }
        else
        {
            appServices.SetDictateGesture(gesture);
        }

        RebuildShortcutSection();
    }

    private void SaveCustomDictateShortcuts(IEnumerable<KeyboardShortcut> shortcuts)
    {
        if (capturingAction != null)
        {
            CancelShortcutCapture();
        }
        shortcutMessages.Clear();
        appServices.SetCustomDictateShortcuts(shortcuts);
        RebuildShortcutSection();
    }

    private void SaveBindings(HotkeyAction action, IEnumerable<KeyboardShortcut> shortcuts)
    {
        if (capturingAction != null)
        {
            CancelShortcutCapture();
        }
        shortcutMessages.Clear();
        // If WithBindings returns null, nothing is saved and the section is only rebuilt.
        var updated = appServices.Bindings().WithBindings(action, shortcuts);
        if (updated != null)
        {
            SaveBindings(updated);
        }
        else
        {
            RebuildShortcutSection();
        }
    }

    private void RestoreShortcutDefault(HotkeyAction action)
    {
        if (capturingAction != null)
        {
            CancelShortcutCapture();
        }
        shortcutMessages.Clear();
        var current = appServices.Bindings();
        // If restoring the default would conflict, the problem text is shown on the row and the
        // bindings are left alone. Otherwise the action gets exactly its single default shortcut.
        string? problem = SettingsPageState.RestoreDefaultProblem(
            action,
            current,
            appServices.DictateGesture(),
            appServices.CurrentDictateShortcut());
        if (problem != null)
        {
            ApplyShortcutStatus(action, problem);
            RebuildShortcutSection();
        }
        else
        {
            SaveBindings(
                action,
                [HotkeyBindings.Defaults[action]]);
        }
    }

    private void SaveBindings(HotkeyBindings updated)
    {
        // The local copy is updated before the service, so the rebuild that follows reads the new
        // bindings.
        bindings = updated;
        appServices.SetBindings(updated);
        RebuildShortcutSection();
    }

    private void ApplyMicrophoneName(string name)
    {
        defaultMicrophoneName = name;
        // Syncs again so the microphone button title uses the newly found default name.
        SyncControls();
    }

    private void ApplyPreferredMicrophone(string? id)
    {
        // A null id from the picker is stored as is through WithString.
        AdoptSettingsPageState(state.WithString("zendalin.windows.preferredMicrophoneId", id));
    }
}
