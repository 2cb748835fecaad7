/*
 * Builds every process-wide service once and wires them together, reading preferences first so
 * that the backend address, location state, UI language and cached voice phrases are known before
 * the backend client and sessions exist. The dictation and ask sessions get delegates back into
 * this class for context, offline transcription, recording limits and requests. Their state
 * changes return through handlers that play cues, mute system audio, start or stop live captions
 * and append history on background tasks. Account-scoped data such as dictionary, phrases,
 * knowledge, active soul and quota is kept only when the signed-in account is unchanged after each
 * await. Timers, tasks and UI callbacks share state through locks, volatile fields and interlocked
 * counters.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.Ask;
using Zendalin.Core.Audio;
using Zendalin.Core.Auth;
using Zendalin.Core.Cards;
using Zendalin.Core.Context;
using Zendalin.Core.Dictate;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Preferences;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sync;
using Zendalin.Core.Update;
using Zendalin.Core.UserData;
using Zendalin.Net;
using Zendalin.Platform;

namespace Zendalin.App;

/// <summary>
/// The app's composition root: process-wide singletons the views consume.
/// </summary>
internal sealed partial class AppServices
{
    /// <summary>
    /// The remote config timer first fires this long after construction and then repeats at the
    /// fallback interval.
    /// </summary>
    static readonly TimeSpan RemoteConfigInitialDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Taken from RemoteConfigRefresh so the timer period and that class's own fallback interval
    /// cannot drift apart.
    /// </summary>
    static readonly TimeSpan RemoteConfigFallbackInterval = RemoteConfigRefresh.FallbackInterval;

    /// <summary>
    /// The static initializer runs the private constructor, which passes a null data directory, so
    /// Data returns null for every store path.
    /// </summary>
    public static AppServices Shared { get; } = new();

    /// <summary>
    /// The timers are held in fields so StopBackgroundContext can dispose them; an unreferenced
    /// System.Threading.Timer may also be collected and stop firing.
    /// </summary>
    private readonly System.Threading.Timer sweepTimer;
    private readonly System.Threading.Timer remoteConfigTimer;
    private readonly System.Threading.Timer locationTimer;
    // One paired snapshot, never separate words and ids.
    private sealed record VoicePhraseSnapshot(string? Account, IReadOnlyList<ServerPhrase> Phrases);

    /// <summary>
    /// Starts with a null account and no phrases, so PhrasesForAccount returns an empty list until
    /// the cache or a sync fills it. It is always replaced whole through Volatile.Write, so readers
    /// see an account and a list that belong together.
    /// </summary>
    private VoicePhraseSnapshot voicePhrases = new(null, Array.Empty<ServerPhrase>());
    /// <summary>
    /// Bumped when a sync starts and when the cache delivers phrases. A sync whose captured
    /// generation no longer matches after its await discards its result.
    /// </summary>
    private long voicePhraseGeneration;
    private readonly RemoteConfigRefresh remoteConfigRefresh;
    /// <summary>
    /// Replaced with Volatile.Write by ApplyRemoteConfig and read through CursorContext, so readers
    /// on any thread get one whole parsed config.
    /// </summary>
    private CursorContextConfig cursorContext = CursorContextConfig.Default;
    // Two update events can arrive on different threads.
    private readonly object remoteConfigGate = new();
    /// <summary>
    /// The previous dictation state, compared with the next one to derive the audio cue and any
    /// history draft. It is guarded by askAudioGate, which also guards the ask state and the
    /// caption feed fields.
    /// </summary>
    private DictateSessionState? lastDictateAudioState;
    private readonly DictateLearningSession dictLearn;
    /// <summary>
    /// Each announcement takes a new value; the background check drops an announcement once a newer
    /// one has started.
    /// </summary>
    private long microphoneAnnouncementToken;
    /// <summary>
    /// A single gate for both sessions' last states and the caption feed, so UpdateCaptionFeed sees
    /// both stages consistently.
    /// </summary>
    private readonly Lock askAudioGate = new();
    private AskSessionState? lastAskAudioState;
    /// <summary>
    /// True when any enabled knowledge item exists for the current account; IsKnowledgeAvailable
    /// combines it with the feature gate.
    /// </summary>
    private bool knowledgeItemsExist;
    /// <summary>
    /// Claimed with Interlocked.Exchange so a second refresh returns at once instead of
    /// overlapping; reset in a finally block.
    /// </summary>
    private int knowledgeRefreshRunning; // nonzero while one is in flight
    /// <summary>
    /// Swapped with Interlocked.Exchange on every ask state change to detect the transition into
    /// recording.
    /// </summary>
    private int askRecording; // 1 while the ask session is in its recording stage
    /// <summary>
    /// Kept as an int so it can go through the int overloads of Volatile.Read and Volatile.Write.
    /// </summary>
    private int translationTargetSetting; // a TranslationTarget
    private readonly ActiveSoulRefresh activeSoulRefresh;
    /// <summary>
    /// Throttles quota refreshes that follow errors or sync failures, so repeated triggers start
    /// one fetch per allowed window.
    /// </summary>
    private readonly FeatureGateRefreshThrottle quotaRecoveryRetry = new();
    private readonly QuotaFetchLoop quotaLoop;
    private readonly RecordingLimitSource recordingLimit;
    /// <summary>
    /// A separate throttle with its own interval for retries after tier or billing changes; it
    /// restarts the quota loop instead of fetching once.
    /// </summary>
    private readonly FeatureGateRefreshThrottle tierBillingRetry = new(QuotaFetchRetry.TierChangeRefreshInterval);
    private readonly UserDataSync userDataSync;
    private readonly AccountContextCache contextCache;
    private readonly SettingsSyncCoordinator settingsSync;
    private readonly CloudClipboardSync clipboard;
    /// <summary>
    /// Serializes a delayed mute against a restore, so a mute that fires late either runs before
    /// the restore or sees its chime cancelled.
    /// </summary>
    private readonly object muteGate = new();
    /// <summary>
    /// Written from history background tasks and read by LastHistoryError; it holds only the latest
    /// failure's type name and message.
    /// </summary>
    private volatile string? lastHistoryError;
    private volatile string? lastVoiceDialogError;
    private int lastVoiceDialogDroppedPackets;
    private bool voiceDialogEverRan;
    private readonly WindowsSpeechPacks speechPacks;
    private readonly WindowsVoiceFocus voiceFocus;
    /// <summary>
    /// The live caption feed that capture PCM is copied into, or null when captions are not
    /// running; it is swapped under askAudioGate and read with Volatile.Read from the capture
    /// callback.
    /// </summary>
    private WindowsLocalSpeech.PcmFeed? pcmFeed;
    /// <summary>
    /// Cancels the caption task for the current feed; it is handed out by SwapLocalCaptionFeed and
    /// cancelled outside the lock.
    /// </summary>
    private CancellationTokenSource? captionCancellation;
    /// <summary>
    /// Once set, live captions no longer try the Windows engine for the rest of the process and use
    /// an installed speech pack instead.
    /// </summary>
    private volatile bool captionEngineFailed;
    /// <summary>
    /// Written only inside ApplyRemoteConfig under remoteConfigGate and read without locking by
    /// GoogleSignInEnabled.
    /// </summary>
    private volatile bool googleSignInEnabled;

    public event Action<string>? DictLearned;
    public event Action<string, OverlaySource>? MicrophoneAnnounced;
    public event Action? TranslationTargetChanged;
    public event Action? PreferredMicrophoneChanged;
    public event Action<QuotaSnapshot>? QuotaRefreshed;
    public event Action? SettingsAdopted;
    public event Action? GoogleSignInChanged;
    internal event Action<string?>? LocalCaptionChanged;

    /// <summary>
    /// Set only when a check finds an update; nothing here clears it.
    /// </summary>
    public UpdateAvailability? PendingUpdate { get; set; }

    public LocationContext Location { get; }
    public ForegroundApp Foreground { get; } = new();
    public SelfInstaller Installer { get; } = new();
    public InteractionSoundPlayer Sounds { get; } = new();
    public StartChimeGate StartChime { get; } = new();
    public SystemAudioMuter AudioMuter { get; } = new();
    public BackendConfig Config { get; } = BackendConfig.Deployed;
    /// <summary>
    /// The short-timeout client shared by the backend client, the speech pack downloads and the
    /// update host.
    /// </summary>
    public HttpClient Http { get; }
    /// <summary>
    /// The infinite-timeout client handed to the backend for long-running requests, so those
    /// requests are bounded only by their cancellation tokens.
    /// </summary>
    public HttpClient LongHttp { get; }
    public DpapiSessionTokenStore Tokens { get; }
    public JsonFileHistoryStore History { get; }
    public HistorySyncCoordinator HistorySync { get; }
    public JsonFilePreferenceStore Preferences { get; }
    public SystemNetworkStatus NetworkStatus { get; }
    public ZendalinBackendClient Backend { get; }
    public DeviceIdentity Device { get; }
    public EntitlementsCenter Entitlements { get; }
    public AnnouncementCenter Announcements { get; }
    public AnnouncementImageCache AnnouncementImages { get; }
    public CardFontStore CardFonts { get; }
    public Win32HotkeyListener Hotkeys { get; }
    public WaveInAudioCapture Capture { get; }
    public UiaTextTarget TextTarget { get; }
    public DeliveryLogWriter DeliveryLog { get; }
    public NetworkLogWriter NetworkLog { get; }
    public AudioArbiter Arbiter { get; }
    public IVoiceAudioDevice VoiceAudio { get; }
    public DictateSession Dictation { get; }
    public AskSession Ask { get; }
    public PrintWindowScreenCapture ScreenCapture { get; }
    public StartupRegistration Startup { get; }

    /// <summary>
    /// The production path: no data directory, a default HTTP client and the default voice device.
    /// </summary>
    private AppServices() : this(null, null, null)
    {
    }

    /// <summary>
    /// The data directory, HTTP client and voice device can be injected; with a null directory each
    /// Data path is null and the speech folders fall back to LocalApplicationData.
    /// </summary>
    internal AppServices(string? dataDirectory, HttpClient? http = null, IVoiceAudioDevice? voiceAudio = null)
    {
        // Preferences are created before anything else because the backend override, location
        // flags, UI language and cached phrases below are all read from them.
        Http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Tokens = new DpapiSessionTokenStore(Data(dataDirectory, "session.bin"));
        Preferences = new JsonFilePreferenceStore(Data(dataDirectory, "prefs.json"));

        var startup = Preferences.Load();
        // The local backend replaces the deployed one only when the flag is on and the stored URL
        // parses as absolute; otherwise Config keeps its initializer value. This must run before
        // Backend and the other services read Config.
        if (startup.Bool("zendalin.debug.useLocalBackend", false)
            && Uri.TryCreate(startup.String("zendalin.debug.localBackendUrl"), UriKind.Absolute, out var localBackend))
            Config = new BackendConfig(localBackend);
        // Location starts from the persisted enabled and permission flags. Its timer first fires
        // after 3 seconds and then every minute.
        Location = new LocationContext(new WindowsLocationProvider(),
            startup.Bool("zendalin.windows.locationEnabled", false),
            startup.Bool("zendalin.windows.locationPermissionGranted", false), null);
        // A lost permission clears both persisted flags, so the next start does not restore
        // location.
        Location.PermissionLost += OnLocationPermissionLost;
        locationTimer = new System.Threading.Timer(RefreshLocation, null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(1));

        // The UI language must be applied before L.UiCultureName is read. Setting both the default
        // and the current UI culture covers threads created later and the constructing thread.
        L.Apply(AppLanguages.FromTag(Preferences.Load().String("zendalin.windows.uiLanguage", null)), L.SystemTags());
        var uiCulture = CultureInfo.GetCultureInfo(L.UiCultureName);
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        CultureInfo.CurrentUICulture = uiCulture;

        Device = DeviceIdentity.Resolve(Preferences);

        // The cached phrase list is adopted only when it is a JSON object with a string account
        // field, so a cache without an owner never leaks phrases to another account. Malformed
        // JSON leaves the snapshot empty.
        try
        {
            var cachedPhrases = Preferences.Load().String("zendalin.windows.cache.voicePhrases", null);
            if (cachedPhrases != null)
            {
                // The same text is parsed twice: here only to read the account, then by
                // PhraseList.Parse for the phrases.
                using var document = JsonDocument.Parse(cachedPhrases);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("account", out var account)
                    && account.ValueKind == JsonValueKind.String)
                {
                    voicePhrases = new VoicePhraseSnapshot(account.GetString(), PhraseList.Parse(cachedPhrases).Phrases);
                }
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
        }

        // HistorySyncDisabled reads HistorySync, which is assigned further down, so the backend
        // must not call that delegate before the constructor reaches HistorySync.
        Backend = new ZendalinBackendClient(Http, Config, Tokens, Device, HistorySyncDisabled, null,
            Data(dataDirectory, "dictate-outcomes.json"));
        // The language comes from a lambda, so each refresh sends the language tag current at that
        // moment.
        remoteConfigRefresh = new RemoteConfigRefresh(
            Preferences, Config.BaseUrl, () => L.LanguageTag, Backend.GetRemoteConfigAsync, null);
        // Sync headers seen on any backend response feed Observe, documents the backend receives
        // go through Accept, and each change reaches ApplyRemoteConfig.
        RemoteConfig.Changed += ApplyRemoteConfig; Backend.SyncHeaderObserved += RemoteConfig.Observe; Backend.RemoteConfigReceived += AcceptRemoteConfig;
        // A document that was already current before the subscription above is applied directly,
        // because no Changed event for it will reach this handler.
        var remote = RemoteConfig.Current;
        if (remote is not null) ApplyRemoteConfig(remote);

        LongHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Attached after the remote config wiring but before any long request is issued.
        Backend.UseLongRunningHttp(LongHttp);

        NetworkLog = new NetworkLogWriter(null);
        // Backend retry traces go to the network log.
        Backend.RetryTraceSink = NetworkLog.Write;

        Entitlements = new EntitlementsCenter();

        // Announcement images are cached under the data directory. The feature gate is evaluated
        // through a delegate, so it reflects the current entitlements on each fetch.
        AnnouncementImages = new AnnouncementImageCache(Data(dataDirectory, "announcements"), Backend.DownloadAnnouncementImageAsync);
        Announcements = new AnnouncementCenter(
            Preferences, ct => Backend.GetAnnouncementsAsync("app", ct), AnnouncementImages.EnsureAsync, AnnouncementImages.IsReady,
            new AnnouncementEventOutbox(Preferences, Backend.PostAnnouncementEventsAsync),
            () => FeatureGate.IsOn(FeatureGate.Feature.Announcements, Entitlements.Current), null);

        CardFonts = new CardFontStore(Data(dataDirectory, "card-fonts"),
            new DelegateCardFontFetcher(Backend.GetCardFontAsync, Backend.DownloadCardFontAsync),
            new CardFontLoader(), CardFontFactory.InstallStamp(), null, _ => { });

        // The recording limit reads quota lazily; the Changed subscription also pushes each new
        // quota so the limit updates without polling.
        recordingLimit = new RecordingLimitSource(
            Preferences, () => Entitlements.Quota, CurrentAccount);
        Entitlements.Changed += () => RecordingLimit.OnQuotaChanged(Entitlements.Quota);

        // The loop fetches quota only while IsLoggedIn holds; Task.Delay is passed in as its wait
        // function.
        quotaLoop = new QuotaFetchLoop(FetchQuotaAsync, IsLoggedIn, Task.Delay);

        // History reads the retention setting through a delegate, so later changes apply without
        // rebuilding the store.
        History = new JsonFileHistoryStore(Data(dataDirectory, "history.json"), Data(dataDirectory, "recordings"),
            () => HistoryRetentionSetting);
        // Pruning runs first, then orphaned recordings are cleaned, off the constructing thread.
        // Cleaning depends on the store having loaded without errors.
        Task.Run(() =>
        {
            History.PruneToRetention(DateTimeOffset.UtcNow);
            History.CleanOrphanRecordingsIfLoadedCleanly(DateTimeOffset.UtcNow);
        });
        // History sync pulls up to 500 interaction logs per request and calls RequestQuotaRefresh
        // as its quota callback.
        HistorySync = new HistorySyncCoordinator(
            History, Preferences, () => Entitlements.Current, Device.Id,
            ct => Backend.GetInteractionLogsAsync(500, ct),
            (id, ct) => Backend.DeleteInteractionLogAsync(id, ct),
            (before, ct) => Backend.ClearInteractionLogsAsync(before, ct),
            RequestQuotaRefresh);

        // Shrinking uploads are confirmed through ConfirmSettingShrink, which defers when no UI
        // has set SettingShrinkConfirmer.
        var syncEngine = new SettingsSyncEngine(
            Preferences, Backend, CurrentAccount, ConfirmSettingShrink, null, null);
        settingsSync = new SettingsSyncCoordinator(syncEngine, IsSettingsSyncActive, null, null);
        // Every preference write is reported to settings sync, and each finished sync is handled
        // by OnSettingsSyncCompleted.
        Preferences.Written += SettingsSync.OnPreferencesWritten;
        SettingsSync.Completed += OnSettingsSyncCompleted;

        clipboard = new CloudClipboardSync(this);

        // The context cache fetches its JSON through FetchUserDataJsonAsync and reports each
        // stored kind to OnContextCacheChanged.
        contextCache = new AccountContextCache(Preferences, CurrentAccount, FetchUserDataJsonAsync, null);
        ContextCache.Changed += OnContextCacheChanged;
        // Soul refresh compares cache stamps, loads the active soul, caches it, and runs its final
        // step through RunOnUiThreadAsync.
        activeSoulRefresh = new ActiveSoulRefresh(
            BuildSoulCacheStamp, LoadActiveSoulAsync, CacheActiveSoul, RunOnUiThreadAsync);
        // Each data kind maps to its refresher. Memories and Skills use PageRefreshOnly and have
        // no local cache. Settings sync and quota fetching are also passed in.
        userDataSync = new UserDataSync(
            Preferences, CurrentAccount, IsLoggedIn,
            new Dictionary<UserDataKind, Func<CancellationToken, Task<bool>>>
            {
                [UserDataKind.Dictionary] = RefreshDictionaryAsync,
                [UserDataKind.Phrases] = RefreshPhrasesAsync,
                [UserDataKind.Knowledge] = RefreshKnowledgeAsync,
                [UserDataKind.Memories] = UserDataSync.PageRefreshOnly,
                [UserDataKind.Souls] = RefreshSoulAsync,
                [UserDataKind.Skills] = UserDataSync.PageRefreshOnly,
                [UserDataKind.History] = SyncHistoryAsync,
            },
            SettingsSyncBridge.From(SettingsSync), FetchQuotaAsync, null, null);

        // Data revisions carried by each new quota are forwarded, so user data sync can see which
        // kinds changed on the server.
        Entitlements.Changed += () => UserDataSync.OnQuota(Entitlements.Quota?.DataRevs);

        Hotkeys = new Win32HotkeyListener(null);
        // Order matters: bindings first, then the stored gesture, then the custom shortcuts, then
        // the effective gesture, which folds in the quick shortcut read before the shortcut
        // update.
        Hotkeys.UpdateBindings(Bindings());
        Hotkeys.Gesture = SettingsPageState.ParseDictateGesture(Preferences.Load().String("zendalin.windows.dictateGesture", null));
        var quickShortcut = CurrentDictateShortcut();
        Hotkeys.UpdateDictateShortcuts(CustomDictateShortcuts());
        Hotkeys.Gesture = SettingsPageState.EffectiveDictateGesture(Hotkeys.Gesture, quickShortcut);

        Capture = new WaveInAudioCapture();
        // Assembly metadata supplies the voice focus bundle name and its SHA-256. A missing key
        // yields null.
        var metadata = typeof(AppServices).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
        // Speech packs live under the data directory, or under a Zendalin folder in
        // LocalApplicationData when none is given.
        speechPacks = new WindowsSpeechPacks(
            Path.Combine(
                dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin"),
                "speech-packs"),
            Config.BaseUrl,
            Http);
        // The testing switch is read through a delegate, so it follows entitlement changes.
        SpeechPacks.Testing = () => Entitlements.Current?.SpeechPackTesting;
        // Checked again on every entitlement change and once now, so a model is warmed as soon as
        // a feature that needs it is allowed.
        Entitlements.Changed += EnsureLocalSpeechReady;
        EnsureLocalSpeechReady();
        // The voice focus folder follows the same data directory fallback as the speech packs.
        voiceFocus = new WindowsVoiceFocus(
            Path.Combine(dataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Zendalin", "voice-focus"),
            metadata.FirstOrDefault(x => x.Key == "ZendalinVoiceFocusBundle")?.Value,
            metadata.FirstOrDefault(x => x.Key == "ZendalinVoiceFocusSha256")?.Value);
        VoiceFocus.Config = () => Entitlements.Current?.VoiceFocus;
        // The preferred microphone is applied before any session is created, so the first
        // recording uses it.
        Capture.PreferredDeviceName = Preferences.Load().String("zendalin.windows.preferredMicrophoneId", null);
        // Capture PCM goes to whichever caption feed is current; Volatile.Read is needed because
        // the feed is swapped on other threads.
        Capture.PcmAvailable += (data, sampleRate) => Volatile.Read(ref pcmFeed)?.Offer(data, sampleRate);

        TextTarget = new UiaTextTarget(null, null);
        DeliveryLog = new DeliveryLogWriter(null);
        TextTarget.TraceSink = DeliveryLog.Write;

        // Learned words are re-raised through DictLearned so views do not subscribe to the
        // learning session directly.
        dictLearn = new DictateLearningSession(DeliverDictateLearningAsync, null, null);
        dictLearn.Learned += word => DictLearned?.Invoke(word);
        // Deliveries and dictionary deletions left pending from earlier runs are flushed at
        // startup without waiting for them.
        _ = Backend.DeliverDictateLearningAsync(null, null);
        _ = Backend.DeliverDictionaryDeletionsAsync();
        // The Enter key is reported to the learning session as one of its signals.
        Hotkeys.EnterPressed += dictLearn.NotifyEnterPressed;

        NetworkStatus = new SystemNetworkStatus();

        // Most arguments are delegates read on each use, so recording limits, offline state,
        // history retention, the offline locale and the speaker filter follow the latest settings
        // and entitlements.
        Dictation = new DictateSession(
            Capture,
            TextTarget,
            Backend.DictateAsync,
            BuildDictateContext,
            WaveInAudioCapture.SampleRate,
            () => RecordingLimit.MaxSeconds(),
            null,
            Backend.ProbeAsync,
            () => NetworkStatus.IsOffline,
            () => HistoryRetentionSetting != HistoryRetentionPeriod.Off,
            Backend.DictateStreamAsync,
            () => OfflineSpeechLocale,
            TranscribeWithDictationGateAsync,
            CreateSpeakerFilter,
            GetShortOfflineLimit,
            TranscribeOnDeviceAsync,
            Capture.StartUploadStream);

        ScreenCapture = new PrintWindowScreenCapture();
        Startup = new StartupRegistration();

        // Loaded before Ask is built, because Ask reads TranslationTargetSetting through a
        // delegate.
        ReloadTranslationTarget();
        var capture = Capture; var target = TextTarget;
        Func<byte[], int?, AskContext, bool, byte[]?, bool, CancellationToken, Task<AskResult>> askSend = SendAskAsync;
        Func<CancellationToken, Task<byte[]?>> captureImage = CaptureScreenContextAsync;
        // Ask shares the capture device and text target with dictation, and gets both plain and
        // streaming senders for asking and translating.
        Ask = new AskSession(
            capture, target, askSend,
            BuildAskContext,
            captureImage,
            WaveInAudioCapture.SampleRate,
            () => RecordingLimit.MaxSeconds(),
            null,
            TextTarget.ReadClipboardText,
            TranslateAsync,
            () => TranslationTargetSetting,
            action => FeatureGate.StateOf(action, Entitlements.Current),
            () => CursorContext,
            IsScreenContextOn,
            IsKnowledgeAvailable,
            RefineTranscriptAsync,
            Backend.ProbeAsync,
            () => NetworkStatus.IsOffline,
            () => HistoryRetentionSetting != HistoryRetentionPeriod.Off,
            SendAskStreamingAsync,
            TranslateStreamingAsync);

        // Ask state changes have three handlers: knowledge refresh on entering recording, quota
        // refresh on rejection codes, and cues with history, which is subscribed below.
        NetworkStatus.Changed += OnNetworkChanged;
        Ask.StateChanged += OnAskStageChanged;
        Ask.StateChanged += OnAskStateForRejection;
        // Every 250 ms both sessions check recording limits and network state.
        sweepTimer = new System.Threading.Timer(SweepSessions, null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        remoteConfigTimer = new System.Threading.Timer(RefreshRemoteConfigTick, null, RemoteConfigInitialDelay, RemoteConfigFallbackInterval);

        Arbiter = new AudioArbiter();
        // The default voice device copies the preferred microphone now; SetPreferredMicrophone
        // keeps it in step later.
        VoiceAudio = voiceAudio ?? new VoiceCaptureDspDevice { PreferredDeviceName = Capture.PreferredDeviceName };

        // These handlers derive cues, captions and history from consecutive states.
        Dictation.StateChanged += OnDictationState; Ask.StateChanged += OnAskState;

        // Applies the cached dictionary, phrases and knowledge at startup, so context is available
        // before any network refresh.
        foreach (var kind in new[] { UserDataKind.Dictionary, UserDataKind.Phrases, UserDataKind.Knowledge })
        {
            OnContextCacheChanged(kind);
        }
    }

    /// <summary>
    /// Location is switched first, then the resulting enabled and granted flags are persisted. When
    /// enabled, a background refresh fetches a first position. The returned value is the actual
    /// state, which may stay off.
    /// </summary>
    public async Task<bool> SetLocationEnabledAsync(bool enabled)
    {
        await Location.SetEnabledAsync(enabled, default);
        Preferences.Update(WithLocationState);
        if (Location.Enabled)
        {
            ObserveFaults(Task.Run(() => Location.RefreshAsync()));
        }
        // Listeners of TranslationTargetChanged are notified on every call, as they are when the
        // permission is lost.
        TranslationTargetChanged?.Invoke();
        return Location.Enabled;
    }

    public IReadOnlyList<ServerPhrase> VoicePhrases => PhrasesForAccount(CurrentAccount());

    /// <summary>
    /// The snapshot is read once, so account and phrases come from the same write. A null account
    /// or a different owner gets an empty list, never another account's phrases.
    /// </summary>
    public IReadOnlyList<ServerPhrase> PhrasesForAccount(string? account)
    {
        var snapshot = Volatile.Read(ref voicePhrases);
        if (account == null || account != snapshot.Account)
        {
            return Array.Empty<ServerPhrase>();
        }
        return snapshot.Phrases;
    }

    /// <summary>
    /// Returns false when signed out, when the account changed, or when a newer sync or cache
    /// update happened during the fetch. Example: sync A takes generation 1 and sync B takes 2; A
    /// finishes last, sees 2, and drops its result. The result goes to the context cache, not
    /// directly to the snapshot.
    /// </summary>
    public async Task<bool> SyncVoicePhrasesAsync(CancellationToken ct = default)
    {
        var account = CurrentAccount();
        if (account == null) return false;
        var generation = Interlocked.Increment(ref voicePhraseGeneration);
        var phrases = await Backend.GetPhrasesAsync(ct);
        if (account != CurrentAccount() || generation != Volatile.Read(ref voicePhraseGeneration) || ct.IsCancellationRequested)
        {
            return false;
        }
        ContextCache.Store(UserDataKind.Phrases, phrases);
        return true;
    }

    /// <summary>
    /// Stops user data sync and the quota loop before disposing the timers that could restart work,
    /// then disposes location, remote config and the context cache.
    /// </summary>
    public void StopBackgroundContext()
    {
        UserDataSync.Stop();
        StopQuotaLoop();
        locationTimer.Dispose();
        remoteConfigTimer.Dispose();
        sweepTimer.Dispose();
        Location.Dispose();
        RemoteConfig.Dispose();
        ContextCache.Dispose();
    }

    public RemoteConfigRefresh RemoteConfig => remoteConfigRefresh;

    public CursorContextConfig CursorContext => Volatile.Read(ref cursorContext);

    public Task RefreshRemoteConfigAsync() => RemoteConfig.RefreshAsync(false);

    /// <summary>
    /// Documents that are no longer current are ignored, so an older document arriving late cannot
    /// overwrite a newer one. Glow, cursor context and the Google flag change together under
    /// remoteConfigGate. The event fires only when the Google flag actually flipped.
    /// </summary>
    private void ApplyRemoteConfig(RemoteConfigDocument document)
    {
        bool googleChanged;
        lock (remoteConfigGate)
        {
            if (document != RemoteConfig.Current) return;
            CapsuleGlow.Current = CapsuleGlow.ParseConfig(document.Json);
            Volatile.Write(ref cursorContext, CursorContextConfig.ParseConfig(document.Json));
            var google = GoogleSignInRules.EnabledInConfig(document.Json);
            googleChanged = google != googleSignInEnabled;
            googleSignInEnabled = google;
        }
        if (googleChanged) GoogleSignInChanged?.Invoke();
    }

    /// <summary>Whether the remote config offers Google sign-in.</summary>
    public bool GoogleSignInEnabled => googleSignInEnabled;

    /// <summary>
    /// Reading Exception marks a faulted task's error as observed, so it is not reported as
    /// unobserved. A completed task is read at once; a pending one gets a continuation that runs
    /// only on fault.
    /// </summary>
    private static void ObserveFaults(Task task)
    {
        if (task.IsCompleted)
        {
            _ = task.Exception;
            return;
        }
        task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The token is taken before any check, so a new start always supersedes older announcements.
    /// The inventory read runs on the thread pool. The announcement is dropped when MicrophoneHint
    /// says not to announce, when a newer announcement began, or when capture stopped. Errors are
    /// swallowed.
    /// </summary>
    private void AnnounceMicrophone(OverlaySource source)
    {
        var token = Interlocked.Increment(ref microphoneAnnouncementToken);
        if (!Capture.IsCapturing) return;
        var opened = Capture.OpenedDevice;
        if (opened is null) return;
        Task.Run(() =>
        {
            try
            {
                var snapshot = WindowsMicrophoneInventory.Read(opened.DeviceNumber, opened.ProductName);
                if (snapshot is null) return;
                if (!MicrophoneHint.Note(snapshot.UsedId, snapshot.HardwareInputs, Preferences)
                    || Interlocked.Read(ref microphoneAnnouncementToken) != token
                    || !Capture.IsCapturing)
                {
                    return;
                }
                MicrophoneAnnounced?.Invoke(snapshot.UsedName, source);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Binds delivery to the account signed in at the moment of delivery.
    /// </summary>
    private Task<string?> DeliverDictateLearningAsync(DictateLearningOutcome outcome) =>
        DeliverDictateLearningAsync(outcome, CurrentAccount());

    /// <summary>
    /// After each delivery, pending dictionary deletions are flushed. A non-null option triggers a
    /// cache refresh for the same account; neither task is awaited.
    /// </summary>
    private async Task<string?> DeliverDictateLearningAsync(DictateLearningOutcome outcome, string? account)
    {
        var option = await Backend.DeliverDictateLearningAsync(outcome, account).ConfigureAwait(false);
        _ = Backend.DeliverDictionaryDeletionsAsync();
        if (option is not null)
        {
            _ = RefreshDictionaryCacheAsync(account);
        }
        return option;
    }

    /// <summary>
    /// The cache is written on the UI thread, and only if the account is still signed in, so a late
    /// response never lands in another account's cache. All failures are dropped.
    /// </summary>
    private async Task RefreshDictionaryCacheAsync(string? account)
    {
        try
        {
            var terms = await Backend.GetDictionaryAsync(default).ConfigureAwait(false);
            OnUiThread(() =>
            {
                if (account != null && account == CurrentAccount())
                {
                    CacheDictionary(terms);
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The local cache is updated first, on the UI thread; a null result from
    /// CachedDictionaryWithout leaves preferences untouched. The backend deletion is queued
    /// separately on the thread pool, and both swallow errors.
    /// </summary>
    public void QueueDictionaryDeletion(string term)
    {
        OnUiThread(() =>
        {
            try
            {
                Preferences.Update(p =>
                {
                    var without = DictLearnUndo.CachedDictionaryWithout(p.String("zendalin.windows.cache.dictionary", null), term);
                    return without == null ? p : p.With("zendalin.windows.cache.dictionary", without);
                });
            }
            catch (Exception)
            {
            }
        });
        Task.Run(async () =>
        {
            try
            {
                await Backend.QueueDictionaryDeletionAsync(term).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Runs inline when there is no WPF application or the caller is already on its thread;
    /// otherwise the action is posted and not awaited. Failures to post are swallowed.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        try
        {
            dispatcher.InvokeAsync(action);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The draft and the cue are derived from the previous and new state under the gate, so two
    /// fast transitions cannot both see the same previous state. Captions, cues and the microphone
    /// announcement follow outside the lock. The timestamp is taken before queuing the append, and
    /// append failures are kept for LastHistoryError.
    /// </summary>
    private void OnAskState(AskSessionState state)
    {
        HistoryEntryDraft? draft;
        DictateAudioCue cue;
        lock (askAudioGate)
        {
            draft = AskHistoryRecording.ForTransition(lastAskAudioState, state);
            cue = DictateAudioCues.ForTransition(lastAskAudioState, state);
            lastAskAudioState = state;
        }
        UpdateCaptionFeed();
        PlayCue(cue);
        if (cue == DictateAudioCue.RecordingStarted)
        {
            AnnounceMicrophone(OverlaySource.Ask);
        }
        if (draft is null) return;
        var recordedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Task.Run(() =>
        {
            try
            {
                History.AppendRecorded(draft.Kind, draft.OutputText, recordedAt, draft.Status, draft.RequestId, draft.Wav,
                    draft.InputText, draft.TaskLabel, draft.SourceVerb);
            }
            catch (Exception e)
            {
                lastHistoryError = e.GetType().Name + ": " + e.Message;
            }
        });
    }

    /// <summary>
    /// Uses askAudioGate too, so the caption feed sees both sessions' latest stages together.
    /// Learning stops when a new recording starts or when insertion was missed.
    /// </summary>
    private void OnDictationState(DictateSessionState state)
    {
        HistoryEntryDraft? draft;
        DictateAudioCue cue;
        lock (askAudioGate)
        {
            draft = DictateHistoryRecording.ForTransition(lastDictateAudioState, state);
            cue = DictateAudioCues.ForTransition(lastDictateAudioState, state);
            lastDictateAudioState = state;
        }
        UpdateCaptionFeed();
        if (state.Stage == DictateStage.Recording || state.InsertionMissed)
        {
            dictLearn.Stop();
        }
        // Learning begins only for a recorded draft whose text was actually inserted and that has
        // a request id, text and a reader from the text target.
        if (draft is not null
            && state.Delivery == TextDeliveryOutcome.Inserted
            && state.RequestId is { } requestId
            && state.Text is { } text
            && TextTarget.TakeDictateLearningReader() is { } reader)
        {
            // The account is captured now. A later delivery under a different account, or after
            // sign-out, resolves to null instead of being sent.
            var account = CurrentAccount();
            dictLearn.Begin(requestId, text, state.LearningBefore, state.LearningAfter, reader,
                outcome => account == null || account != CurrentAccount()
                    ? Task.FromResult<string?>(null)
                    : DeliverDictateLearningAsync(outcome, account),
                TextTarget.TakeDictateLearningFinalReader());
        }
        PlayCue(cue);
        if (cue == DictateAudioCue.RecordingStarted)
        {
            AnnounceMicrophone(OverlaySource.Dictate);
        }
        if (draft is null) return;
        // The outer catch covers failures to queue the task; the inner catch covers failures of
        // the append itself.
        try
        {
            var recordedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Task.Run(() =>
            {
                try
                {
                    History.AppendRecorded(draft.Kind, draft.OutputText, recordedAt, draft.Status, draft.RequestId, draft.Wav,
                        null, null, null);
                }
                catch (Exception e)
                {
                    lastHistoryError = e.GetType().Name + ": " + e.Message;
                }
            });
        }
        catch (Exception e)
        {
            lastHistoryError = e.GetType().Name + ": " + e.Message;
        }
    }

    /// <summary>
    /// Returns false when the recording file is gone, the transcript is blank or the retry cannot
    /// be marked; cancellation propagates and other errors are recorded.
    /// </summary>
    public async Task<bool> RetryTranscriptionAsync(InteractionLog log, CancellationToken ct = default)
    {
        var path = History.RecordingPath(log.AudioFileName);
        if (path == null) return false;
        try
        {
            var audio = await Task.Run(() =>
            {
                var raw = File.ReadAllBytes(path);
                return HistoryRecordingExport.IsWav(raw) ? raw : HistoryRecordingExport.ToWav(raw);
            }, ct).ConfigureAwait(false);
            // Subtracts the 44-byte WAV header and treats 32 bytes as one millisecond: 320,044
            // bytes give 10,000 ms. Max keeps files shorter than the header at 0.
            var durationMs = Math.Max(0, audio.Length - 44) / 32;
            var result = await Backend.DictateAsync(audio, durationMs, BuildDictateContext(), ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(result.Text)) return false;
            return History.MarkRetrySucceeded(log.Id, result.Text, result.RequestId);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            lastHistoryError = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// One preference snapshot serves both the shared context and the format. The browser title is
    /// derived from the foreground app and its window title.
    /// </summary>
    private DictateContext BuildDictateContext()
    {
        var snap = Preferences.Load();
        var shared = ResolveSharedContext(snap);
        var (bundleId, appName) = Foreground.Current();
        return new DictateContext
        {
            Dictionary = shared.Dictionary,
            SoulId = shared.SoulId,
            CustomPrompt = shared.CustomPrompt,
            FrontmostAppBundleId = bundleId,
            FrontmostAppName = appName,
            BrowserPageTitle = BrowserTitleRules.PageTitle(bundleId, Foreground.CurrentWindowTitle()),
            Format = DictationFormat.FromPreferences(snap),
        };
    }

    /// <summary>
    /// Automatic translation sends neither target field. The quick intent is set only for the
    /// Translate action, and knowledge retrieval is always off here.
    /// </summary>
    private AskContext BuildAskContext(HotkeyAction action)
    {
        var shared = ResolveSharedContext();
        var snap = Preferences.Load();
        var (bundleId, appName) = Foreground.Current();
        var target = SettingsPageState.ParseTranslation(snap.String("zendalin.windows.translationTargetLanguage", null));
        return new AskContext
        {
            Locale = Location.Display,
            QuickIntent = action == HotkeyAction.Translate ? "translate" : null,
            KbRetrieval = false,
            SoulId = shared.SoulId,
            CustomPrompt = shared.CustomPrompt,
            FrontmostAppBundleId = bundleId,
            FrontmostAppName = appName,
            TranslationTargetLanguage =
                target == TranslationTarget.Automatic ? null : SettingsPageState.WireName(target),
            TranslationTargetLanguageCode =
                target == TranslationTarget.Automatic ? null : SettingsPageState.ToPersisted(target),
        };
    }

    /// <summary>
    /// Stops learning and clears knowledge availability so nothing from the previous account is
    /// used.
    /// </summary>
    public void CancelAccountTasks()
    {
        dictLearn.Stop();
        Volatile.Write(ref knowledgeItemsExist, false);
        Ask.SetKnowledgeEnabled(false);
    }

    /// <summary>
    /// Knowledge counts as available only when at least one item is enabled; the Ask session then
    /// rechecks availability.
    /// </summary>
    public void ApplyKnowledge(IReadOnlyList<KnowledgeItem> items)
    {
        Volatile.Write(ref knowledgeItemsExist, items.Any(item => item.IsEnabled));
        Ask.RefreshKnowledgeAvailability();
    }

    /// <summary>
    /// Only one refresh runs at a time. The result applies only if the account is unchanged, fetch
    /// errors are dropped, and the finally block always releases the claim.
    /// </summary>
    private async Task RefreshKnowledgeItemsAsync()
    {
        if (Interlocked.Exchange(ref knowledgeRefreshRunning, 1) != 0) return;
        var account = CurrentAccount();
        try
        {
            var items = await Backend.GetKnowledgeAsync(default);
            if (account == CurrentAccount())
            {
                ApplyKnowledge(items);
            }
        }
        catch
        {
        }
        finally
        {
            Volatile.Write(ref knowledgeRefreshRunning, 0);
        }
    }

    public TranslationTarget TranslationTargetSetting =>
        (TranslationTarget)Volatile.Read(ref translationTargetSetting);

    /// <summary>
    /// Persists first, then updates the cached value, pushes it to Ask with faults observed, and
    /// notifies listeners.
    /// </summary>
    public void SetTranslationTarget(TranslationTarget target)
    {
        Preferences.Update(p => p.With("zendalin.windows.translationTargetLanguage", SettingsPageState.ToPersisted(target)));
        Volatile.Write(ref translationTargetSetting, (int)target);
        ObserveFaults(Ask.SetTranslationTargetAsync(target, default));
        TranslationTargetChanged?.Invoke();
    }

    /// <summary>
    /// Both the capture device and the voice device get the new id, so dictation, ask and voice
    /// dialog use the same microphone.
    /// </summary>
    public void SetPreferredMicrophone(string? deviceId)
    {
        Preferences.Update(p => p.With("zendalin.windows.preferredMicrophoneId", deviceId));
        Capture.PreferredDeviceName = deviceId;
        VoiceAudio.PreferredDeviceName = deviceId;
        PreferredMicrophoneChanged?.Invoke();
    }

    /// <summary>
    /// Rereads the persisted target; also called after settings sync adopts a new value.
    /// </summary>
    public void ReloadTranslationTarget()
    {
        Volatile.Write(ref translationTargetSetting,
            (int)SettingsPageState.ParseTranslation(Preferences.Load().String("zendalin.windows.translationTargetLanguage", null)));
    }

    /// <summary>
    /// Null when no attempt was saved or the stored value cannot be deserialized.
    /// </summary>
    public DateTimeOffset? ReadLastUpdateCheck() =>
        UpdateCheckSchedule.Deserialize(Preferences.Load().String("zendalin.windows.update.lastCheckAttemptedAtMs", null));

    public void SaveLastUpdateCheck(DateTimeOffset attemptedAt)
    {
        Preferences.Update(p => p.With("zendalin.windows.update.lastCheckAttemptedAtMs", UpdateCheckSchedule.Serialize(attemptedAt)));
    }

    /// <summary>
    /// PendingUpdate is kept only when an update exists; a result with no update leaves any earlier
    /// pending one in place.
    /// </summary>
    public async Task<UpdateAvailability> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var candidates = await Backend.GetChangelogAsync(ct);
        var availability = UpdateCheck.Evaluate(candidates, VersionInfo.Display, VersionInfo.Build);
        if (availability.HasUpdate)
        {
            PendingUpdate = availability;
        }
        return availability;
    }

    /// <summary>
    /// Falls back to the installed executable path when the process path is unknown.
    /// </summary>
    public UpdateFlow CreateUpdateFlow() => new(
        new UpdateHost(Http, Installer), VersionInfo.UpdatePublicKey,
        VersionInfo.Display, VersionInfo.Build,
        SelfInstaller.LocalAppData, Environment.ProcessPath ?? SelfInstaller.InstalledExe,
        Environment.ProcessId);

    /// <summary>True once the user has declined to install.</summary>
    public bool IsInstallDeclined() =>
        Preferences.Load().Bool("zendalin.windows.install.declined", false);

    public void DeclineInstall()
    {
        Preferences.Update(p => p.With("zendalin.windows.install.declined", true));
    }

    /// <summary>
    /// Persists and applies at once; custom shortcuts are not touched.
    /// </summary>
    public void SetDictateGesture(DictateGesture gesture)
    {
        Preferences.Update(p => p.With("zendalin.windows.dictateGesture", SettingsPageState.ToPersisted(gesture)));
        Hotkeys.Gesture = gesture;
    }

    /// <summary>
    /// Reads the stored gesture and resolves it against the quick shortcut the same way the
    /// constructor does.
    /// </summary>
    public DictateGesture DictateGesture() =>
        SettingsPageState.EffectiveDictateGesture(
            SettingsPageState.ParseDictateGesture(Preferences.Load().String("zendalin.windows.dictateGesture", null)),
            CurrentDictateShortcut());

    public KeyboardShortcut? CurrentDictateShortcut() =>
        KeyboardShortcut.FromPersisted(Preferences.Load().String("zendalin.windows.dictateShortcut", null));

    /// <summary>
    /// A persisted empty array is an explicit empty list and returns empty. A non-empty array whose
    /// entries are all invalid falls back to the single shortcut. Example: ["bad"] yields no valid
    /// shortcut, so the single one is returned. Invalid JSON takes the same fallback.
    /// </summary>
    public IReadOnlyList<KeyboardShortcut> CustomDictateShortcuts()
    {
        var raw = Preferences.Load().String("zendalin.windows.dictateShortcuts", null);
        try
        {
            if (raw != null && JsonSerializer.Deserialize<string[]>(raw) is { } persisted)
            {
                var shortcuts = persisted
                    .Select(s => KeyboardShortcut.FromPersisted(s))
                    .OfType<KeyboardShortcut>()
                    .Where(s => s.Validate() == ShortcutProblem.None)
                    .Distinct()
                    .ToArray();
                if (persisted.Length == 0 || shortcuts.Length != 0)
                {
                    return shortcuts;
                }
            }
        }
        catch (JsonException)
        {
        }
        var single = CurrentDictateShortcut();
        if (single is null)
        {
            return Array.Empty<KeyboardShortcut>();
        }
        return [single];
    }

    /// <summary>
    /// The new shortcut goes first; Distinct keeps first occurrences, so an existing copy of it is
    /// dropped from its old position.
    /// </summary>
    public void AddDictateShortcut(KeyboardShortcut shortcut)
    {
        SetCustomDictateShortcuts(new[] { shortcut }.Concat(CustomDictateShortcuts()));
    }

    /// <summary>
    /// If any shortcut is already owned by another action, the whole set is rejected without a
    /// change. An empty set disables the gesture; otherwise it becomes Custom. The first shortcut
    /// is also stored as the single shortcut, or an empty string when there is none.
    /// </summary>
    public void SetCustomDictateShortcuts(IEnumerable<KeyboardShortcut> shortcuts)
    {
        var unique = shortcuts.Distinct().ToArray();
        var bindings = Bindings();
        if (unique.Any(shortcut => bindings.OwnerOf(shortcut, HotkeyAction.Dictate) is not null)) return;
        var gesture = unique.Length == 0 ? Zendalin.Core.Input.DictateGesture.Disabled : Zendalin.Core.Input.DictateGesture.Custom;
        Preferences.Update(p => p
            .With("zendalin.windows.dictateShortcut", unique.FirstOrDefault()?.ToPersisted() ?? "")
            .With("zendalin.windows.dictateShortcuts", JsonSerializer.Serialize<IEnumerable<string>>(unique.Select(s => s.ToPersisted())))
            .With("zendalin.windows.dictateGesture", SettingsPageState.ToPersisted(gesture)));
        Hotkeys.UpdateDictateShortcuts(unique);
        Hotkeys.Gesture = gesture;
    }

    public string DictateGestureTitle() =>
        SettingsPageState.DictateGestureTitle(DictateGesture(), CurrentDictateShortcut());

    public HotkeyBindings Bindings() =>
        HotkeyBindings.FromPersisted(Preferences.Load().String("zendalin.windows.hotkeyBindings", null));

    public void SetBindings(HotkeyBindings next)
    {
        ArgumentNullException.ThrowIfNull(next);
        Preferences.Update(p => p.With("zendalin.windows.hotkeyBindings", next.ToPersisted()));
        Hotkeys.UpdateBindings(next);
    }

    /// <summary>
    /// Resets bindings and the gesture and removes both shortcut keys, then applies the same values
    /// to the listener.
    /// </summary>
    public void RestoreDefaultShortcuts()
    {
        Preferences.Update(p => p
            .With("zendalin.windows.hotkeyBindings", HotkeyBindings.Default.ToPersisted())
            .With("zendalin.windows.dictateGesture", SettingsPageState.ToPersisted(Zendalin.Core.Input.DictateGesture.CtrlWin))
            .Without("zendalin.windows.dictateShortcut")
            .Without("zendalin.windows.dictateShortcuts"));
        Hotkeys.UpdateBindings(HotkeyBindings.Default);
        Hotkeys.UpdateDictateShortcuts(Array.Empty<KeyboardShortcut>());
        Hotkeys.Gesture = Zendalin.Core.Input.DictateGesture.CtrlWin;
    }

    /// <summary>
    /// Stored as one semicolon-joined string; ResolveSharedContext splits it on ';', trims entries
    /// and drops empty ones.
    /// </summary>
    public void CacheDictionary(IReadOnlyList<string> terms)
    {
        Preferences.Update(p => p.With("zendalin.windows.cache.dictionary", string.Join(';', terms)));
    }

    /// <summary>
    /// Resolving against a list holding only this soul yields the id or prompt to cache. Nulls are
    /// stored as empty strings, so the cached values can always be compared as strings.
    /// </summary>
    public void CacheActiveSoul(Soul soul)
    {
        var shared = SharedContextSnapshot.Resolve(Array.Empty<string>(), soul.Id, [soul]);
        Preferences.Update(p => p
            .With("zendalin.windows.cache.activeSoulId", shared.SoulId ?? "")
            .With("zendalin.windows.cache.activeSoulPrompt", shared.CustomPrompt ?? "")
            .With("zendalin.windows.cachedActiveSoulEmoji", soul.Emoji ?? ""));
    }

    /// <summary>
    /// Any failure, including cancellation, yields null.
    /// </summary>
    public async Task<Soul?> GetActiveSoulAsync(CancellationToken ct = default)
    {
        try
        {
            return (await activeSoulRefresh.RefreshAsync(ct)).Active;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Captures the account together with the three cached soul values; nulls become empty strings
    /// as in CacheActiveSoul.
    /// </summary>
    internal SoulCacheStamp BuildSoulCacheStamp()
    {
        var snap = Preferences.Load();
        return new SoulCacheStamp(CurrentAccount(),
            snap.String("zendalin.windows.cache.activeSoulId", "") ?? "",
            snap.String("zendalin.windows.cache.activeSoulPrompt", "") ?? "",
            snap.String("zendalin.windows.cachedActiveSoulEmoji", "") ?? "");
    }

    /// <summary>
    /// Runs inline when there is no dispatcher or the caller owns it. Once shutdown has begun, it
    /// returns a not-accepted result with no soul instead of invoking.
    /// </summary>
    private static async Task<ActiveSoulRefreshResult> RunOnUiThreadAsync(Func<ActiveSoulRefreshResult> work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return work();
        }
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return new ActiveSoulRefreshResult(false, null);
        }
        return await dispatcher.InvokeAsync(work);
    }

    public void SetCachedPro(bool isPro)
    {
        Preferences.Update(p => p.With("zendalin.windows.cache.isPro", isPro));
    }

    /// <summary>
    /// Does nothing when signed out or when the throttle refuses; the fetch itself runs on the
    /// thread pool.
    /// </summary>
    public void RequestQuotaRefresh()
    {
        if (Tokens.Get() == null || !quotaRecoveryRetry.TryBegin(DateTimeOffset.UtcNow)) return;
        Task.Run(() => RequestQuotaRefreshAsync());
    }

    public Task RequestQuotaRefreshAsync() => FetchQuotaAsync(default);

    /// <summary>
    /// The account is captured before the request. If it changed by the time the quota arrives, the
    /// quota is discarded and false is returned. Any failure, including cancellation, returns
    /// false.
    /// </summary>
    public async Task<bool> FetchQuotaAsync(CancellationToken ct = default)
    {
        var account = CurrentAccount();
        try
        {
            var quota = await Backend.GetQuotaAsync(ct).ConfigureAwait(false);
            if (CurrentAccount() != account) return false;
            Entitlements.ApplyQuota(quota);
            QuotaRefreshed?.Invoke(quota);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public RecordingLimitSource RecordingLimit => recordingLimit;

    /// <summary>
    /// Restarted on the thread pool with faults observed, so callers never block on the loop.
    /// </summary>
    public void RestartQuotaLoop()
    {
        ObserveFaults(Task.Run(() => quotaLoop.Restart()));
    }

    public void StopQuotaLoop()
    {
        quotaLoop.Stop();
    }

    /// <summary>
    /// Restarts the whole loop, throttled separately from single quota refreshes.
    /// </summary>
    public void RetryQuotaRefresh()
    {
        if (Tokens.Get() == null || !tierBillingRetry.TryBegin(DateTimeOffset.UtcNow)) return;
        RestartQuotaLoop();
    }

    internal bool IsLoggedIn() => AuthGate.IsLoggedIn(Tokens.Get(), DateTimeOffset.UtcNow);

    private string? CurrentAccount() => AccountKey.Of(Tokens.Get());

    public bool IsCachedPro() => Preferences.Load().Bool("zendalin.windows.cache.isPro", false);

    public UserDataSync UserDataSync => userDataSync;

    public AccountContextCache ContextCache => contextCache;

    /// <summary>
    /// Passes the server revision for the kind from the latest quota, or null when unknown; force
    /// is passed along to the cache.
    /// </summary>
    public Task<bool> RefreshUserDataAsync(UserDataKind kind, bool force = false) =>
        ContextCache.RefreshAsync(kind, Entitlements.Quota?.DataRevs?.Of(kind), force);

    /// <summary>
    /// Only Dictionary, Phrases and Knowledge are cached this way; any other kind throws. The
    /// result is serialized with its runtime type, so the cache can read it back as that type.
    /// </summary>
    private async Task<string> FetchUserDataJsonAsync(UserDataKind kind, CancellationToken ct)
    {
        object data;
        switch (kind)
        {
            case UserDataKind.Dictionary:
            {
                // Pending deletions are sent before the snapshot is read, so the snapshot already
                // reflects them.
                await Backend.DeliverDictionaryDeletionsAsync().ConfigureAwait(false);
                var terms = await Backend.GetDictionarySnapshotAsync(ct).ConfigureAwait(false);
                IReadOnlyDictionary<string, DictionaryTermSource> sources = new Dictionary<string, DictionaryTermSource>();
                try
                {
                    // Sources are optional: only terms present in the snapshot are kept, and the
                    // first detail wins for duplicates. A failure leaves sources empty unless
                    // cancellation was requested.
                    var details = await Backend.GetDictionaryDetailAsync(ct).ConfigureAwait(false);
                    sources = details
                        .Where(detail => terms.Contains(detail.Term))
                        .GroupBy(detail => detail.Term)
                        .ToDictionary(group => group.Key, group => group.First().Source);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                }
                data = new DictionaryContextData(terms, sources);
                break;
            }
            case UserDataKind.Phrases:
                data = await Backend.GetPhraseSnapshotAsync(ct).ConfigureAwait(false);
                break;
            case UserDataKind.Knowledge:
                data = await Backend.GetKnowledgeSnapshotAsync(ct).ConfigureAwait(false);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
        return JsonSerializer.Serialize(data, data.GetType());
    }

    /// <summary>
    /// Dictionary entries go to the preference cache used by context building, phrases replace the
    /// account snapshot, and knowledge updates availability. Other kinds are ignored.
    /// </summary>
    private void OnContextCacheChanged(UserDataKind kind)
    {
        switch (kind)
        {
            case UserDataKind.Dictionary:
                if (ContextCache.Read<DictionaryContextData>(kind) is { } dictionary)
                {
                    CacheDictionary(dictionary.Entries);
                }
                break;
            case UserDataKind.Phrases:
                if (ContextCache.Read<PhraseList>(kind) is { } phrases)
                {
                    // Bumping the generation makes any sync still in flight discard its older
                    // result.
                    Interlocked.Increment(ref voicePhraseGeneration);
                    Volatile.Write(ref voicePhrases, new VoicePhraseSnapshot(CurrentAccount(), phrases.Phrases));
                }
                break;
            case UserDataKind.Knowledge:
                if (ContextCache.Read<KnowledgeItem[]>(kind) is { } items)
                {
                    ApplyKnowledge(items);
                }
                break;
        }
    }

    private async Task<bool> RefreshDictionaryAsync(CancellationToken ct) =>
        await RefreshUserDataAsync(UserDataKind.Dictionary, false).ConfigureAwait(false);

    /// <summary>
    /// With the knowledge feature off there is nothing to refresh, and that counts as success.
    /// </summary>
    private async Task<bool> RefreshKnowledgeAsync(CancellationToken ct)
    {
        if (!FeatureGate.IsOn(FeatureGate.Feature.KnowledgeBase, Entitlements.Current)) return true;
        return await RefreshUserDataAsync(UserDataKind.Knowledge, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Success means the refresh was accepted, not that a soul was found.
    /// </summary>
    private async Task<bool> RefreshSoulAsync(CancellationToken ct) =>
        (await activeSoulRefresh.RefreshAsync(ct).ConfigureAwait(false)).Accepted;

    private Task<bool> RefreshPhrasesAsync(CancellationToken ct) =>
        RefreshUserDataAsync(UserDataKind.Phrases, false);

    private Task<bool> SyncHistoryAsync(CancellationToken ct) =>
        HistorySync.SyncNowAsync(DateTimeOffset.UtcNow, ct);

    public SettingsSyncCoordinator SettingsSync => settingsSync;

    public CloudClipboardSync Clipboard => clipboard;

    /// <summary>
    /// Persists the choice, resets clipboard sync state (and syncs consent ownership when
    /// enabling), stops any running settings sync, then requests a manual run only when enabling.
    /// </summary>
    public void SetSettingsSyncEnabled(bool enabled)
    {
        SettingsSyncPreference.SetEnabled(Preferences, enabled);
        Clipboard.ResetSyncState();
        if (enabled) Clipboard.SyncConsentOwner();
        SettingsSync.Stop();
        if (enabled) SettingsSync.Request(SettingsSyncTrigger.Manual);
    }

    public Func<SettingShrinkPrompt, CancellationToken, Task<ShrinkDecision>>? SettingShrinkConfirmer { get; set; }

    private Task<ShrinkDecision> ConfirmSettingShrink(SettingShrinkPrompt prompt, CancellationToken ct) =>
        SettingShrinkConfirmer?.Invoke(prompt, ct) ?? Task.FromResult(ShrinkDecision.Defer); // no UI wired: halt without uploading

    /// <summary>
    /// A FeatureOff result triggers a quota refresh. Adopted settings are applied through a plan:
    /// history pruned, translation target reloaded and announced, then SettingsAdopted raised. With
    /// nothing adopted, only the quota step runs.
    /// </summary>
    private void OnSettingsSyncCompleted(SettingsSyncOutcome outcome)
    {
        if (outcome.Status == SettingsSyncStatus.FeatureOff)
        {
            RequestQuotaRefresh();
        }
        if (outcome.Adopted.Count == 0) return;
        var plan = SettingsApplyPlan.From(outcome.Adopted);
        if (plan.PruneHistory)
        {
            History.PruneToRetention(DateTimeOffset.UtcNow);
        }
        if (plan.ReloadTranslationTarget)
        {
            ReloadTranslationTarget();
            TranslationTargetChanged?.Invoke();
        }
        SettingsAdopted?.Invoke();
    }

    public HistoryRetentionPeriod HistoryRetentionSetting =>
        HistoryRetention.Parse(Preferences.Load().String("zendalin.windows.history.retention", null));

    /// <summary>
    /// Prunes immediately, so a shorter period takes effect without waiting for the next start.
    /// </summary>
    public void SetHistoryRetention(HistoryRetentionPeriod period)
    {
        Preferences.Update(p => p.With("zendalin.windows.history.retention", HistoryRetention.ToPersisted(period)));
        History.PruneToRetention(DateTimeOffset.UtcNow);
    }

    internal bool LiveCaptionsEnabled
    {
        get => Preferences.Load().Bool("voice.liveCaptions", false);
        set => Preferences.Update(p => p.With("voice.liveCaptions", value));
    }

    internal bool OfflineDictationEnabled
    {
        get => Preferences.Load().Bool("voice.offlineDictation", false);
        set => Preferences.Update(p => p.With("voice.offlineDictation", value));
    }

    internal WindowsSpeechPacks SpeechPacks => speechPacks;

    /// Warms the local speech model when any feature that needs it is on for the UI language.
    internal void EnsureLocalSpeechReady()
    {
        // The model is needed when captions or offline dictation are switched on and allowed, or
        // when the entitlements list the UI culture for short offline or device dictation.
        // Example: a UI culture of fr-FR listed in DeviceDictationLocales triggers preparation
        // even with both switches off.
        var culture = L.UiCultureName;
        var entitlements = Entitlements.Current;
        var needed =
            (LiveCaptionsEnabled && FeatureGate.IsOn(FeatureGate.Feature.LiveCaptions, entitlements))
            || (OfflineDictationEnabled && FeatureGate.IsOn(FeatureGate.Feature.OfflineDictation, entitlements))
            || entitlements?.ShortOfflineDictation?.Locales.Contains(culture, StringComparer.OrdinalIgnoreCase) == true
            || entitlements?.DeviceDictationLocales?.Contains(culture, StringComparer.OrdinalIgnoreCase) == true;
        if (needed) ObserveFaults(Task.Run(PrepareLocalSpeechAsync));
    }

    /// <summary>Speech model readiness: when the local engine cannot handle the UI culture and a
    ///   speech pack is offered for it, prepare that pack.</summary>
    public async Task PrepareLocalSpeechAsync()
    {
        // Nothing happens when the Windows engine already handles the culture, or when no pack is
        // offered for it.
        var culture = L.UiCultureName;
        if (WindowsLocalSpeech.ResolveCulture(culture) == null && SpeechPacks.Offered(culture))
        {
            await SpeechPacks.PrepareAsync(culture).ConfigureAwait(false);
        }
    }

    internal bool SpeechLanguageOffered =>
        WindowsLocalSpeech.ResolveCulture(L.UiCultureName) != null
        || SpeechPacks.Offered(L.UiCultureName);

    /// <summary>
    /// Prefers the Windows engine's culture. Otherwise it falls back to the UI culture, but only
    /// when a pack for it is installed, and to null when not.
    /// </summary>
    internal string? InstalledSpeechLocale
    {
        get
        {
            var locale = WindowsLocalSpeech.ResolveCulture(L.UiCultureName);
            if (locale == null)
            {
                if (SpeechPacks.Installed(L.UiCultureName) == null) return null;
                locale = L.UiCultureName;
            }

            return locale;
        }
    }

    /// <summary>
    /// Null unless offline dictation is both switched on and allowed. When allowed, it is the UI
    /// culture even if nothing is installed yet.
    /// </summary>
    private string? OfflineSpeechLocale
    {
        get
        {
            if (!OfflineDictationEnabled || !FeatureGate.IsOn(FeatureGate.Feature.OfflineDictation, Entitlements.Current))
                return null;
            return InstalledSpeechLocale ?? L.UiCultureName;
        }
    }

    /// <summary>
    /// Declines only when the user switched offline dictation on but the feature is not allowed;
    /// with the switch off, transcription still proceeds.
    /// </summary>
    private Task<string?> TranscribeWithDictationGateAsync(byte[] audio, string culture, CancellationToken ct)
    {
        if (OfflineDictationEnabled && !FeatureGate.IsOn(FeatureGate.Feature.OfflineDictation, Entitlements.Current))
            return Task.FromResult<string?>(null);
        return TranscribeOfflineAsync(audio, culture, ct);
    }

    /// <summary>
    /// The Windows engine is used when it handles the culture. Otherwise the culture must have an
    /// offered pack and the audio must yield 16-bit PCM, or the result is null. An installed model
    /// is used at once while preparation continues in the background; without one, the call waits
    /// for preparation, and cancellation ends that wait. Decoding runs on the thread pool.
    /// </summary>
    public async Task<string?> TranscribeOfflineAsync(byte[] pcmWavBytes, string cultureName, CancellationToken ct)
    {
        var engineCulture = WindowsLocalSpeech.ResolveCulture(cultureName);
        if (engineCulture != null)
        {
            return await WindowsLocalSpeech.TranscribeAsync(pcmWavBytes, engineCulture, ct).ConfigureAwait(false);
        }
        if (!SpeechPacks.Offered(cultureName))
        {
            return null;
        }
        var pcm = WavReader.ExtractPcm16(pcmWavBytes);
        if (pcm == null)
        {
            return null;
        }
        var installed = SpeechPacks.Installed(cultureName);
        var prepare = SpeechPacks.PrepareAsync(cultureName);
        if (installed != null)
        {
            ObserveFaults(prepare);
        }
        var model = installed ?? await prepare.WaitAsync(ct).ConfigureAwait(false);
        return await Task.Run(() =>
        {
            using var stream = new MemoryStream(pcm, false);
            return PackedSpeechRecognizer.Decode(model, cultureName, stream, null, ct);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only for UI cultures listed in DeviceDictationLocales. Without an installed locale it starts
    /// preparation and returns null, so this recording goes elsewhere. Blank text also yields null.
    /// </summary>
    private async Task<DeviceDictationTranscript?> TranscribeOnDeviceAsync(byte[] audio, CancellationToken ct)
    {
        var locale = L.UiCultureName;
        if (Entitlements.Current?.DeviceDictationLocales?.Contains(locale, StringComparer.OrdinalIgnoreCase) != true) return null;
        var installed = InstalledSpeechLocale;
        if (installed is null)
        {
            ObserveFaults(PrepareLocalSpeechAsync());
            return null;
        }

        var text = await TranscribeOfflineAsync(audio, installed, ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) ? null : new DeviceDictationTranscript(locale, text);
    }

    /// <summary>
    /// Captions run while either session is recording. The swap happens under the gate; a returned
    /// cancellation source is cancelled on the thread pool, outside the lock. All errors are
    /// swallowed.
    /// </summary>
    private void UpdateCaptionFeed()
    {
        try
        {
            CancellationTokenSource? cancellation;
            lock (askAudioGate)
            {
                var busy = lastAskAudioState?.Stage == AskStage.Recording
                    || lastDictateAudioState?.Stage == DictateStage.Recording;
                cancellation = SwapLocalCaptionFeed(busy);
            }

            if (cancellation != null) Task.Run(() =>
            {
                try
                {
                    cancellation.Cancel();
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
        }
    }

    /// Starts the caption feed while a session records; otherwise completes it and hands back its
    /// cancellation source for the caller to cancel outside the lock.
    private CancellationTokenSource? SwapLocalCaptionFeed(bool active)
    {
        // Completes the current feed, takes the cancellation source, and clears the caption only
        // if a feed was actually running.
        if (!active)
        {
            var feed = Interlocked.Exchange(ref pcmFeed, null);
            feed?.Complete();
            var cancellation = captionCancellation;
            captionCancellation = null;
            if (feed != null) LocalCaptionChanged?.Invoke(null);
            return cancellation;
        }

        // Nothing to start when a feed already runs or captions are off or not allowed.
        if (pcmFeed != null || !LiveCaptionsEnabled
            || !FeatureGate.IsOn(FeatureGate.Feature.LiveCaptions, Entitlements.Current))
            return null;

        var culture = L.UiCultureName;
        // The Windows engine is skipped after an earlier failure. The installed pack is looked up
        // only when the engine cannot serve the culture.
        var captionLocale = captionEngineFailed ? null : WindowsLocalSpeech.ResolveCulture(culture);
        var offlineModel = captionLocale == null ? SpeechPacks.Installed(culture) : null;
        if (captionLocale == null)
        {
            // Without the engine, preparation of an offered pack starts in the background. With no
            // model installed yet, a preparing message is shown for offered cultures and no feed
            // starts.
            if (SpeechPacks.Offered(culture)) ObserveFaults(SpeechPacks.PrepareAsync(culture));
            if (offlineModel == null)
            {
                if (SpeechPacks.Offered(culture))
                    LocalCaptionChanged?.Invoke(L.T("字幕模型准备中…"));
                return null;
            }
        }

        // The feed and its source are stored before the task starts, so capture PCM reaches the
        // feed from the first buffer.
        var started = new WindowsLocalSpeech.PcmFeed();
        var cancelSource = new CancellationTokenSource();
        captionCancellation = cancelSource;
        pcmFeed = started;
        // Captions from a feed that has been replaced are dropped, so a finished session cannot
        // overwrite the current caption.
        void OnCaption(string text)
        {
            if (ReferenceEquals(Volatile.Read(ref pcmFeed), started)) LocalCaptionChanged?.Invoke(text);
        }
        Task.Run(async () =>
        {
            try
            {
                try
                {
                    if (captionLocale is not null)
                        await WindowsLocalSpeech.CaptionAsync(captionLocale, started, OnCaption, cancelSource.Token).ConfigureAwait(false);
                    else
                        PackedSpeechRecognizer.Decode(offlineModel!, culture, started, OnCaption, cancelSource.Token);
                }
                catch (Exception)
                {
                    // Only an engine failure on the live feed, without cancellation, disables the
                    // engine for later captions.
                    if (captionLocale is not null && !cancelSource.IsCancellationRequested
                        && ReferenceEquals(Volatile.Read(ref pcmFeed), started))
                        captionEngineFailed = true;
                }
            }
            finally
            {
                // Fields are cleared only if they still point at this feed and source, so a newer
                // feed started meanwhile is left alone.
                started.Dispose();
                lock (askAudioGate)
                {
                    if (ReferenceEquals(pcmFeed, started)) pcmFeed = null;
                    if (ReferenceEquals(captionCancellation, cancelSource)) captionCancellation = null;
                    cancelSource.Dispose();
                }
            }
        });
        return null;
    }

    internal WindowsVoiceFocus VoiceFocus => voiceFocus;

    /// <summary>
    /// Requires a signed-in account, a usable voice focus install and the feature gate.
    /// </summary>
    internal bool VoiceFocusOffered =>
        CurrentAccount() != null && VoiceFocus.Offered
        && FeatureGate.IsOn(FeatureGate.Feature.VoiceFocus, Entitlements.Current);

    internal bool VoiceFocusHasProfile => CurrentAccount() is { } account && VoiceFocus.HasProfile(account);

    internal bool VoiceFocusEnabled
    {
        // Stored per account, so each account keeps its own switch. Signed out, it reads false and
        // writes are ignored.
        get => CurrentAccount() is { } account && Preferences.Load().Bool("voice.speakerFocus." + account, false);
        set
        {
            if (CurrentAccount() is { } account) SetVoiceFocusPreference(account, value);
        }
    }

    private void SetVoiceFocusPreference(string account, bool focus)
    {
        Preferences.Update(p => p.With("voice.speakerFocus." + account, focus));
    }

    /// <summary>
    /// Returns the installed locale and time limit only when the policy lists the UI culture.
    /// Without an installed locale it starts preparation and returns null.
    /// </summary>
    private (string, int)? GetShortOfflineLimit()
    {
        var policy = Entitlements.Current?.ShortOfflineDictation;
        var culture = L.UiCultureName;
        if (policy == null || !policy.Locales.Contains(culture, StringComparer.OrdinalIgnoreCase)) return null;
        var locale = InstalledSpeechLocale;
        if (locale == null)
        {
            ObserveFaults(PrepareLocalSpeechAsync());
            return null;
        }

        return (locale, policy.LimitMs);
    }

    /// <summary>
    /// Needs the feature, a signed-in account and that account's switch on. Two profile states make
    /// the filter unusable, so recording proceeds without it and a log line is written.
    /// </summary>
    private SpeakerFilter? CreateSpeakerFilter()
    {
        if (!FeatureGate.IsOn(FeatureGate.Feature.VoiceFocus, Entitlements.Current)) return null;
        var account = CurrentAccount();
        if (account == null || !Preferences.Load().Bool("voice.speakerFocus." + account, false)) return null;

        int state = VoiceFocus.ProfileState(account);
        if (state is 2 or 3)
        {
            NetworkLog.Write("voice focus on but unusable this time, recording without it");
            return null;
        }

        return new SpeakerFilter(
            (audio, ct) => VoiceFocus.FilterAsync(account, audio, ct),
            () => VoiceFocus.BeginFilter(account, Capture),
            () =>
            {
                // Cancels filtering when the account has changed since the filter was made.
                if (CurrentAccount() != account) throw new OperationCanceledException();
            });
    }

    /// <summary>
    /// Enrollment uses its own capture on the preferred microphone. It fails when not offered, when
    /// no pack is present, when another capture is running, or when the microphone will not start.
    /// </summary>
    public async Task EnrollVoiceProfileAsync(IProgress<(int Remaining, double Level)> progress, CancellationToken ct)
    {
        var account = CurrentAccount();
        if (account == null || !VoiceFocusOffered)
        {
            throw new InvalidOperationException();
        }
        if (!VoiceFocus.HasPack || Capture.IsCapturing)
        {
            throw new InvalidOperationException();
        }
        using var capture = new WaveInAudioCapture
        {
            PreferredDeviceName = Capture.PreferredDeviceName
        };
        // Capture stops once this many bytes have arrived. Progress reports remaining units by
        // ceiling division: 100,000 bytes left gives (100000 + 31999) / 32000 = 4.
        const int EnrollBytes = 480000;
        var bytesCollected = 0;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.PcmAvailable += (buffer, _) =>
        {
            if (Interlocked.Add(ref bytesCollected, buffer.Length) >= EnrollBytes) completion.TrySetResult();
        };
        capture.LevelChanged += level =>
        {
            var remaining = EnrollBytes - Volatile.Read(ref bytesCollected);
            if (remaining > 0) progress.Report(((remaining + 32000 - 1) / 32000, level));
        };
        capture.Start();
        if (!capture.IsCapturing)
        {
            throw new InvalidOperationException();
        }
        // Waits up to 22 seconds, a TimeoutException ending enrollment. The using declaration
        // disposes the capture on every exit.
        await completion.Task.WaitAsync(TimeSpan.FromSeconds(22.0), ct).ConfigureAwait(false);
        var audio = capture.Stop();
        progress.Report((0, 0.0));
        // The profile is saved only if nothing was cancelled, the account is unchanged and the
        // feature is still offered. It is zeroed in memory in every case.
        var profile = await Task.Run(() => VoiceFocus.Enroll(audio), ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            if (CurrentAccount() != account || !VoiceFocusOffered)
            {
                throw new InvalidOperationException();
            }
            VoiceFocus.SaveProfile(account, profile);
            SetVoiceFocusPreference(account, true);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(profile);
        }
    }

    /// <summary>
    /// Deletes the profile and turns the account's switch off.
    /// </summary>
    internal void DeleteVoiceProfile()
    {
        var account = CurrentAccount();
        if (account == null) return;
        VoiceFocus.DeleteProfile(account);
        SetVoiceFocusPreference(account, false);
    }

    /// <summary>
    /// Stored per account; false and ignored when signed out.
    /// </summary>
    internal bool DictationHistoryHintsEnabled
    {
        get => CurrentAccount() is { } account && Preferences.Load().Bool("dictation.historyHints." + account, false);
        set
        {
            if (CurrentAccount() is { } account) Preferences.Update(p => p.With("dictation.historyHints." + account, value));
        }
    }

    /// <summary>
    /// A cached prompt takes priority: when one is present the soul id is dropped. Example: id "a"
    /// with prompt "be brief" sends only the prompt; id "a" with an empty prompt sends only the id.
    /// </summary>
    private SharedContextSnapshot ResolveSharedContext(PreferenceSnapshot? loaded = null)
    {
        var snap = loaded ?? Preferences.Load();
        var dictionary = (snap.String("zendalin.windows.cache.dictionary", null) ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var soulId = snap.String("zendalin.windows.cache.activeSoulId", null);
        var prompt = snap.String("zendalin.windows.cache.activeSoulPrompt", null);
        return new SharedContextSnapshot(dictionary,
            string.IsNullOrWhiteSpace(prompt) ? soulId : null,
            string.IsNullOrWhiteSpace(prompt) ? null : prompt);
    }

    /// <summary>
    /// On start, the chime token gives a delay, a start time and an identity. The spectrum listens
    /// from that time only when sounds are on. The start sound and a delayed mute run only if the
    /// chime is still current, so a quick stop cancels them. With sounds off, mute is immediate.
    /// </summary>
    private void PlayCue(DictateAudioCue cue)
    {
        switch (cue)
        {
            case DictateAudioCue.RecordingStarted:
            {
                var soundsOn = PreferenceOn("zendalin.windows.interactionSounds", true);
                var chime = StartChime.Begin(DateTime.UtcNow);
                IAudioSpectrumSource? spectrum = Capture;
                if (spectrum is not null)
                {
                    spectrum.ListenFrom = soundsOn ? chime.Item2 : null;
                }
                if (soundsOn && Capture.IsCapturing)
                {
                    Task.Delay(chime.Item1).ContinueWith(_ =>
                    {
                        if (StartChime.IsCurrent(chime.Item3)) Sounds.PlayStart();
                    }, TaskScheduler.Default);
                }
                if (PreferenceOn("zendalin.windows.muteWhileDictating", true))
                {
                    if (!soundsOn)
                    {
                        AudioMuter.Mute();
                        return;
                    }
                    // A time already passed becomes a zero delay.
                    var wait = chime.Item2 - DateTime.UtcNow;
                    Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero).ContinueWith(_ =>
                    {
                        lock (muteGate)
                        {
                            if (StartChime.IsCurrent(chime.Item3)) AudioMuter.Mute();
                        }
                    }, TaskScheduler.Default);
                }
                break;
            }
            case DictateAudioCue.RecordingStopped:
                // Cancels the pending chime and restores audio under muteGate, so a delayed mute
                // cannot run after this restore.
                lock (muteGate)
                {
                    StartChime.Cancel();
                    AudioMuter.Restore();
                }
                if (PreferenceOn("zendalin.windows.interactionSounds", true))
                {
                    Sounds.PlayStop();
                }
                break;
            case DictateAudioCue.RecordingCancelled:
                lock (muteGate)
                {
                    StartChime.Cancel();
                    AudioMuter.Restore();
                }
                if (PreferenceOn("zendalin.windows.interactionSounds", true))
                {
                    Sounds.PlayCancel();
                }
                break;
        }
    }

    /// <summary>
    /// Loads a fresh snapshot on each call, so preference changes apply to the next cue.
    /// </summary>
    private bool PreferenceOn(string key, bool fallback) => Preferences.Load().Bool(key, fallback);

    public string? LastHistoryError => lastHistoryError;

    /// <summary>
    /// Only the latest run's error and dropped packet count are kept; the flag stays set once any
    /// run is recorded.
    /// </summary>
    public void RecordVoiceDialogError(string? error, int droppedPackets)
    {
        voiceDialogEverRan = true;
        lastVoiceDialogError = error;
        lastVoiceDialogDroppedPackets = droppedPackets;
    }

    public bool VoiceDialogEverRan => voiceDialogEverRan;

    public string? LastVoiceDialogError => lastVoiceDialogError;

    public int LastVoiceDialogDroppedPackets => lastVoiceDialogDroppedPackets;

    /// <summary>
    /// Read by the backend client through a delegate, so toggling history sync takes effect on the
    /// next request.
    /// </summary>
    private bool HistorySyncDisabled() => !HistorySync.SyncEnabledByUser;

    /// <summary>
    /// Returns null without capturing when the feature is off or the user disabled app context.
    /// </summary>
    private async Task<byte[]?> CaptureScreenContextAsync(CancellationToken ct)
    {
        if (!IsScreenContextOn()) return null;
        return await ScreenCapture.CaptureForegroundAsync(ct).ConfigureAwait(false);
    }

    private bool IsScreenContextOn() =>
        FeatureGate.IsOn(FeatureGate.Feature.ImageUnderstanding, Entitlements.Current)
        && Preferences.Load().Bool("zendalin.windows.appContextEnabled", true);

    /// <summary>
    /// Null directory means null path for every store.
    /// </summary>
    private static string? Data(string? dataDirectory, string fileName) =>
        dataDirectory != null ? Path.Combine(dataDirectory, fileName) : null;

    /// <summary>
    /// Clears both persisted flags and notifies translation listeners, as enabling does.
    /// </summary>
    private void OnLocationPermissionLost()
    {
        Preferences.Update(p => p
            .With("zendalin.windows.locationEnabled", false)
            .With("zendalin.windows.locationPermissionGranted", false));
        TranslationTargetChanged?.Invoke();
    }

    /// <summary>
    /// Timer callback; the refresh runs on the thread pool with faults observed, so a slow or
    /// failed lookup does not block the timer.
    /// </summary>
    private void RefreshLocation(object? state)
    {
        ObserveFaults(Task.Run(() => Location.RefreshAsync()));
    }

    private void AcceptRemoteConfig(RemoteConfigDocument document)
    {
        RemoteConfig.Accept(document);
    }

    /// <summary>
    /// Requires a valid session, the user's sync switch and the feature gate.
    /// </summary>
    private bool IsSettingsSyncActive() =>
        IsLoggedIn()
        && SettingsSyncPreference.IsEnabled(Preferences.Load())
        && FeatureGate.IsOn(FeatureGate.Feature.SettingsSync, Entitlements.Current);

    /// <summary>
    /// The three fetches run one after another; the page state object picks the active soul from
    /// system souls, user souls and the active id.
    /// </summary>
    private async Task<Soul?> LoadActiveSoulAsync(CancellationToken ct)
    {
        var systemSouls = await Backend.GetSystemSoulsAsync(ct).ConfigureAwait(false);
        var souls = await Backend.GetSoulsAsync(ct).ConfigureAwait(false);
        var activeId = await Backend.GetActiveSoulAsync(ct).ConfigureAwait(false);
        return new SoulsPageState(systemSouls, souls, activeId, false, null, false).ActiveSoul;
    }

    /// <summary>
    /// The plain and streaming senders differ only in callbacks; a captured image is wrapped as the
    /// screen context part.
    /// </summary>
    private Task<AskResult> SendAskAsync(byte[] audio, int? durationMs, AskContext context, bool streaming, byte[]? image,
        bool pasteSoulHandoff, CancellationToken ct) =>
        Backend.AskAsync(audio, durationMs, context, null,
            image != null ? new AskImageParts { ScreenContextImage = image } : null,
            streaming, pasteSoulHandoff, ct);

    private Task<AskResult> SendAskStreamingAsync(byte[] audio, int? durationMs, AskContext context, bool streaming, byte[]? image,
        bool pasteSoulHandoff, AskCallbacks callbacks, CancellationToken ct) =>
        Backend.AskAsync(audio, durationMs, context, callbacks,
            image != null ? new AskImageParts { ScreenContextImage = image } : null,
            streaming, pasteSoulHandoff, ct);

    /// <summary>
    /// The system language comes from the first system tag, or from null when there is none.
    /// </summary>
    private Task<AskResult> TranslateAsync(string text, TranslationTarget target, string? hostApp, CancellationToken ct) =>
        Backend.TranslateTextAsync(
            TranslateFlow.RequestJson(text, target, hostApp, TranslateFlow.SystemLanguage(L.SystemTags().FirstOrDefault())),
            null, ct);

    private Task<AskResult> TranslateStreamingAsync(string text, TranslationTarget target, string? hostApp, AskCallbacks callbacks,
        CancellationToken ct) =>
        Backend.TranslateTextAsync(
            TranslateFlow.RequestJson(text, target, hostApp, TranslateFlow.SystemLanguage(L.SystemTags().FirstOrDefault())),
            callbacks, ct);

    private bool IsKnowledgeAvailable() =>
        Volatile.Read(ref knowledgeItemsExist)
        && FeatureGate.IsOn(FeatureGate.Feature.KnowledgeBase, Entitlements.Current);

    /// <summary>
    /// Refinement reuses the dictation context with the raw transcript and the bounce flag added.
    /// </summary>
    private Task<DictateResult> RefineTranscriptAsync(byte[] audio, int? durationMs, string raw, CancellationToken ct) =>
        Backend.DictateAsync(audio, durationMs, BuildDictateContext() with { RefineFor = raw, RefineBounce = true }, ct);

    private void OnNetworkChanged()
    {
        Dictation.NotifyNetworkChanged();
        Ask.NotifyNetworkChanged();
    }

    /// <summary>
    /// Fires only on the edge into recording for the Ask action, so each ask recording refreshes
    /// knowledge once.
    /// </summary>
    private void OnAskStageChanged(AskSessionState state)
    {
        var recording = state.Stage == AskStage.Recording ? 1 : 0;
        var wasRecording = Interlocked.Exchange(ref askRecording, recording);
        if (recording == 1 && wasRecording == 0 && state.Action == HotkeyAction.Ask)
        {
            Task.Run(() => RefreshKnowledgeItemsAsync());
        }
    }

    /// <summary>
    /// Rejection codes suggest entitlements changed, so quota is refreshed, throttled.
    /// </summary>
    private void OnAskStateForRejection(AskSessionState state)
    {
        if (FeatureGate.IsRejectionCode(state.ErrorCode))
        {
            RequestQuotaRefresh();
        }
    }

    /// <summary>
    /// Fire-and-forget checks with faults observed, so a failing check cannot stop the timer.
    /// </summary>
    private void SweepSessions(object? state)
    {
        ObserveFaults(Dictation.CheckRecordingLimitAsync(default));
        ObserveFaults(Ask.CheckRecordingLimitAsync(default));
        ObserveFaults(Dictation.CheckNetworkAsync(default));
        ObserveFaults(Ask.CheckNetworkAsync(default));
    }

    private void RefreshRemoteConfigTick(object? state)
    {
        ObserveFaults(RefreshRemoteConfigAsync());
    }

    /// <summary>
    /// Writes the live enabled and granted values, not the requested ones.
    /// </summary>
    private PreferenceSnapshot WithLocationState(PreferenceSnapshot snapshot) =>
        snapshot
            .With("zendalin.windows.locationEnabled", Location.Enabled)
            .With("zendalin.windows.locationPermissionGranted", Location.Granted);
}
