/*
 * Exposes the AppServices fields through read-only properties and supplies small callback methods
 * that forward to the backend client, entitlements, preferences, history, location and
 * recording-limit components. Several callbacks check FeatureGate against Entitlements.Current, so
 * their answers change whenever entitlements are refreshed. Most backend callbacks pass the
 * cancellation token through and return the backend task unawaited, so failures surface to whoever
 * awaits it. Methods taking an object state start async work and hand the task to Observe instead
 * of awaiting it. The shared fields askPending, askStageFlag and pcmFeed are read through Volatile
 * or Interlocked because these callbacks can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.Audio;
using Zendalin.Core.Ask;
using Zendalin.Core.Cards;
using Zendalin.Core.Dictate;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Sync;
using Zendalin.Core.UserData;
using Zendalin.Core.Settings;
using Zendalin.Platform;
using Zendalin.Platform.WindowsLocalSpeech;
using Zendalin.Net;

namespace Zendalin.App;

internal sealed partial class AppServices
{
    /// <summary>
    /// Created once during type initialization, so the AppServices constructor runs before any
    /// other static member of the class is used.
    /// </summary>
    private static readonly AppServices DefaultInstance = new AppServices();
    private static readonly TimeSpan initialDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Fixed when the type initializes; later changes to RemoteConfigRefresh.FallbackInterval are
    /// not picked up.
    /// </summary>
    private static readonly TimeSpan remoteConfigInterval = RemoteConfigRefresh.FallbackInterval;

    public HistorySyncCoordinator HistorySync => historySync;

    public JsonFilePreferenceStore Preferences => preferenceStore;

    public SystemNetworkStatus NetworkStatus => networkStatus;

    public ZendalinBackendClient Backend => backendClient;

    public DeviceIdentity Device => deviceIdentity;

    public EntitlementsCenter Entitlements => entitlementsCenter;

    public AnnouncementCenter Announcements => announcementCenter;

    public AnnouncementImageCache AnnouncementImages => announcementImageCache;

    public CardFontStore CardFonts => cardFontStore;

    public Win32HotkeyListener Hotkeys => hotkeyListener;

    public WaveInAudioCapture Capture => audioCapture;

    public UiaTextTarget TextTarget => textTarget;

    public DeliveryLogWriter DeliveryLog => deliveryLogWriter;

    public NetworkLogWriter NetworkLog => networkLogWriter;

    public AudioArbiter Arbiter => audioArbiter;

    public IVoiceAudioDevice VoiceAudio => voiceAudioDevice;

    public DictateSession Dictation => dictateSession2;

    public AskSession Ask => askSession2;

    public PrintWindowScreenCapture ScreenCapture => screenCapture;

    public StartupRegistration Startup => startupRegistration;

    private bool IsHistorySyncDisabled()
    {
        // Inverts the user switch, so this returns true exactly when the user has turned history
        // sync off.
        return !HistorySync.SyncEnabledByUser;
    }

    private bool IsFeature14Enabled()
    {
        return FeatureGate.IsOn(FeatureGate.Feature.LimitedPreview, Entitlements.Current);
    }

    /// <summary>
    /// Returns null for a null directory instead of calling Path.Combine, which would throw on a
    /// null argument; the file name is not checked.
    /// </summary>
    private static string? CombinePathOrNull(string? directory, string fileName)
    {
        if (directory != null)
        {
            return Path.Combine(directory, fileName);
        }
        return null;
    }

    private void ApplyPreferenceMigration()
    {
        // Forces both location keys to false in a single update, then raises onPreferencesChanged
        // so listeners reload; nothing is raised if no handler is attached.
        Preferences.Update(current => current
            .With("zendalin.windows.locationEnabled", false)
            .With("zendalin.windows.locationPermissionGranted", false));
        onPreferencesChanged?.Invoke();
    }

    private void RefreshLocationAsync(object? state)
    {
        // The state argument is ignored; Task.Run moves the refresh off the calling thread, and
        // the task goes to Observe rather than being awaited.
        Observe(Task.Run(() => Location.RefreshAsync()));
    }

    private void AcceptRemoteConfig(RemoteConfigDocument document)
    {
        RemoteConfig.Accept(document);
    }

    private Task<AnnouncementList> GetAppAnnouncementsAsync(CancellationToken cancellationToken)
    {
        return Backend.GetAnnouncementsAsync("app", cancellationToken);
    }

    private bool IsFeature17Enabled()
    {
        return FeatureGate.IsOn(FeatureGate.Feature.LivePreview, Entitlements.Current);
    }

    private QuotaSnapshot GetQuota()
    {
        return Entitlements.Quota;
    }

    private void NotifyRecordingQuotaChanged()
    {
        RecordingLimit.OnQuotaChanged(Entitlements.Quota);
    }

    private HistoryRetentionPeriod GetHistoryRetentionPeriod()
    {
        return HistoryRetentionSetting;
    }

    private void PruneHistory()
    {
        // Pruning runs before orphan cleanup, and each step reads the clock separately, so the two
        // timestamps can differ slightly.
        History.PruneToRetention(DateTimeOffset.UtcNow);
        History.CleanOrphanRecordingsIfLoadedCleanly(DateTimeOffset.UtcNow);
    }

    private Entitlements GetEntitlements()
    {
        return Entitlements.Current;
    }

    private Task<InteractionLogsPage> GetInteractionLogsAsync(CancellationToken cancellationToken)
    {
        return Backend.GetInteractionLogsAsync(500, cancellationToken);
    }

    private Task DeleteInteractionLogAsync(string identifier, CancellationToken cancellationToken)
    {
        return Backend.DeleteInteractionLogAsync(identifier, cancellationToken);
    }

    private Task ClearInteractionLogsAsync(double olderThan, CancellationToken cancellationToken)
    {
        return Backend.ClearInteractionLogsAsync(olderThan, cancellationToken);
    }

    private bool IsSettingsSyncEnabled()
    {
        // Short-circuit order matters: preferences are loaded only when signed in, and the feature
        // gate is checked only when the user preference is on.
        return IsSignedIn()
            && SettingsSyncPreference.IsEnabled(Preferences.Load())
            && FeatureGate.IsOn(FeatureGate.Feature.SettingsSync, Entitlements.Current);
    }

    private async Task<Soul> LoadActiveSoulAsync(CancellationToken cancellationToken)
    {
        // The three requests run one after another; if any throws, the later ones are never sent.
        // ConfigureAwait(false) keeps continuations off the caller's context.
        var system = await Backend.GetSystemSoulsAsync(cancellationToken).ConfigureAwait(false);
        var souls = await Backend.GetSoulsAsync(cancellationToken).ConfigureAwait(false);
        var activeSoul = await Backend.GetActiveSoulAsync(cancellationToken).ConfigureAwait(false);
        // A page state is built only to reuse its ActiveSoul selection from the three lists; the
        // remaining arguments are fixed to false, null and false.
        return new SoulsPageState(
            system,
            souls,
            activeSoul,
            false,
            null,
            false)
            .ActiveSoul;
    }

    private Task<bool> SyncUserDataAsync(CancellationToken cancellationToken)
    {
        // The cancellation token is not forwarded; only the Souls kind is refreshed, with false as
        // the second argument.
        return RefreshUserDataAsync(UserDataKind.Souls, false);
    }

    private Task<bool> SyncHistoryNowAsync(CancellationToken cancellationToken)
    {
        return HistorySync.SyncNowAsync(DateTimeOffset.UtcNow, cancellationToken);
    }

    private void ApplyDataQuota()
    {
        // A missing quota passes null through to UserDataSync.OnQuota.
        UserDataSync.OnQuota(Entitlements.Quota?.DataRevs);
    }

    private IReadOnlyList<SpeechPackTestRef>? GetSpeechPackTests()
    {
        return Entitlements.Current?.SpeechPackTesting;
    }

    private VoiceFocusConfig? GetVoiceFocusConfig()
    {
        return Entitlements.Current?.VoiceFocus;
    }

    private void ReportStatus(string status)
    {
        // The status is forwarded only when a handler is attached to onDictateLearned; otherwise
        // it is dropped.
        onDictateLearned?.Invoke(status);
    }

    private int? GetMaxRecordingSeconds()
    {
        return RecordingLimit.MaxSeconds();
    }

    private bool IsNetworkOffline()
    {
        return NetworkStatus.IsOffline;
    }

    private bool IsHistoryRetentionEnabled()
    {
        return HistoryRetentionSetting != HistoryRetentionPeriod.Off;
    }

    private string GetOfflineSpeechLocale()
    {
        return OfflineSpeechLocale;
    }

    private Task<AskResult> AskBackendAsync(byte[] audio, int? maxSeconds, AskContext context, bool contextFlag, byte[]? image, bool replyFlag, CancellationToken cancellationToken)
    {
        // An image is wrapped only when present, so a call without a screenshot sends null image
        // parts; no streaming callbacks are passed here.
        AskImageParts? imageParts = image != null ? new AskImageParts { ScreenContextImage = image } : null;
        return Backend.AskAsync(audio, maxSeconds, context, null, imageParts, contextFlag, replyFlag, cancellationToken);
    }

    private int? GetRecordingLimitForAsk()
    {
        return RecordingLimit.MaxSeconds();
    }

    private Task<AskResult> TranslateTextAsync(string text, TranslationTarget target, string hostApp, CancellationToken cancellationToken)
    {
        // Uses the first system language tag, or null when the list is empty.
        var systemLanguage = TranslateFlow.SystemLanguage(L.SystemTags().FirstOrDefault());
        return Backend.TranslateTextAsync(TranslateFlow.RequestJson(text, target, hostApp, systemLanguage), null, cancellationToken);
    }

    private TranslationTarget GetTranslationTarget()
    {
        return TranslationTargetSetting;
    }

    private FeatureGate.State GetHotkeyFeatureState(HotkeyAction action)
    {
        return FeatureGate.StateOf(action, Entitlements.Current);
    }

    private CursorContextConfig GetCursorContextConfig()
    {
        return CursorContext;
    }

    private bool IsVoiceFocusActive()
    {
        // Both conditions must hold; askPending is read with Volatile.Read so a value written on
        // another thread is seen.
        return Volatile.Read(ref askPending) && FeatureGate.IsOn(FeatureGate.Feature.VoiceFocus, Entitlements.Current);
    }

    private Task<DictateResult> DictateRefinedAsync(byte[] audio, int? maxSeconds, string refineFor, CancellationToken cancellationToken)
    {
        // The with expression copies the default options and overrides only RefineFor and
        // RefineBounce, leaving the result of CreateDictateOptions untouched.
        return Backend.DictateAsync(audio, maxSeconds, CreateDictateOptions() with { RefineFor = refineFor, RefineBounce = true }, cancellationToken);
    }

    private bool CheckNetworkOffline()
    {
        return NetworkStatus.IsOffline;
    }

    private bool IsHistoryRetentionLimited()
    {
        return HistoryRetentionSetting != HistoryRetentionPeriod.Off;
    }

    private Task<AskResult> AskWithCallbacksAsync(byte[] audio, int? maxSeconds, AskContext context, bool contextFlag, byte[]? image, bool replyFlag, AskCallbacks callbacks, CancellationToken cancellationToken)
    {
        AskImageParts? imageParts = image != null ? new AskImageParts { ScreenContextImage = image } : null;
        return Backend.AskAsync(audio, maxSeconds, context, callbacks, imageParts, contextFlag, replyFlag, cancellationToken);
    }

    private Task<AskResult> TranslateWithCallbacksAsync(string text, TranslationTarget target, string hostApp, AskCallbacks callbacks, CancellationToken cancellationToken)
    {
        var systemLanguage = TranslateFlow.SystemLanguage(L.SystemTags().FirstOrDefault());
        return Backend.TranslateTextAsync(TranslateFlow.RequestJson(text, target, hostApp, systemLanguage), callbacks, cancellationToken);
    }

    private int? GetSayItMaxSeconds()
    {
        return RecordingLimit.SayItMaxSeconds();
    }

    private void NotifyNetworkChangedAll()
    {
        Dictation.NotifyNetworkChanged();
        Ask.NotifyNetworkChanged();
    }

    private void HandleAskSessionState(AskSessionState state)
    {
        // Example: a first Recording state stores 1 and Exchange returns 0, so a VoiceAsk
        // recording starts the task; a repeated Recording state returns 1 and is ignored. Any
        // other stage stores 0, which re-arms the trigger for the next recording.
        var inStage = state.Stage == AskStage.Recording ? 1 : 0;
        var previous = Interlocked.Exchange(ref askStageFlag, inStage);
        if (inStage == 1 && previous == 0
            && state.Action == HotkeyAction.VoiceAsk)
        {
            // Runs on the thread pool so the state handler returns without waiting for the
            // start-up work.
            Task.Run(() => OnAskRecordingStartedAsync());
        }
    }

    private void HandleAskErrorState(AskSessionState state)
    {
        // Only error codes that FeatureGate treats as rejections trigger a quota refresh; other
        // errors are ignored here.
        if (FeatureGate.IsRejectionCode(state.ErrorCode))
        {
            TryStartQuotaRefresh();
        }
    }

    private void RecheckRecordingAndNetwork(object? state)
    {
        // All four checks start at once without awaiting each other, and the default token means
        // none of them can be cancelled.
        Observe(Dictation.CheckRecordingLimitAsync(default));
        Observe(Ask.CheckRecordingLimitAsync(default));
        Observe(Dictation.CheckNetworkAsync(default));
        Observe(Ask.CheckNetworkAsync(default));
    }

    private void RunPeriodicSync(object? state)
    {
        Observe(SyncOnceAsync());
    }

    private void OfferPcmFrame(byte[] data, int sampleRateHz)
    {
        // The field is read once, so a feed swapped on another thread mid-call cannot lead to a
        // call on null; frames arriving while no feed is set are discarded.
        Volatile.Read(ref pcmFeed)?.Offer(data, sampleRateHz);
    }

    /// <summary>
    /// Writes the live location state under the same two keys that ApplyPreferenceMigration resets
    /// to false.
    /// </summary>
    private PreferenceSnapshot WithLocationPreferences(PreferenceSnapshot settings) => settings
        .With("zendalin.windows.locationEnabled", Location.Enabled)
        .With("zendalin.windows.locationPermissionGranted", Location.Granted);

    /// <summary>
    /// Ties a phrase list to the account it was fetched for, so cached phrases can be matched to
    /// that account.
    /// </summary>
    private sealed record PhraseCacheEntry(string Account, IReadOnlyList<ServerPhrase> Phrases);
}
