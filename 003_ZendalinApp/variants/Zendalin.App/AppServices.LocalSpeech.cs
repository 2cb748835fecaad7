
/*
 * Connects preference-backed voice features, quota refresh, user-data and settings sync, history
 * retention and dictation audio cues to services held by the class. Preference flags are read with
 * Preferences.Load and written through Preferences.Update, using small update objects whose Apply
 * methods make the edit. Whether local speech is usable for the UI culture is decided first by
 * WindowsLocalSpeech.ResolveCulture and then by installed speech packs; live captions, offline
 * dictation and short offline dictation all rely on that answer. UpdateCaptionFeed swaps the
 * caption feed under sessionLock and cancels the old feed outside the lock. Voice focus and
 * history hints are stored per account key, so while no key exists they read false and writes are
 * dropped.
 */
namespace Zendalin.App;

internal sealed partial class AppServices
{
    public void SetPreferenceFlag(bool isPro)
    {
        // The flag is stored through FlagUpdate.ApplyIsPro inside Preferences.Update, not written
        // directly.
        var update = new FlagUpdate { IsPro = isPro };
        Preferences.Update(update.ApplyIsPro);
    }

#region Quota

    public event Action<Zendalin.Core.QuotaSnapshot>? QuotaRefreshed
    {
        // Subscribers are attached straight to onQuotaChanged, so they receive whatever that
        // delegate is raised with.
        add => onQuotaChanged += value;
        remove => onQuotaChanged -= value;
    }

    public void TryStartQuotaRefresh()
    {
        // Nothing happens without stored tokens, or when featureGateThrottle refuses the current
        // time; otherwise the refresh runs on the thread pool and the caller does not wait for it.
        if (Tokens.Get() == null || !featureGateThrottle.TryBegin(DateTimeOffset.UtcNow)) return;
        Task.Run(RefreshQuotaAsync);
    }

    /// <summary>
    /// Passes a default token, so a refresh started here cannot be cancelled.
    /// </summary>
    public Task RefreshQuotaAsync() => RefreshQuotaCoreAsync(default);

    public Zendalin.Core.Pro.RecordingLimitSource RecordingLimit => recordingLimitSource;

    /// <summary>
    /// Restart runs on the thread pool, and its task is handed to A.
    /// </summary>
    public void StartQuotaFetchLoop() => A(Task.Run(quotaFetchLoop.Restart));

    public void StopQuotaFetchLoop() => quotaFetchLoop.Stop();

    public void TryStartFeatureGateRefresh()
    {
        // Uses featureGateRefreshThrottle, a separate throttle from the one TryStartQuotaRefresh
        // uses, and restarts the whole fetch loop rather than doing a single refresh.
        if (Tokens.Get() == null || !featureGateRefreshThrottle.TryBegin(DateTimeOffset.UtcNow)) return;
        StartQuotaFetchLoop();
    }

    /// <summary>
    /// Checks the tokens against the current time through AuthGate, which is stricter than the
    /// plain null check used by the quota methods.
    /// </summary>
    private bool IsSignedIn() => Zendalin.Core.Auth.AuthGate.IsLoggedIn(Tokens.Get(), DateTimeOffset.UtcNow);

#endregion

#region Local transcription

    internal bool LiveCaptionsEnabled
    {
        // A missing key reads as false.
        get => Preferences.Load().Bool("voice.liveCaptions", false);
        set
        {
            var update = new LiveCaptionsPreferenceUpdate { LiveCaptions = value };
            Preferences.Update(update.ApplyLiveCaptions);
        }
    }

    internal bool OfflineDictationEnabled
    {
        get => Preferences.Load().Bool("voice.offlineDictation", false);
        set
        {
            var update = new OfflineDictationPreferenceUpdate { OfflineDictation = value };
            Preferences.Update(update.ApplyOfflineDictation);
        }
    }

    internal Zendalin.Platform.WindowsSpeechPacks SpeechPacks => speechPacks;

