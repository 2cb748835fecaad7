/*
 * Builds one instance of every service the app uses and wires them together in a single
 * constructor, which the static Shared accessor exposes. Preferences are read first, because
 * language, location, device identity, cached phrases, hotkeys and the microphone choice all take
 * their start values from them. Later services receive earlier ones or their methods as delegates,
 * so construction order matters. Services are linked through event subscriptions. Several steps
 * apply the current state once directly, so startup matches what later change events would
 * produce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.Audio;
using Zendalin.Core.Ask;
using Zendalin.Core.Cards;
using Zendalin.Core.Context;
using Zendalin.Core.Dictate;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Sync;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Update;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.UserData;
using Zendalin.Net;
using Zendalin.Platform;

namespace Zendalin.App;

// Composition root: the single instance of every engine.
internal sealed partial class AppServices
{
    /// <summary>
    /// Fires RecheckRecordingAndNetwork every 250 ms, starting 250 ms after construction.
    /// </summary>
    private readonly Timer dictateTickTimer;
    private readonly Timer cooldownTimer;
    private readonly Timer locationTimer;
    private readonly LocationContext locationContext;
    /// <summary>
    /// Starts with no account and no phrases; the constructor replaces it only when a well-formed
    /// cached entry is found in preferences.
    /// </summary>
    private PhraseCacheEntry cachedVoicePhrases = new(null, Array.Empty<ServerPhrase>());
    private long lastChangeTicks;
    private readonly RemoteConfigRefresh remoteConfigRefresh;
    private CursorContextConfig cursorConfig = CursorContextConfig.Default;
    /// <summary>
    /// Plain monitor object, kept separate from sessionLock, which uses the dedicated Lock type.
    /// </summary>
    private readonly object stateLock = new();
    private bool startupDone;
    private Action? onRefreshRequested;
    private DictateSessionState dictateSession;
    private readonly DictateLearningSession dictateLearning;
    private Action<string>? onDictateLearned;
    private Action<string, OverlaySource>? onOverlayRequested;
    private long lastHotkeyTicks;
    private readonly Lock sessionLock = new();
    private AskSessionState askSession;
    private bool askPending;
    private int retryCount;
    private int askStageFlag;
    private int pendingCount;
    private Action? onPreferencesChanged;
    private Action? onSpeechPacksChanged;
    private readonly ForegroundApp foregroundApp = new();
    private readonly SelfInstaller selfInstaller = new();
    private UpdateAvailability updateAvailability;
    private readonly ActiveSoulRefresh activeSoulRefresh;
    private Action<QuotaSnapshot>? onQuotaChanged;
    /// <summary>
    /// Two throttles of the same type: this one uses its default interval, the one below uses the
    /// tier-change interval.
    /// </summary>
    private readonly FeatureGateRefreshThrottle featureGateThrottle = new();
    private readonly QuotaFetchLoop quotaFetchLoop;
    private readonly RecordingLimitSource recordingLimitSource;
    private readonly FeatureGateRefreshThrottle featureGateRefreshThrottle = new(QuotaFetchRetry.TierChangeRefreshInterval);
    private readonly WindowsSpeechPacks speechPacks;
    private Action<string>? localCaptionChanged;
    private WindowsLocalSpeech.PcmFeed? pcmFeed;
    private CancellationTokenSource? captionCancellation;
    /// <summary>
    /// Volatile because it is written and read from different threads without taking a lock.
    /// </summary>
    private volatile bool captionEngineFailed;
    private readonly WindowsVoiceFocus voiceFocus;
    private readonly UserDataSync userDataSync;
    private readonly AccountContextCache accountContextCache;
    private readonly SettingsSyncCoordinator settingsSync;
    private readonly ClipboardService clipboard;
    private Func<SettingShrinkPrompt, CancellationToken, Task<ShrinkDecision>>? settingShrinkConfirmer;
    private Action? onEntitlementsChanged;
    private readonly object audioCueLock = new();
    private readonly InteractionSoundPlayer soundPlayer = new();
    private readonly StartChimeGate startChime = new();
    private readonly SystemAudioMuter audioMuter = new();
    /// <summary>
    /// Both last-error strings are volatile so a reader on another thread sees the latest value
    /// without locking.
    /// </summary>
    private volatile string? lastHistoryError;
    private volatile string? lastVoiceDialogError;
    private int lastVoiceDialogDroppedPackets;
    private bool quotaRefreshing;
    private readonly BackendConfig backendConfig;
    private readonly HttpClient http;
    private readonly HttpClient longHttp;
    private readonly DpapiSessionTokenStore sessionTokens;
    private readonly JsonFileHistoryStore history;
    private readonly HistorySyncCoordinator historySync;
    private readonly JsonFilePreferenceStore preferenceStore;
    private readonly SystemNetworkStatus networkStatus;
    private readonly ZendalinBackendClient backendClient;
    private readonly Zendalin.Core.Pro.DeviceIdentity deviceIdentity;
    private readonly EntitlementsCenter entitlementsCenter;
    private readonly AnnouncementCenter announcementCenter;
    private readonly AnnouncementImageCache announcementImageCache;
    private readonly CardFontStore cardFontStore;
    private readonly Win32HotkeyListener hotkeyListener;
    private readonly WaveInAudioCapture audioCapture;
    private readonly UiaTextTarget textTarget;
    private readonly DeliveryLogWriter deliveryLogWriter;
    private readonly NetworkLogWriter networkLogWriter;
    private readonly AudioArbiter audioArbiter;
    private readonly IVoiceAudioDevice voiceAudioDevice;
    private readonly DictateSession dictateSession2;
    private readonly AskSession askSession2;
    private readonly PrintWindowScreenCapture screenCapture;
    private readonly StartupRegistration startupRegistration;

    public LocationContext Location => locationContext;

    public static AppServices Shared => DefaultInstance;

    /// <summary>
    /// Passes a null data directory, so every store path below comes from CombinePathOrNull with
    /// null.
    /// </summary>
    AppServices() : this(null) { }

    internal AppServices(string? dataDirectory, HttpClient? http = null, IVoiceAudioDevice? voiceAudio = null)
    {
        backendConfig = BackendConfig.Deployed;
        // A caller-supplied client keeps its own timeout; only the default client gets the
        // 30-second limit.
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        sessionTokens = new DpapiSessionTokenStore(CombinePathOrNull(dataDirectory, "session.bin"));
        preferenceStore = new JsonFilePreferenceStore(CombinePathOrNull(dataDirectory, "prefs.json"));
        // One preference snapshot seeds the location context; both flags default to false when the
        // keys are missing.
        var p0 = Preferences.Load();
        locationContext = new LocationContext(
            new WindowsLocationProvider(),
            p0.Bool("zendalin.windows.locationEnabled", false),
            p0.Bool("zendalin.windows.locationPermissionGranted", false));
        Location.PermissionLost += ApplyPreferenceMigration;
        // The first location refresh runs 3 seconds after construction, then once a minute.
        locationTimer = new Timer(RefreshLocationAsync, null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(1));
        // The language must be applied before L.UiCultureName is read on the next line. The
        // culture is then set both as the default for new threads and for the current thread.
        L.Apply(AppLanguages.FromTag(Preferences.Load().String("zendalin.windows.uiLanguage")), L.SystemTags());
        var wpfCulture = CultureInfo.GetCultureInfo(L.UiCultureName);
        CultureInfo.DefaultThreadCurrentUICulture = wpfCulture;
        CultureInfo.CurrentUICulture = wpfCulture;
        deviceIdentity = Zendalin.Core.Pro.DeviceIdentity.Resolve(Preferences);
        try
        {
            // Restores cached voice phrases only when the JSON root is an object with a string
            // "account". A root array such as "[]" is skipped. Malformed text such as "{" throws
            // JsonException, which is swallowed, so the cache stays empty rather than failing
            // startup.
            var raw = Preferences.Load().String("zendalin.windows.cache.voicePhrases");
            if (raw is not null)
                using (var doc = JsonDocument.Parse(raw))
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("account", out var acc) && acc.ValueKind == JsonValueKind.String)
                        cachedVoicePhrases = new PhraseCacheEntry(acc.GetString(), PhraseList.Parse(raw).Phrases);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }

        // The backend client is created before anything that calls Backend, including the
        // remote-config refresh just below.
        backendClient = new ZendalinBackendClient(Http, Config, Tokens, Device, IsHistorySyncDisabled, null,
            CombinePathOrNull(dataDirectory, "dictate-outcomes.json"));
        remoteConfigRefresh = new RemoteConfigRefresh(
            Preferences,
            Config.BaseUrl,
            () => L.HostLanguageTag,
            Backend.GetRemoteConfigAsync);
        // Handlers are attached before the current value is checked, so a value cached from an
        // earlier run takes effect at once instead of waiting for a Changed event.
        RemoteConfig.Changed += ApplyRemoteConfig;
        Backend.SyncHeaderObserved += RemoteConfig.Observe;
        Backend.RemoteConfigReceived += AcceptRemoteConfig;
        if (RemoteConfig.Current is { } startup)
            ApplyRemoteConfig(startup);
        // Infinite timeout, so requests sent through this client end only by completion, failure
        // or cancellation.
        longHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        Backend.UseLongRunningHttp(LongHttp);
        networkLogWriter = new NetworkLogWriter();
        // Retry traces from the backend go to the network log created on the previous line.
        Backend.RetryTraceSink = NetworkLog.Write;
        entitlementsCenter = new EntitlementsCenter();
        announcementImageCache = new AnnouncementImageCache(
            CombinePathOrNull(dataDirectory, "announcements"),
            Backend.DownloadAnnouncementImageAsync);
        // Fetching, image preparation and event posting are passed in as delegates, so
        // announcements reach the backend only through these callbacks.
        announcementCenter = new AnnouncementCenter(
            Preferences,
            GetAppAnnouncementsAsync,
            AnnouncementImages.EnsureAsync,
            AnnouncementImages.IsReady,
            new AnnouncementEventOutbox(Preferences, Backend.PostAnnouncementEventsAsync),
            IsFeature17Enabled);
        cardFontStore = new CardFontStore(
            CombinePathOrNull(dataDirectory, "card-fonts"),
            new DelegateCardFontFetcher(
                Backend.GetCardFontAsync,
                (font, dest, ct) => Backend.DownloadCardFontAsync(font, dest, ct)),
            new FontGlyphLoader(),
            HttpClientFactory.Create(),
            null,
            _ => { });
        // Recording limits are derived from the quota and the account key, and are refreshed
        // through NotifyRecordingQuotaChanged whenever entitlements change.
        recordingLimitSource = new RecordingLimitSource(Preferences, GetQuota, GetAccountKey);
        Entitlements.Changed += NotifyRecordingQuotaChanged;
        // Task.Delay is passed as the wait function, so the loop's pauses between fetches use real
        // time.
        quotaFetchLoop = new QuotaFetchLoop(
            RefreshQuotaCoreAsync,
            IsSignedIn,
            Task.Delay);
        history = new JsonFileHistoryStore(
            CombinePathOrNull(dataDirectory, "history.json"),
            CombinePathOrNull(dataDirectory, "recordings"),
            GetHistoryRetentionPeriod);
        // Pruning runs on the thread pool without being awaited, so it does not delay startup, and
        // its exceptions are not observed here.
        _ = Task.Run(PruneHistory);
        // History sync reads and deletes interaction logs through delegates and can start a quota
        // refresh after a sync.
        historySync = new HistorySyncCoordinator(
            History,
            Preferences,
            GetEntitlements,
            Device.Id,
            GetInteractionLogsAsync,
            DeleteInteractionLogAsync,
            ClearInteractionLogsAsync,
            TryStartQuotaRefresh);
        settingsSync = new SettingsSyncCoordinator(
            new SettingsSyncEngine(Preferences, Backend, GetAccountKey, ConfirmSettingShrinkAsync, null, null),
            IsSettingsSyncEnabled,
            null,
            null);
        // Every preference write is forwarded to settings sync, and each finished sync is applied
        // back through ApplySettingsOutcome.
        Preferences.Written += SettingsSync.OnPreferencesWritten;
        SettingsSync.Completed += ApplySettingsOutcome;
        // Receives this while the constructor is still running, so fields assigned later are still
        // unset at this point.
        clipboard = new ClipboardService(this);
        accountContextCache = new AccountContextCache(Preferences, GetAccountKey, LoadUserDataTextAsync, null);
        ContextCache.Changed += ApplyUserDataToCaches;
        activeSoulRefresh = new ActiveSoulRefresh(
            CurrentSoulCacheStamp,
            LoadActiveSoulAsync,
            CacheActiveSoul,
            RunActiveSoulRefreshAsync);
        // Maps each user-data kind to the work run when it syncs. Rules and Translator only
        // refresh pages. Country runs a history sync.
        userDataSync = new UserDataSync(
            Preferences,
            GetAccountKey,
            IsSignedIn,
            new Dictionary<UserDataKind, Func<CancellationToken, Task<bool>>>
            {
                [UserDataKind.Profiles] = TryRecoverAsync,
                [UserDataKind.Vocabulary] = SyncUserDataAsync,
                [UserDataKind.Spoken] = CheckVoiceFocusAsync,
                [UserDataKind.Rules] = UserDataSync.PageRefreshOnly,
                [UserDataKind.Style] = CheckSpeechPacksAsync,
                [UserDataKind.Translator] = UserDataSync.PageRefreshOnly,
                [UserDataKind.Country] = SyncHistoryNowAsync,
            },
            SettingsSyncBridge.From(SettingsSync),
            RefreshQuotaCoreAsync,
            null,
            null);
        // Entitlements.Changed has three handlers in all: recording quota, data quota and local
        // speech readiness.
        Entitlements.Changed += ApplyDataQuota;
        hotkeyListener = new Win32HotkeyListener();
        // The saved gesture is parsed first. The activation shortcut is read before the custom
        // shortcuts are loaded. The effective gesture is then worked out from both.
        Hotkeys.UpdateBindings(Bindings());
        Hotkeys.Gesture = Zendalin.Core.Pages.SettingsPageState.ParseDictateGesture(
            Preferences.Load().String("zendalin.windows.dictateGesture"));
        var activationShortcut = DictateActivationShortcut();
        Hotkeys.UpdateDictateShortcuts(CustomDictateShortcuts());
        Hotkeys.Gesture = Zendalin.Core.Pages.SettingsPageState.EffectiveDictateGesture(Hotkeys.Gesture, activationShortcut);
        audioCapture = new WaveInAudioCapture();
        // Assembly metadata is read once here to get the voice-focus bundle name and hash.
        var metadata = typeof(AppServices).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
        // With no data directory, speech packs go under
        // LocalApplicationData\Zendalin\speech-packs.
        speechPacks = new WindowsSpeechPacks(
            Path.Combine(
                dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin"),
                "speech-packs"),
            Config.BaseUrl,
            Http);
        SpeechPacks.Testing = GetSpeechPackTests;
        Entitlements.Changed += EnsureLocalSpeechReady;
        // Called once directly so the entitlements present at startup are handled without waiting
        // for a Changed event.
        EnsureLocalSpeechReady();
        // Bundle name and SHA-256 come from assembly metadata keys; either is null when its key is
        // absent.
        voiceFocus = new WindowsVoiceFocus(
            Path.Combine(dataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Zendalin", "voice-focus"),
            metadata.FirstOrDefault(x => x.Key == "ZendalinVoiceFocusBundle")?.Value,
            metadata.FirstOrDefault(x => x.Key == "ZendalinVoiceFocusSha256")?.Value);
        VoiceFocus.Config = GetVoiceFocusConfig;
        // Must run before voiceAudioDevice is created, which copies this name when no device is
        // passed in.
        Capture.PreferredDeviceName = Preferences.Load().String("zendalin.windows.preferredMicrophoneId");
        this.textTarget = new UiaTextTarget();
        deliveryLogWriter = new DeliveryLogWriter();
        TextTarget.TraceSink = DeliveryLog.Write;

        dictateLearning = new DictateLearningSession(DeliverLearningAsync);
        dictateLearning.Learned += ReportStatus;
        // Both deliveries are started without being awaited, so pending learning data and
        // dictionary deletions are sent while startup goes on.
        _ = Backend.DeliverDictateLearningAsync(null, null);
        _ = Backend.DeliverDictionaryDeletionsAsync();
        // Enter presses reported by the hotkey listener are forwarded to the learning session.
        Hotkeys.EnterPressed += dictateLearning.NotifyEnterPressed;
        networkStatus = new SystemNetworkStatus();
        // Dictation gets capture, text output, cloud and streaming transcription, on-device and
        // offline paths, and network and history checks, all passed as delegates.
        dictateSession2 = new DictateSession(
            Capture,
            TextTarget,
            Backend.DictateAsync,
            CurrentDictateContext,
            16000,
            GetMaxRecordingSeconds,
            null,
            Backend.ProbeAsync,
            IsNetworkOffline,
            IsHistoryRetentionEnabled,
            Backend.DictateStreamAsync,
            GetOfflineSpeechLocale,
            TranscribeWithDictationGateAsync,
            CreateSpeakerFilter,
            GetShortOfflineLimit,
            TranscribeOnDeviceAsync,
            Capture.StartUploadStream);
        screenCapture = new PrintWindowScreenCapture();
        startupRegistration = new StartupRegistration();
        // Runs only after the startup registration object exists.
        RefreshStartupMode();
        Zendalin.Platform.WaveInAudioCapture capture = Capture;
        Zendalin.Platform.UiaTextTarget textTarget = TextTarget;
        // Explicitly typed delegate locals turn the method groups into the exact delegate types
        // AskSession expects.
        Func<byte[], int?, AskContext, bool, byte[], bool, CancellationToken, Task<AskResult>> askBackend = AskBackendAsync;
        Func<CancellationToken, Task<byte[]>> askScreen = ReadBytesAsync;
        askSession2 = new AskSession(
            capture, textTarget,
            askBackend,
            CurrentAskContext,
            askScreen,
            16000,
            GetRecordingLimitForAsk,
            null,
            TextTarget.ReadClipboardText,
            TranslateTextAsync,
            GetTranslationTarget,
            GetHotkeyFeatureState,
            GetCursorContextConfig,
            IsFeature14Enabled,
            IsVoiceFocusActive,
            TranscribeForAskAsync,
            Backend.ProbeAsync,
            CheckNetworkOffline,
            IsHistoryRetentionLimited,
            AskWithCallbacksAsync,
            TranslateWithCallbacksAsync,
            GetSayItMaxSeconds,
            Capture.StartUploadStream);
        // One network change notifies every listener through NotifyNetworkChangedAll.
        NetworkStatus.Changed += NotifyNetworkChangedAll;
        Ask.StateChanged += HandleAskSessionState;
        Ask.StateChanged += HandleAskErrorState;
        // Subscriptions above come first, so session state changes are handled before the timers
        // start firing.
        dictateTickTimer = new Timer(RecheckRecordingAndNetwork, null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        // Runs RunPeriodicSync after initialDelay, then once per remoteConfigInterval.
        cooldownTimer = new Timer(RunPeriodicSync, null, initialDelay, remoteConfigInterval);
        audioArbiter = new AudioArbiter();
        // The default voice device uses the same preferred microphone as capture.
        voiceAudioDevice = voiceAudio ?? new VoiceCaptureDspDevice { PreferredDeviceName = Capture.PreferredDeviceName };
        // Every PCM frame from capture is also offered through OfferPcmFrame.
        Capture.PcmAvailable += OfferPcmFrame;
        Dictation.StateChanged += OnDictationStateChanged;
        // Ask.StateChanged ends up with three handlers, run in the order they were attached.
        Ask.StateChanged += OnAskSessionStateChanged;
        // Seeds the caches for profiles, vocabulary and spoken data from what is already stored,
        // without waiting for ContextCache.Changed.
        foreach (var kind in new[] { UserDataKind.Profiles, UserDataKind.Vocabulary, UserDataKind.Spoken })
            ApplyUserDataToCaches(kind);
    }
}
