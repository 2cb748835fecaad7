/*
 * Code-behind for a WPF settings page that shows preference rows, shortcut rows and about/update
 * rows, and writes the user's edits back through the app services. Row titles come from
 * SettingsPageState. Current values are pushed into the controls by RenderLanguage while _updating
 * is set, so the change handlers skip those writes. User edits build a new SettingsPageState and
 * go through ApplyState, which stores only the differences and then re-renders from the returned
 * snapshot. Shortcut recording uses a generation counter so late capture callbacks are dropped.
 * Per-action problem texts appear on the shortcut rows, which RenderRows rebuilds after every
 * change.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zendalin.App.Controls;
using Zendalin.App.Theme;
using Zendalin.Core.Input;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Preferences;
using Zendalin.Core.Update;
using Zendalin.Platform;

namespace Zendalin.App.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Passed to ShowDebugGroup in the constructor to decide whether the debug section and its
    /// border are visible.
    /// </summary>
    private const bool IsDebugBuild = false;
    /// <summary>
    /// Icon glyph strings shared by the row menus: the record glyph for the set-shortcut item, the
    /// switch glyph for double tap, and the restore glyph for restore-default items.
    /// </summary>
    private const string RecordGlyph = "\uE765";
    private const string SwitchGlyph = "\uE8AB";
    private const string RestoreGlyph = "\uE7A7";

    private readonly AppServices _services;
    /// <summary>
    /// True only while RenderLanguage assigns control values; handlers that check it return early
    /// instead of writing those same values back to preferences.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Incremented on each location toggle so that only the newest async result updates the
    /// checkbox.
    /// </summary>
    private int _locationGeneration;
    /// <summary>
    /// The action whose row is recording right now, or null; RenderRows marks that row as
    /// recording.
    /// </summary>
    private HotkeyAction? _recordingAction;
    /// <summary>
    /// Bumped by every begin and cancel; a capture callback runs only if the generation it captured
    /// still matches.
    /// </summary>
    private int _captureGeneration;
    /// <summary>
    /// Set once a check finds an update, so the next click opens the update dialog instead of
    /// checking again.
    /// </summary>
    private UpdateAvailability? _pendingUpdate;
    /// <summary>
    /// Wraps an empty snapshot until the constructor loads the stored preferences.
    /// </summary>
    private SettingsPageState _state = new(PreferenceSnapshot.Empty);
    /// <summary>
    /// Index of the shortcut to replace in the action's list; null means the recorded shortcut is
    /// appended.
    /// </summary>
    private int? _captureSlot = 0;
    /// <summary>
    /// One message per action, shown on that action's row; cleared when a capture starts and before
    /// each menu edit.
    /// </summary>
    private readonly Dictionary<HotkeyAction, string> _problems = new();
    /// <summary>
    /// Local copy of the hotkey bindings; re-read from services before conflict checks and replaced
    /// by ApplyBindings.
    /// </summary>
    private HotkeyBindings _bindings = HotkeyBindings.Default;

    /// <summary>
    /// Parameterless form uses the shared services, so the page can be created from markup.
    /// </summary>
    public SettingsPage() : this(AppServices.Shared) { }

    /// <summary>
    /// Labels are set and combos are filled before the stored state is loaded, so the SelectedIndex
    /// lookups in RenderLanguage find their items.
    /// </summary>
    internal SettingsPage(AppServices services)
    {
        _services = services;
        InitializeComponent();
        managementPage.PageTitle = SettingsPageState.Title;
        shortcutSectionLabel.Text = SettingsPageState.ShortcutSectionTitle;
        languageSectionLabel.Text = SettingsPageState.LanguageSectionTitle;
        dictationSectionLabel.Text = SettingsPageState.DictationSectionTitle;
        audioSectionLabel.Text = SettingsPageState.AudioSectionTitle;
        contextSectionLabel.Text = SettingsPageState.ContextSectionTitle;
        // Cancelling on unload bumps the capture generation, so a shortcut recorded afterwards is
        // not applied by this page.
        Unloaded += (_, _) => CancelShortcutCapture();
        Loaded += OnPageLoaded;
        Unloaded += OnOptionsUnloaded;
        Unloaded += OnMicUnloaded;
        Unloaded += OnAdoptUnloaded;
        debugSectionLabel.Text = SettingsPageState.DebugSectionTitle;
        // The debug border and its label always share one visibility.
        debugBorder.Visibility = debugSectionLabel.Visibility = SettingsPageState.ShowDebugGroup(IsDebugBuild).ToVisibility();
        aboutSectionLabel.Text = SettingsPageState.AboutSectionTitle;
        translationRowLabel.Text = SettingsPageState.TranslationRowTitle;
        uiLanguageRowLabel.Text = SettingsPageState.UiLanguageRowTitle;
        cjkLatinSpaceLabel.Text = SettingsPageState.DictationCjkLatinSpaceRowTitle;
        joinerLabel.Text = SettingsPageState.DictationJoinerRowTitle;
        noPunctuationLabel.Text = SettingsPageState.DictationNoPunctuationRowTitle;
        microphoneLabel.Text = SettingsPageState.MicrophoneRowTitle;
        interactionSoundsLabel.Text = SettingsPageState.InteractionSoundsRowTitle;
        muteWhileDictatingLabel.Text = SettingsPageState.MuteWhileDictatingRowTitle;
        locationLabel.Text = SettingsPageState.LocationRowTitle;
        appContextLabel.Text = SettingsPageState.AppContextRowTitle;
        proBadge.Text = "Pro";
        clipboardLabel.Text = SettingsPageState.ClipboardRowTitle;
        clipboardSubtitle.Text = SettingsPageState.ClipboardRowSubtitle;
        useLocalBackendLabel.Text = SettingsPageState.UseLocalBackendRowTitle;
        localBackendUrlLabel.Text = SettingsPageState.LocalBackendUrlRowTitle;
        debugSectionFooter.Text = SettingsPageState.DebugSectionFooter;
        appNameLabel.Text = "Zendalin";
        versionLabel.Text = Localizer.T("版本 {0}", AppBuildInfo.Marketing);
        diagnosticsLabel.Text = Localizer.T("诊断");
        diagnosticsSubtitle.Text = Localizer.T("自检各项机制,排查问题时用");
        diagnosticsButton.Content = Localizer.T("打开");
        websiteLabel.Text = SettingsPageState.AboutWebsiteRowTitle;
        websiteValueLabel.Text = SettingsPageState.AboutWebsiteRowValue;
        websiteButton.Content = SettingsPageState.AboutWebsiteButtonTitle;
        feedbackLabel.Text = SettingsPageState.FeedbackRowTitle;
        feedbackButton.Content = SettingsPageState.FeedbackButtonTitle;
        // The first RenderRows runs here, before the stored preferences are loaded; rows are
        // rendered again later by RenderEntitlementDependentRows.
        _bindings = services.Bindings();
        RenderRows();
        appBehaviorSectionLabel.Text = SettingsPageState.AppBehaviorSectionTitle;
        launchAtLoginLabel.Text = SettingsPageState.LaunchAtLoginRowTitle;
        launchAtLoginSubtitle.Text = SettingsPageState.LaunchAtLoginRowSubtitle;
        // At this point _state still wraps the empty snapshot from the field initializer.
        launchAtLoginBorder.Visibility = appBehaviorSectionLabel.Visibility = _state.ShowLaunchAtLoginRow.ToVisibility();
        // The checkbox reflects what the startup service reports, not a stored preference.
        launchAtLoginCheck.IsChecked = services.Startup.IsEnabled();
        checkUpdateLabel.Text = SettingsPageState.CheckUpdateRowTitle;
        checkUpdateButton.Content = SettingsPageState.CheckUpdateButtonTitle;
        checkUpdateStatusLabel.Text = "";
        checkUpdateBorder.Visibility = checkUpdateRow.Visibility = _state.ShowCheckUpdateRow.ToVisibility();
        // Each subtitle combines its base text with an "applied" flag taken from _state, which is
        // still the empty-snapshot state here.
        translationSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.TranslationRowSubtitle, _state.IsTranslationApplied);
        cjkLatinSpaceSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.DictationCjkLatinSpaceRowSubtitle, _state.IsDictationFormatApplied);
        joinerSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.DictationJoinerRowSubtitle, _state.IsDictationFormatApplied);
        noPunctuationSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.DictationNoPunctuationRowSubtitle, _state.IsDictationFormatApplied);
        microphoneSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.MicrophoneRowSubtitle, _state.IsMicrophoneApplied);
        interactionSoundsSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.InteractionSoundsRowSubtitle, _state.IsInteractionSoundsApplied);
        muteWhileDictatingSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.MuteWhileDictatingRowSubtitle, _state.IsMuteWhileDictatingApplied);
        locationSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.LocationRowSubtitle, _state.IsLocationApplied);
        appContextSubtitle.Text = SettingsPageState.RowSubtitle(SettingsPageState.AppContextRowSubtitle, _state.IsAppContextApplied);

        // Each combo is filled in the same order as its option list, so the handlers map
        // SelectedIndex straight back into that list.
        foreach (var option in SettingsPageState.UiLanguageOptions)
        {
            uiLanguageCombo.Items.Add(SettingsPageState.UiLanguageDisplayName(option));
        }
        foreach (var mode in AppearanceModes.All)
        {
            appearanceCombo.Items.Add(AppearanceModes.Title(mode));
        }
        appearanceLabel.Text = SettingsPageState.AppearanceRowTitle;
        appearanceSubtitle.Text = SettingsPageState.AppearanceRowSubtitle;
        foreach (var target in SettingsPageState.AllTranslations)
        {
            translationCombo.Items.Add(SettingsPageState.DisplayName(target));
        }

        // Index 0 is the automatic entry and the device names follow; OnMicrophoneChanged stores
        // "" for index 0 and the device name for any other index.
        microphoneCombo.Items.Add(SettingsPageState.MicrophoneAutomaticTitle);
        foreach (var name in WaveInAudioCapture.EnumerateDeviceNames())
        {
            microphoneCombo.Items.Add(name);
        }

        // Loads the real preferences, then renders the language rows and the entitlement-dependent
        // rows from them.
        _state = new(services.Preferences.Load());
        _bindings = services.Bindings();
        RenderLanguage();
        RenderEntitlementDependentRows();
        services.Entitlements.Changed += OnEntitlementsChanged;
    }

    /// <summary>
    /// Copies _state into the controls; the finally block clears _updating even if an assignment
    /// throws.
    /// </summary>
    private void RenderLanguage()
    {
        _updating = true;
        try
        {
            // IndexOf gives -1 when the stored target is not listed, which clears the selection;
            // the handler ignores negative indexes.
            translationCombo.SelectedIndex = SettingsPageState.AllTranslations.ToList().IndexOf(_state.Translation);
            var uiIndex = SettingsPageState.UiLanguageOptions.ToList().IndexOf(_state.UiLanguage);
            uiLanguageCombo.SelectedIndex = uiIndex >= 0 ? uiIndex : 0;
            // Appearance is read straight from the store, not from _state; a parsed mode not found
            // in the list gives -1, which Math.Max turns into 0, the first mode.
            appearanceCombo.SelectedIndex = Math.Max(0, AppearanceModes.All.ToList().IndexOf(
                AppearanceModes.Parse(_services.Preferences.Load().String("zendalin.windows.appearance", null))));
            uiLanguageSubtitle.Text = SettingsPageState.UiLanguageSubtitle(_state.UiLanguage, Localizer.SystemTags());
            // A stored device that is no longer present, or a null id mapped to "", yields -1 and
            // selects the automatic entry; the stored value itself is left unchanged.
            var microphoneIndex = microphoneCombo.Items.IndexOf(_state.PreferredMicrophoneId ?? "");
            microphoneCombo.SelectedIndex = microphoneIndex >= 0 ? microphoneIndex : 0;
            cjkLatinSpaceCheck.IsChecked = _state.DictationCjkLatinSpace;
            joinerCheck.IsChecked = _state.DictationJoiner;
            noPunctuationCheck.IsChecked = _state.DictationNoPunctuation;
            joinerRow.IsEnabled = _state.IsDictationJoinerEditable;
            interactionSoundsCheck.IsChecked = _state.InteractionSounds;
            muteWhileDictatingCheck.IsChecked = _state.MuteWhileDictating;
            locationCheck.IsChecked = _state.LocationEnabled;
            // The toggle's checked state depends on the current entitlements as well as the stored
            // flag.
            appContextCheck.IsChecked = _state.AppContextToggleChecked(_services.Entitlements.Current);
            useLocalBackendCheck.IsChecked = _state.UseLocalBackend;
            localBackendUrlBox.Text = _state.LocalBackendUrl ?? "";
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Writes only the keys that differ between the old and new preferences. The snapshot returned
    /// by the store becomes the new state, so the controls show what was actually saved. The
    /// translation target and capture device are then refreshed before re-rendering.
    /// </summary>
    private void ApplyState(SettingsPageState next)
    {
        var previous = _state.Preferences;
        var snapshot = _services.Preferences.Update(store =>
            store.WithChangesFrom(previous, next.Preferences));
        _state = new SettingsPageState(snapshot);
        _services.ReloadTranslationTarget();
        ApplyCaptureDevice();
        RenderLanguage();
    }

    /// <summary>
    /// Rebuilds the state from the store on the dispatcher. The try covers only queuing the work,
    /// not the reload itself, and any exception it catches is dropped.
    /// </summary>
    private void OnSettingsChanged()
    {
        try
        {
            Dispatcher.InvokeAsync(() =>
            {
                _state = new SettingsPageState(_services.Preferences.Load());
                RenderLanguage();
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Both audio paths receive the same device name.
    /// </summary>
    private void ApplyCaptureDevice()
    {
        _services.Capture.PreferredDeviceName = _state.PreferredMicrophoneId;
        _services.VoiceAudio.PreferredDeviceName = _state.PreferredMicrophoneId;
    }

    /// <summary>
    /// Removing each handler before adding it keeps repeated Loaded events from subscribing twice;
    /// the final call catches up on changes made while the page was unloaded.
    /// </summary>
    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        _services.TranslationTargetChanged -= OnSettingsChanged;
        _services.TranslationTargetChanged += OnSettingsChanged;
        _services.PreferredMicrophoneChanged -= OnSettingsChanged;
        _services.PreferredMicrophoneChanged += OnSettingsChanged;
        _services.SettingsAdopted -= OnSettingsChanged;
        _services.SettingsAdopted += OnSettingsChanged;
        OnSettingsChanged();
    }

    /// <summary>
    /// Each of these Unloaded handlers drops one of the subscriptions added in OnPageLoaded.
    /// </summary>
    private void OnOptionsUnloaded(object sender, RoutedEventArgs e)
    {
        _services.TranslationTargetChanged -= OnSettingsChanged;
    }

    private void OnMicUnloaded(object sender, RoutedEventArgs e)
    {
        _services.PreferredMicrophoneChanged -= OnSettingsChanged;
    }

    private void OnAdoptUnloaded(object sender, RoutedEventArgs e)
    {
        _services.SettingsAdopted -= OnSettingsChanged;
    }

    /// <summary>
    /// Appearance skips ApplyState: it writes its single key and applies the theme at once, and
    /// _state is not rebuilt.
    /// </summary>
    private void OnAppearanceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || appearanceCombo.SelectedIndex < 0)
        {
            return;
        }
        var mode = AppearanceModes.All[appearanceCombo.SelectedIndex];
        _services.Preferences.Update(store => store.With("zendalin.windows.appearance", AppearanceModes.StorageValue(mode)));
        ThemeManager.Apply(mode);
    }

    private void OnUiLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
        {
            return;
        }
        var index = uiLanguageCombo.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        // Indexes into UiLanguageOptions, the list the combo was filled from.
        ApplyState(_state.WithUiLanguage(SettingsPageState.UiLanguageOptions[index]));
    }

    private void OnTranslationTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
        {
            return;
        }
        var index = translationCombo.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        ApplyState(_state.WithTranslation(SettingsPageState.AllTranslations[index]));
    }

    private void OnMicrophoneChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
        {
            return;
        }
        var index = microphoneCombo.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        // The automatic entry is stored as ""; any other entry stores its displayed device name as
        // the id.
        var id = index == 0 ? "" : microphoneCombo.Items[index] as string ?? "";
        ApplyState(_state.WithString("zendalin.windows.preferredMicrophoneId", id));
    }

    /// <summary>
    /// Each checkbox handler passes its own preference key to SetFlag.
    /// </summary>
    private void OnInteractionSoundsChanged(object sender, RoutedEventArgs e)
        => SetFlag(sender, "zendalin.windows.interactionSounds");

    private void OnCjkLatinSpaceChanged(object sender, RoutedEventArgs e)
        => SetFlag(sender, "zendalin.windows.dictationCjkLatinSpace");

    private void OnDictationJoinerChanged(object sender, RoutedEventArgs e)
        => SetFlag(sender, "zendalin.windows.dictationJoiner");

    private void OnDictationNoPunctuationChanged(object sender, RoutedEventArgs e)
        => SetFlag(sender, "zendalin.windows.dictationNoPunctuation");

    private void OnMuteWhileDictatingChanged(object sender, RoutedEventArgs e)
        => SetFlag(sender, "zendalin.windows.muteWhileDictating");

    /// <summary>
    /// Captures a generation before awaiting. If the user toggles on (generation 1) and then off
    /// (generation 2), and the first call finishes last, its result is dropped because 1 does not
    /// equal 2.
    /// </summary>
    private async void OnLocationChanged(object sender, RoutedEventArgs e)
    {
        if (_updating)
        {
            return;
        }
        var generation = ++_locationGeneration;
        // Read before the await, so the value is the one that started this call.
        var requested = locationCheck.IsChecked == true;
        try
        {
            var enabled = await _services.SetLocationEnabledAsync(requested);
            if (generation != _locationGeneration)
            {
                return;
            }
            // The checkbox shows what the service reports. If on was requested but the result is
            // off, the system location privacy page is opened through the shell.
            locationCheck.IsChecked = enabled;
            if (requested && !enabled)
            {
                Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Failures, including the shell launch, are shown on the shared error label.
            errorLabel.Text = PageErrors.Describe(ex, Localizer.T("打开失败："));
        }
    }

    /// <summary>
    /// Any gate other than Available forces the toggle off. The upgrade dialog appears only when
    /// the user was turning it on and the gate is Locked; other states just revert.
    /// </summary>
    private void OnAppContextChanged(object sender, RoutedEventArgs e)
    {
        var gate = SettingsPageState.AppContextGate(_services.Entitlements.Current);
        if (gate != FeatureGate.State.Available)
        {
            var claiming = appContextCheck.IsChecked == true;
            appContextCheck.IsChecked = false;
            if (claiming && gate == FeatureGate.State.Locked)
            {
                UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.AppContext).ShowDialog();
            }
            return;
        }
        SetFlag(sender, "zendalin.windows.appContextEnabled");
    }

    private void OnLocalBackendChanged(object sender, RoutedEventArgs e) => SetFlag(sender, "zendalin.debug.useLocalBackend");

    /// <summary>
    /// Assumes the sender is a CheckBox; an indeterminate (null) state is stored as false.
    /// </summary>
    private void SetFlag(object sender, string key)
    {
        ApplyState(_state.WithBool(key, ((CheckBox)sender).IsChecked == true));
    }

    /// <summary>
    /// Stores the text box contents as typed when the edit is committed.
    /// </summary>
    private void OnLocalBackendUrlCommitted(object sender, RoutedEventArgs e)
    {
        ApplyState(_state.WithString("zendalin.debug.localBackendUrl", localBackendUrlBox.Text));
    }

    /// <summary>
    /// Navigates only when the host window is the MainWindow; otherwise nothing happens.
    /// </summary>
    private void OpenDiagnostics(object sender, RoutedEventArgs e)
    {
        ((Window.GetWindow(this) as MainWindow))?.SelectPage(ShellItem.Diagnostics);
    }

    private void OpenAboutWebsite(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the URL through the shell; an exception is shown on the error label.
            Process.Start(new ProcessStartInfo { FileName = SettingsPageState.AboutWebsiteUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            errorLabel.Text = PageErrors.Describe(ex, Localizer.T("打开失败："));
        }
    }

    private void OnFeedback(object sender, RoutedEventArgs e)
    {
        // If entitlements allow the form, a message appears only when the dialog returns true, and
        // a null message hides the label. Otherwise the result of CopyDiagnostics picks either a
        // success or a failure message.
        var message = SettingsPageState.FeedbackOpensForm(_services.Entitlements.Current)
            ? FeedbackDialog.Open(_services, Window.GetWindow(this)).ShowDialog() == true ? Localizer.T("已收到，谢谢你的反馈") : null
            : FeedbackDialog.CopyDiagnostics(_services) ? Localizer.T("已复制版本信息，反馈时粘贴一下更方便") : Localizer.T("打开失败，请稍后再试");
        feedbackResultLabel.Text = message ?? "";
        feedbackResultLabel.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnLaunchAtLoginChanged(object sender, RoutedEventArgs e)
    {
        var enabled = launchAtLoginCheck.IsChecked == true;
        // The checkbox is set to whatever SetEnabled returns, so it shows the actual result.
        launchAtLoginCheck.IsChecked = _services.Startup.SetEnabled(enabled);
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        // After an update has been found, a click shows the dialog with the stored version and
        // notes instead of checking again.
        if (_pendingUpdate is { } update && update.LatestVersion is { } version)
        {
            (Application.Current as App)?.ShowUpdateDialog(version, update.Notes);
            return;
        }
        // The button stays disabled during the check and is re-enabled in finally on every path.
        checkUpdateButton.IsEnabled = false;
        checkUpdateStatusLabel.Text = SettingsPageState.CheckUpdateCheckingText;
        try
        {
            // Passes the default token, so the check is not cancelled from here.
            var result = await _services.CheckForUpdateAsync(default);
            if (result.HasUpdate)
            {
                _pendingUpdate = result;
                // The button title changes to the download text; the next click takes the early
                // branch above.
                checkUpdateStatusLabel.Text = SettingsPageState.CheckUpdateAvailableText(result.LatestVersion);
                checkUpdateButton.Content = SettingsPageState.CheckUpdateDownloadButtonTitle;
            }
            else
            {
                checkUpdateStatusLabel.Text = SettingsPageState.CheckUpdateUpToDateText;
            }
        }
        catch (Exception ex)
        {
            checkUpdateStatusLabel.Text = PageErrors.Describe(ex, Localizer.T("检查失败："));
        }
        finally
        {
            checkUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The set of shortcut rows depends on entitlements through ShortcutRows, so they are rebuilt
    /// along with the translation and app-context rows and the lock marker.
    /// </summary>
    private void RenderEntitlementDependentRows()
    {
        RenderRows();
        var translationVisibility = SettingsPageState.ShowTranslationRow(_services.Entitlements.Current).ToVisibility();
        translationBorder.Visibility = translationRow.Visibility = translationVisibility;

        var appContextVisibility = SettingsPageState.ShowAppContextRow(_services.Entitlements.Current).ToVisibility();
        appContextBorder.Visibility = appContextRow.Visibility = appContextVisibility;
        appContextLockedBorder.Visibility = SettingsPageState.AppContextRowLocked(_services.Entitlements.Current).ToVisibility();
        appContextCheck.IsChecked = _state.AppContextToggleChecked(_services.Entitlements.Current);
    }

    private void OnEntitlementsChanged()
    {
        // Entitlement changes are rendered through the dispatcher.
        Dispatcher.InvokeAsync(RenderEntitlementDependentRows);
    }

    /// <summary>
    /// Cancels any earlier capture in the hotkey service, then records the action and slot under a
    /// new generation. If capture starts for A at generation 3 and then for B at generation 4, a
    /// late callback for A sees 4, not 3, and is ignored.
    /// </summary>
    private void BeginShortcutCapture(HotkeyAction action, int? slot)
    {
        if (_recordingAction.HasValue)
        {
            _services.Hotkeys.CancelShortcutCapture();
        }
        _problems.Clear();
        _recordingAction = action;
        _captureSlot = slot;
        var generation = ++_captureGeneration;
        _services.Hotkeys.BeginShortcutCapture(shortcut => Dispatcher.InvokeAsync(() =>
        {
            if (generation == _captureGeneration)
            {
                OnShortcutRecorded(action, shortcut);
            }
        }));
        // Re-renders so the row shows its recording state.
        RenderRows();
    }

    private void OnShortcutRecorded(HotkeyAction action, KeyboardShortcut? shortcut)
    {
        // Also ignores a result for an action that is no longer the one being recorded.
        if (_recordingAction != action)
        {
            return;
        }
        _recordingAction = null;
        // A null or empty message clears any old problem for the action.
        Problem(action, ApplyRecordedShortcut(action, shortcut));
        RenderRows();
    }

    /// <summary>
    /// Returns the text to show on the row, or null. A null shortcut means nothing was captured.
    /// Validation runs first, then the conflict check, then the save.
    /// </summary>
    private string? ApplyRecordedShortcut(HotkeyAction action, KeyboardShortcut? shortcut)
    {
        if (shortcut is null)
        {
            return null;
        }
        var problem = shortcut.Validate();
        if (problem != ShortcutProblem.None)
        {
            return SettingsPageState.ShortcutProblemText(problem, shortcut);
        }
        // Refreshes bindings from services so the conflict check sees the current assignments.
        _bindings = _services.Bindings();
        var owner = ShortcutConflicts.Owner(shortcut, action, _bindings, _services.DictateGesture(), _services.CurrentDictateShortcut());
        // For any other action, when dictation uses custom shortcuts, an overlap with any of them
        // makes Dictate the owner, replacing whatever Owner returned.
        if (action != HotkeyAction.Dictate
            && _services.DictateGesture() == DictateGesture.Custom
            && _services.CustomDictateShortcuts().Any(s => s.Overlaps(shortcut)))
        {
            owner = HotkeyAction.Dictate;
        }
        if (owner is { } taken)
        {
            return SettingsPageState.ShortcutTakenText(SettingsPageState.ActionTitle(taken));
        }
        if (action == HotkeyAction.Dictate)
        {
            // Under a built-in gesture the list starts empty, so recording Dictate saves a
            // one-item custom list. With customs [A, B], slot 1 gives [A, new]; a null slot or
            // slot 5 gives [A, B, new].
            var customs = _services.DictateGesture() == DictateGesture.Custom
                ? _services.CustomDictateShortcuts().ToList()
                : new List<KeyboardShortcut>();
            if (_captureSlot is { } slot && slot < customs.Count)
            {
                customs[slot] = shortcut;
            }
            else
            {
                customs.Add(shortcut);
            }
            _services.SetCustomDictateShortcuts(customs);
        }
        else
        {
            // Same slot rule as for Dictate, applied to this action's own shortcut list.
            var shortcuts = _bindings.For(action).ToList();
            if (_captureSlot is { } slot && slot < shortcuts.Count)
            {
                shortcuts[slot] = shortcut;
            }
            else
            {
                shortcuts.Add(shortcut);
            }
            var next = _bindings.WithBindings(action, shortcuts);
            // When WithBindings returns null, nothing is saved and no message is shown.
            if (next is null)
            {
                return null;
            }
            ApplyBindings(next);
        }
        // After a save, the caution text (possibly none) becomes the row's problem.
        return SettingsPageState.ShortcutCaution(shortcut);
    }

    private void CancelShortcutCapture()
    {
        _services.Hotkeys.CancelShortcutCapture();
        // Bumping the generation makes an in-flight callback from the cancelled capture a no-op.
        _captureGeneration++;
        _recordingAction = null;
        RenderRows();
    }

    private void Problem(HotkeyAction action, string? text)
    {
        // Null or empty text removes the action's entry instead of storing an empty message.
        if (string.IsNullOrEmpty(text))
        {
            _problems.Remove(action);
            return;
        }
        _problems[action] = text;
    }

    private void RenderRows()
    {
        // The Dictate row always comes first, built from the gesture and the custom list; the
        // other rows follow the order of ShortcutRows for the current entitlements.
        var gesture = _services.DictateGesture();
        var customs = _services.CustomDictateShortcuts();
        var rows = new List<ShortcutRow>
        {
            Row(HotkeyAction.Dictate, SettingsPageState.DictateKeycapGroups(gesture, customs), gesture == DictateGesture.Custom ? customs.FirstOrDefault() : null, false),
        };
        foreach (var (action, capToTwo) in SettingsPageState.ShortcutRows(_services.Entitlements.Current))
        {
            var shortcuts = _bindings.For(action);
            rows.Add(Row(action, [.. shortcuts.Select(s => s.KeycapLabels)], shortcuts.FirstOrDefault(), capToTwo));
        }
        // A new list is assigned on every render, so the list control rebuilds its rows.
        shortcutRowsList.ItemsSource = rows;

        // Reads _recordingAction and _problems at the time each row is built; the last argument
        // marks the Dictate row.
        ShortcutRow Row(HotkeyAction action, IReadOnlyList<IReadOnlyList<string>> keycaps, KeyboardShortcut? first, bool capToTwo)
            => new ShortcutRow(
                action,
                SettingsPageState.ActionTitle(action),
                SettingsPageState.ShortcutRowSubtitleFor(action, gesture, first),
                keycaps,
                _recordingAction == action,
                _problems.GetValueOrDefault(action),
                capToTwo,
                action == HotkeyAction.Dictate);
    }

    private void OnShortcutCapturePressed(object sender, RoutedEventArgs e)
    {
        // Each row button carries its ShortcutRow in Tag.
        if (((FrameworkElement)sender).Tag is not ShortcutRow row)
        {
            return;
        }
        // Pressing the row that is already recording cancels the capture.
        if (_recordingAction == row.Action)
        {
            CancelShortcutCapture();
            return;
        }
        // An empty row appends the new shortcut; otherwise the capture replaces the first
        // shortcut, slot 0.
        BeginShortcutCapture(row.Action, row.IsEmpty ? null : 0);
    }

    private void OnMoreOptionsPressed(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not ShortcutRow row)
        {
            return;
        }
        // The menu is anchored to the pressed button.
        var menu = new ContextMenu { PlacementTarget = element };
        foreach (var item in BuildRowMenuItems(row.Action))
        {
            menu.Items.Add(item);
        }
        ActionMenus.Open(menu);
    }

    internal IReadOnlyList<MenuItem> BuildRowMenuItems(HotkeyAction action)
    {
        // Materializes the lazy item sequence into a list.
        return [.. action == HotkeyAction.Dictate ? DictateMoreOptions() : MoreOptions(action)];
    }

    private IEnumerable<MenuItem> DictateMoreOptions()
    {
        var gesture = _services.DictateGesture();
        var customs = gesture == DictateGesture.Custom ? _services.CustomDictateShortcuts() : Array.Empty<KeyboardShortcut>();
        // With no gesture the menu offers "set"; otherwise it offers "change" (slot 0), plus "add
        // another" only for custom shortcuts.
        if (gesture == DictateGesture.None)
        {
            yield return ActionMenus.Item(Localizer.T("设置快捷键"), RecordGlyph, () => BeginShortcutCapture(HotkeyAction.Dictate, null));
        }
        else
        {
            yield return ActionMenus.Item(Localizer.T("更改快捷键"), "\uE70F", () => BeginShortcutCapture(HotkeyAction.Dictate, 0));
            if (gesture == DictateGesture.Custom)
            {
                yield return ActionMenus.Item(Localizer.T("添加另一个"), "\uE710", () => BeginShortcutCapture(HotkeyAction.Dictate, null));
            }
        }
        // The switch item is offered unless double tap is already active; restore default switches
        // to long press.
        if (gesture != DictateGesture.DoubleTap)
        {
            yield return ActionMenus.Item(SettingsPageState.DictateSwitchToDoubleTapTitle, SwitchGlyph, () => SetDictateGesture(DictateGesture.DoubleTap));
        }
        if (gesture != DictateGesture.LongPress)
        {
            yield return ActionMenus.Item(Localizer.T("恢复默认"), RestoreGlyph, () => SetDictateGesture(DictateGesture.LongPress));
        }
        // With more than one custom shortcut there is one delete item per shortcut, each keeping
        // the others; otherwise any active gesture gets a single delete that passes an empty
        // custom list.
        if (customs.Count > 1)
        {
            foreach (var shortcut in customs)
            {
                yield return ActionMenus.Item(Localizer.T("删除「{0}」", shortcut.DisplayText), "\uE74D", () => SetDictateCustom(customs.Where(m => m != shortcut)), danger: true);
            }
        }
        else if (gesture != DictateGesture.None)
        {
            yield return ActionMenus.Item(Localizer.T("删除"), "\uE74D", () => SetDictateCustom(Array.Empty<KeyboardShortcut>()), danger: true);
        }
    }

    private IEnumerable<MenuItem> MoreOptions(HotkeyAction action)
    {
        // With no shortcuts the first item is "set"; otherwise "change" replaces slot 0 and "add
        // another" appends.
        var shortcuts = _services.Bindings().For(action);
        if (shortcuts.Count == 0)
        {
            yield return ActionMenus.Item(Localizer.T("设置快捷键"), RecordGlyph, () => BeginShortcutCapture(action, null));
        }
        else
        {
            yield return ActionMenus.Item(Localizer.T("更改快捷键"), "\uE70F", () => BeginShortcutCapture(action, 0));
            yield return ActionMenus.Item(Localizer.T("添加另一个"), "\uE710", () => BeginShortcutCapture(action, null));
        }
        // Restore default is listed only when the action is not on its default shortcut.
        if (!SettingsPageState.IsUsingDefaultShortcut(action, _services.Bindings()))
        {
            yield return ActionMenus.Item(Localizer.T("恢复默认"), RestoreGlyph, () => ResetSingleDefault(action));
        }
        // Exactly one shortcut gives a single delete that empties the list; with two or more there
        // is one delete per shortcut, and with none the loop adds nothing.
        if (shortcuts.Count == 1)
        {
            yield return ActionMenus.Item(Localizer.T("删除"), "\uE74D", () => SetShortcuts(action, Array.Empty<KeyboardShortcut>()), danger: true);
            yield break;
        }
        foreach (var shortcut in shortcuts)
        {
            yield return ActionMenus.Item(Localizer.T("删除「{0}」", shortcut.DisplayText), "\uE74D", () => SetShortcuts(action, shortcuts.Where(m => m != shortcut)), danger: true);
        }
    }

    /// <summary>
    /// A capture in progress is cancelled first. If another action already owns the gesture, a
    /// problem message is shown on the Dictate row and nothing is saved.
    /// </summary>
    private void SetDictateGesture(DictateGesture gesture)
    {
        if (_recordingAction is not null)
        {
            CancelShortcutCapture();
        }
        _problems.Clear();
        if (ShortcutConflicts.GestureOwner(gesture, null, _services.Bindings()) is { } taken)
        {
            Problem(HotkeyAction.Dictate, SettingsPageState.DictateGestureBlockedText(gesture, taken));
        }
        else
        {
            _services.SetDictateGesture(gesture);
        }
        RenderRows();
    }

    /// <summary>
    /// Saves the given custom list without a conflict check.
    /// </summary>
    private void SetDictateCustom(IEnumerable<KeyboardShortcut> shortcuts)
    {
        if (_recordingAction is not null)
        {
            CancelShortcutCapture();
        }
        _problems.Clear();
        _services.SetCustomDictateShortcuts(shortcuts);
        RenderRows();
    }

    /// <summary>
    /// When WithBindings returns null, nothing is saved and the rows are re-rendered only to clear
    /// any shown problems.
    /// </summary>
    private void SetShortcuts(HotkeyAction action, IEnumerable<KeyboardShortcut> shortcuts)
    {
        if (_recordingAction is not null)
        {
            CancelShortcutCapture();
        }
        _problems.Clear();
        if (_services.Bindings().WithBindings(action, shortcuts) is { } next)
        {
            ApplyBindings(next);
        }
        else
        {
            RenderRows();
        }
    }

    private void ResetSingleDefault(HotkeyAction action)
    {
        if (_recordingAction is not null)
        {
            CancelShortcutCapture();
        }
        _problems.Clear();
        var bindings = _services.Bindings();
        // A restore that RestoreDefaultProblem reports as blocked shows its message; otherwise the
        // action's list becomes just its default shortcut.
        if (SettingsPageState.RestoreDefaultProblem(action, bindings, _services.DictateGesture(), _services.CurrentDictateShortcut()) is { } problem)
        {
            Problem(action, problem);
            RenderRows();
            return;
        }
        SetShortcuts(action, [HotkeyBindings.Defaults[action]]);
    }

    private void ApplyBindings(HotkeyBindings next)
    {
        // The local copy is updated before saving and rendering, so RenderRows reads the new
        // bindings.
        _bindings = next;
        _services.SetBindings(next);
        RenderRows();
    }
}