    /// Warms the local speech model when any feature that needs it is on for the UI language.
    internal void EnsureLocalSpeechReady()
    {
        var culture = Zendalin.Core.I18n.L.UiCultureName;
        var entitlements = Entitlements.Current;
        // Any one of four conditions is enough, and locale matches ignore case. For example, with
        // UI culture "de-DE" and a ShortOfflineDictation locale list holding "de-de", the model is
        // warmed even when both toggles are off. Null entitlements make the last two conditions
        // false.
        var needed =
            (LiveCaptionsEnabled && Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.LiveCaptions, entitlements))
            || (OfflineDictationEnabled && Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.OfflineDictation, entitlements))
            || entitlements?.ShortOfflineDictation?.Locales.Contains(culture, StringComparer.OrdinalIgnoreCase) == true
            || entitlements?.DeviceDictationLocales?.Contains(culture, StringComparer.OrdinalIgnoreCase) == true;
        if (needed) A(Task.Run(PrepareLocalSpeechAsync));
    }

    /// <summary>
    /// True when the platform recognizer can resolve the UI culture, or when a speech pack is
    /// offered for it, even if the pack is not installed yet.
    /// </summary>
    internal bool SpeechLanguageOffered =>
        Zendalin.Platform.WindowsLocalSpeech.ResolveCulture(Zendalin.Core.I18n.L.UiCultureName) != null
        || SpeechPacks.Offered(Zendalin.Core.I18n.L.UiCultureName);

    internal string? InstalledSpeechLocale
    {
        get
        {
            // The platform-resolved culture wins and may differ from the UI culture name. The UI
            // culture name is returned only when a speech pack for it is installed.
            var locale = Zendalin.Platform.WindowsLocalSpeech.ResolveCulture(Zendalin.Core.I18n.L.UiCultureName);
            if (locale == null)
            {
                if (SpeechPacks.Installed(Zendalin.Core.I18n.L.UiCultureName) == null) return null;
                locale = Zendalin.Core.I18n.L.UiCultureName;
            }

            return locale;
        }
    }

    private string? OfflineSpeechLocale
    {
        get
        {
            // Returns null when the toggle is off or the feature gate is off. Otherwise it falls
            // back to the UI culture even when nothing is installed.
            if (!OfflineDictationEnabled || !Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.OfflineDictation, Entitlements.Current))
                return null;
            return InstalledSpeechLocale ?? Zendalin.Core.I18n.L.UiCultureName;
        }
    }

    private Task<string?> TranscribeWithDictationGateAsync(byte[] audio, string culture, CancellationToken ct)
    {
        // Yields null only when the toggle is on but the gate is off. With the toggle off, audio
        // still goes to TranscribeOfflineAsync.
        if (OfflineDictationEnabled && !Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.OfflineDictation, Entitlements.Current))
            return Task.FromResult<string?>(null);
        return TranscribeOfflineAsync(audio, culture, ct);
    }

    internal event Action<string?>? LocalCaptionChanged
    {
        add => localCaptionChanged += value;
        remove => localCaptionChanged -= value;
    }

    private void UpdateCaptionFeed()
    {
        try
        {
            // The guard carries the cancellation source out of the lock, so cancelling never runs
            // while sessionLock is held. Any exception thrown here is swallowed.
            var guard = new CancelGuard();
            lock (sessionLock)
            {
                // The feed should run while either an ask session or a dictate session is
                // recording.
                var busy = askSession?.Stage == Zendalin.Core.Ask.AskStage.Recording
                    || dictateSession?.Stage == Zendalin.Core.Dictate.DictateStage.Recording;
                guard.CancellationSource = SwapLocalCaptionFeed(busy);
            }

            if (guard.CancellationSource != null) Task.Run(guard.TryCancel);
        }
        catch (Exception)
        {
        }
    }

    /// Starts the caption feed while a session records; otherwise completes it and hands back its
    /// cancellation source for the caller to cancel outside the lock.
    private CancellationTokenSource? SwapLocalCaptionFeed(bool active)
    {
        var start = new CaptionFeedStart { Owner = this };
        if (!active)
        {
            // Interlocked.Exchange makes sure only one caller takes and completes the feed. The
            // null caption that clears the UI is raised only when a feed actually existed.
            var feed = Interlocked.Exchange(ref pcmFeed, null);
            feed?.Complete();
            var cancellation = captionCancellation;
            captionCancellation = null;
            if (feed != null) localCaptionChanged?.Invoke(null);
            return cancellation;
        }

        // An already running feed, a disabled preference or a closed gate leaves things unchanged
        // and gives nothing to cancel.
        if (pcmFeed != null || !LiveCaptionsEnabled
            || !Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.LiveCaptions, Entitlements.Current))
            return null;

        start.OfflineModel = Zendalin.Core.I18n.L.UiCultureName;
        // After captionEngineFailed is set, the platform recognizer is skipped and only speech
        // packs are considered.
        start.CaptionLocale = captionEngineFailed ? null : Zendalin.Platform.WindowsLocalSpeech.ResolveCulture(start.OfflineModel);
        start.OfflineLocale = start.CaptionLocale == null ? SpeechPacks.Installed(start.OfflineModel) : null;
        if (start.CaptionLocale == null)
        {
            // Preparation starts whenever a pack is offered, whether or not it is already
            // installed.
            if (SpeechPacks.Offered(start.OfflineModel)) A(SpeechPacks.PrepareAsync(start.OfflineModel));
            if (start.OfflineLocale == null)
            {
                // While an offered pack is still missing, a preparing status from L.T is shown as
                // the caption. If no pack is offered, the caption stays unchanged.
                if (SpeechPacks.Offered(start.OfflineModel))
                    localCaptionChanged?.Invoke(Zendalin.Core.I18n.L.T("字幕模型准备中…"));
                return null;
            }
        }

        // Both fields are set before RunAsync starts, so a later stop call can find and complete
        // this feed. Null is returned because there is nothing to cancel.
        start.PcmFeed = new Zendalin.Platform.WindowsLocalSpeech.PcmFeed();
        start.CancelSource = new CancellationTokenSource();
        captionCancellation = start.CancelSource;
        pcmFeed = start.PcmFeed;
        Task.Run(start.RunAsync);
        return null;
    }

    internal Zendalin.Platform.WindowsVoiceFocus VoiceFocus => voiceFocus;

    internal bool VoiceFocusOffered =>
        GetAccountKey() != null && VoiceFocus.Offered
        && Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.VoiceFocus, Entitlements.Current);

    internal bool VoiceFocusHasProfile
    {
        get
        {
            var key = GetAccountKey();
            return key != null && VoiceFocus.HasProfile(key);
        }
    }

    internal bool VoiceFocusEnabled
    {
        get
        {
            var key = GetAccountKey();
            // The preference key includes the account, as "voice.speakerFocus." plus the key, so
            // each account keeps its own setting.
            return key != null && Preferences.Load().Bool("voice.speakerFocus." + key, false);
        }
        set
        {
            var key = GetAccountKey();
            // Writes are ignored while no account key is available.
            if (key != null) SetVoiceFocusPreference(key, value);
        }
    }

    private void SetVoiceFocusPreference(string speakerId, bool focus)
    {
        var update = new SpeakerFocusPreferenceUpdate { SpeakerId = speakerId, Focus = focus };
        Preferences.Update(update.ApplySpeakerFocus);
    }

    private (string, int)? GetShortOfflineLimit()
    {
        var policy = Entitlements.Current?.ShortOfflineDictation;
        var culture = Zendalin.Core.I18n.L.UiCultureName;
        // Null unless the entitlements carry a short offline policy whose locales include the UI
        // culture (ignoring case).
        if (policy == null || !policy.Locales.Contains(culture, StringComparer.OrdinalIgnoreCase)) return null;
        var locale = InstalledSpeechLocale;
        // When no local speech locale is ready, preparation starts and this call returns null, so
        // the limit can only apply on a later call. When one is ready, the result pairs it with
        // policy.LimitMs.
        if (locale == null)
        {
            A(PrepareLocalSpeechAsync());
            return null;
        }

        return (locale, policy.LimitMs);
    }

    private Zendalin.Core.Dictate.SpeakerFilter? CreateSpeakerFilter()
    {
        var factory = new SpeakerFilterFactory { Owner = this };
        // The gate is checked first, then the per-account preference; a missing account key also
        // means no filter.
        if (!Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.VoiceFocus, Entitlements.Current)) return null;
        factory.SessionId = GetAccountKey();
        if (factory.SessionId == null || !Preferences.Load().Bool("voice.speakerFocus." + factory.SessionId, false)) return null;

        int state = VoiceFocus.ProfileState(factory.SessionId);
        // Profile states 2 and 3 are logged, and that recording goes ahead without a speaker
        // filter.
        if (state is 2 or 3)
        {
            NetworkLog.Write("voice focus on but unusable this time, recording without it");
            return null;
        }

        // All three delegates come from the factory holding this account key as SessionId.
        return new Zendalin.Core.Dictate.SpeakerFilter(factory.FilterAudioAsync, factory.StartFilter, factory.EnsureCurrent);
    }

    internal void DeleteVoiceProfile()
    {
        var key = GetAccountKey();
        if (key == null) return;
        VoiceFocus.DeleteProfile(key);
        // The preference is switched off after the profile is deleted, so focus does not stay
        // enabled without a profile.
        SetVoiceFocusPreference(key, false);
    }

    internal bool DictationHistoryHintsEnabled
    {
        get
        {
            var key = GetAccountKey();
            return key != null && Preferences.Load().Bool("dictation.historyHints." + key, false);
        }
        set
        {
            var update = new HistoryHintsPreferenceUpdate { Enabled = value, HintKey = GetAccountKey() };
            // Without an account key nothing is written, because the preference key depends on it.
            if (update.HintKey != null) Preferences.Update(update.ApplyHistoryHint);
        }
    }

    private string? GetAccountKey() => Zendalin.Core.AccountKey.Of(Tokens.Get());

    public bool IsCachedPro() => Preferences.Load().Bool("zendalin.windows.cache.isPro", false);

#endregion

#region Context cloud sync

    public Zendalin.Core.UserData.UserDataSync UserDataSync => userDataSync;
    public Zendalin.Core.Context.AccountContextCache ContextCache => accountContextCache;

    public Task<bool> RefreshUserDataAsync(Zendalin.Core.UserData.UserDataKind kind, bool force = false) =>
        ContextCache.RefreshAsync(kind, Entitlements.Quota?.DataRevs?.Of(kind), force);

    private void ApplyUserDataToCaches(Zendalin.Core.UserData.UserDataKind kind)
    {
        switch (kind)
        {
            case Zendalin.Core.UserData.UserDataKind.Dictionary:
                if (ContextCache.Read<Zendalin.Core.Context.DictionaryContextData>(kind) is { } dictionary)
                    A(dictionary.Entries);
                break;
            case Zendalin.Core.UserData.UserDataKind.AsrPhrases:
                if (ContextCache.Read<Zendalin.Core.Profile.PhraseList>(kind) is { } phrases)
                {
                    // lastChangeTicks is bumped before the new entry is published. Volatile.Write
                    // publishes the phrases as one entry tied to the current account key, so
                    // readers never see a half-built pair.
                    Interlocked.Increment(ref lastChangeTicks);
                    Volatile.Write(ref cachedVoicePhrases, new PhraseCacheEntry(GetAccountKey(), phrases.Phrases));
                }

                break;
            case Zendalin.Core.UserData.UserDataKind.Knowledge:
                if (ContextCache.Read<Zendalin.Core.Profile.KnowledgeItem[]>(kind) is { } items)
                    A(items);
                break;
        }
    }

#endregion

#region Settings sync

    public Zendalin.Core.Settings.SettingsSyncCoordinator SettingsSync => settingsSync;

    public ClipboardService Clipboard => clipboard;

    public void SetSettingsSyncEnabled(bool enabled)
    {
        // Order matters: persist the choice, reset clipboard sync state, stop any running sync,
        // then request a manual sync only when enabling.
        Zendalin.Core.Settings.SettingsSyncPreference.SetEnabled(Preferences, enabled);
        Clipboard.ResetSyncState();
        if (enabled) Clipboard.SyncConsentOwner();
        SettingsSync.Stop();
        if (enabled) SettingsSync.Request(Zendalin.Core.Settings.SettingsSyncTrigger.Manual);
    }

    public Func<Zendalin.Core.Settings.SettingShrinkPrompt, CancellationToken, Task<Zendalin.Core.Settings.ShrinkDecision>>?
        SettingShrinkConfirmer
    {
        get => settingShrinkConfirmer;
        set => settingShrinkConfirmer = value;
    }

    private Task<Zendalin.Core.Settings.ShrinkDecision> ConfirmSettingShrinkAsync(Zendalin.Core.Settings.SettingShrinkPrompt prompt, CancellationToken ct) =>
        SettingShrinkConfirmer?.Invoke(prompt, ct) ?? Task.FromResult(Zendalin.Core.Settings.ShrinkDecision.KeepRemote);

    public event Action? SettingsAdopted
    {
        // Shares the onEntitlementsChanged delegate, so these handlers also run when that delegate
        // is raised for other reasons.
        add => onEntitlementsChanged += value;
        remove => onEntitlementsChanged -= value;
    }

    private void ApplySettingsOutcome(Zendalin.Core.Settings.SettingsSyncOutcome outcome)
    {
        // A replaced local copy triggers a quota refresh, which is still subject to the throttle.
        if (outcome.Status == Zendalin.Core.Settings.SettingsSyncStatus.ReplacedLocal) TryStartQuotaRefresh();
        // With nothing adopted, no plan is applied and no event fires.
        if (outcome.Adopted.Count == 0) return;
        var plan = Zendalin.Core.Settings.SettingsApplyPlan.From(outcome.Adopted);
        if (plan.PruneHistory) History.PruneToRetention(DateTimeOffset.UtcNow);
        if (plan.ReloadTranslationTarget)
        {
            C();
            onPreferencesChanged?.Invoke();
        }

        onEntitlementsChanged?.Invoke();
    }

#endregion

#region History retention setting

    public Zendalin.Core.History.HistoryRetentionPeriod HistoryRetentionSetting =>
        Zendalin.Core.History.HistoryRetention.Parse(Preferences.Load()
            .String("zendalin.windows.history.retention"));

    /// A changed period trims the local store straight away.
    public void SetHistoryRetention(Zendalin.Core.History.HistoryRetentionPeriod period)
    {
        var update = new HistoryRetentionUpdate { Period = period };
        Preferences.Update(update.ApplyRetention);
        History.PruneToRetention(DateTimeOffset.UtcNow);
    }

#endregion

#region Cued dictation (interaction sounds + mute audio while dictating)

    private Zendalin.Core.Context.SharedContextSnapshot BuildSharedContextSnapshot(Zendalin.Core.Preferences.PreferenceSnapshot? loaded = null)
    {
        var snapshot = loaded ?? Preferences.Load();
        // The cached dictionary is a ';'-separated string; "alpha; beta;;" becomes ["alpha",
        // "beta"]. A missing value gives an empty array.
        var terms = (snapshot.String("zendalin.windows.cache.dictionary") ?? "").Split(';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var soulId = snapshot.String("zendalin.windows.cache.activeSoulId");
        var soulPrompt = snapshot.String("zendalin.windows.cache.activeSoulPrompt");
        // Only one of the two is passed: a non-blank prompt replaces the soul id, and a blank
        // prompt passes the id, which may itself be null.
        return new Zendalin.Core.Context.SharedContextSnapshot(terms,
            string.IsNullOrWhiteSpace(soulPrompt) ? soulId : null,
            string.IsNullOrWhiteSpace(soulPrompt) ? null : soulPrompt);
    }

    private void PlayDictateAudioCue(Zendalin.Core.Dictate.DictateAudioCue audioCue)
    {
        switch (audioCue)
        {
            case Zendalin.Core.Dictate.DictateAudioCue.Started:
            {
                var cue = new AudioCueState { Owner = this };
                // Interaction sounds default to on when the preference is absent.
                var soundOn = GetBoolPreference("zendalin.windows.interactionSounds", true);
                cue.ChimeToken = StartChime.Begin(DateTime.UtcNow);
                // The capture listens from the chime's second time only when sounds are on. The
                // start sound is delayed by the first value, and only if capture is running.
                if (Capture is Zendalin.Core.Input.IAudioSpectrumSource source)
                    source.ListenFrom = soundOn ? cue.ChimeToken.Item2 : null;
                if (soundOn && Capture.IsCapturing)
                    Task.Delay(cue.ChimeToken.Item1).ContinueWith(cue.PlayStartSound, TaskScheduler.Default);

                if (!GetBoolPreference("zendalin.windows.muteWhileDictating", true)) return;
                // With sounds off, muting happens at once. Otherwise it waits until the chime's
                // second time, with a negative wait clamped to zero, and MuteIfCurrent decides
                // then.
                if (!soundOn) AudioMuter.Mute();
                else
                {
                    var wait = cue.ChimeToken.Item2 - DateTime.UtcNow;
                    Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero)
                        .ContinueWith(cue.MuteIfCurrent, TaskScheduler.Default);
                }

                break;
            }
            case Zendalin.Core.Dictate.DictateAudioCue.Completed:
                // Cancelling the chime and restoring audio happen together under audioCueLock. The
                // stop sound plays after the lock is released.
                lock (audioCueLock)
                {
                    StartChime.Cancel();
                    AudioMuter.Restore();
                }

                if (GetBoolPreference("zendalin.windows.interactionSounds", true)) Sounds.PlayStop();
                break;
            case Zendalin.Core.Dictate.DictateAudioCue.Cancelled:
                // Same restore as Completed, but the cancel sound is played instead.
                lock (audioCueLock)
                {
                    StartChime.Cancel();
                    AudioMuter.Restore();
                }

                if (GetBoolPreference("zendalin.windows.interactionSounds", true)) Sounds.PlayCancel();
                break;
        }
    }

    private bool GetBoolPreference(string key, bool defaultValue) => Preferences.Load().Bool(key, defaultValue);

    public Zendalin.Platform.InteractionSoundPlayer Sounds => soundPlayer;

    public Zendalin.Core.Dictate.StartChimeGate StartChime => startChime;

    public Zendalin.Platform.SystemAudioMuter AudioMuter => audioMuter;

#endregion

    // MARK: - Debug

    public string? LastHistoryError => lastHistoryError;

    public void RecordVoiceDialogError(string? error, int droppedPackets)
    {
        // Sets the flag that VoiceDialogEverRan reports, along with the latest error and
        // dropped-packet count.
        quotaRefreshing = true;
        lastVoiceDialogError = error;
        lastVoiceDialogDroppedPackets = droppedPackets;
    }

    public bool VoiceDialogEverRan => quotaRefreshing;
    public string? LastVoiceDialogError => lastVoiceDialogError;
    public int LastVoiceDialogDroppedPackets => lastVoiceDialogDroppedPackets;

    // MARK: - Backend

    public Zendalin.Net.BackendConfig Config => backendConfig;

    public HttpClient Http => http;

    public HttpClient LongHttp => longHttp;

    public Zendalin.Platform.DpapiSessionTokenStore Tokens => sessionTokens;

    public Zendalin.Core.History.JsonFileHistoryStore History => history;
}
