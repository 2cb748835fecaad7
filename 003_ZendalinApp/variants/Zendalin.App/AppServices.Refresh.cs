/*
 * Pulls account data from the backend (dictionary, phrases, quota, catalog, profile), toggles
 * location, and transcribes or re-transcribes audio either on the device or through the backend.
 * Most backend refreshes read the account key before awaiting and compare it afterwards, so a
 * result that arrives after an account switch is dropped and the method returns false. Results are
 * stored through shared services such as ContextCache, Entitlements and History, and the matching
 * change callbacks are raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Zendalin.Core.A11y;
using Zendalin.Core.Audio;
using Zendalin.Core.Entitlement;
using Zendalin.Core.History;
using Zendalin.Core.Dictate;
using Zendalin.Core.Icons;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Insert;
using Zendalin.Core.Location;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Preferences;
using Zendalin.Core.Usage;
using Zendalin.Core.UserData;
using Zendalin.Platform.Win32.Windows;
using Zendalin.Platform.Win32.Entitlement;
using Zendalin.Platform.Win32.Location;
using Zendalin.Platform.Win32.Hotkey;
using Zendalin.Platform.Win32.Audio;
using Zendalin.Platform.Win32.Sound;

namespace Zendalin.App;

/// <summary>
/// 应用的 composition root。只由 App 装配平台适配器与核心服务；不新增 I/O 语义。
/// </summary>
internal sealed partial class AppServices
{
    private async Task LoadDictionaryContextAsync(string key)
    {
        // The restorer carries the scope key, so the fetched items can be matched against that key
        // once they come back on the dispatcher.
        var restorer = new ContextRestorer { ScopeKey = key, Owner = this };
        try
        {
            restorer.Items = await Backend.GetDictionaryAsync(default).ConfigureAwait(false);
            Dispatch(restorer.ReapplyIfCurrent);
        }
        catch { }
    }

    public async Task<bool> SetLocationAsync(bool requested)
    {
        await Location.SetEnabledAsync(requested);
        Preferences.Update(WithLocationPreferences);
        // The result reports the state Location actually reached, which may differ from the
        // requested value. The refresh runs in the background and is not awaited.
        if (Location.Enabled) Forget(Task.Run(Location.RefreshAsync));
        onPreferencesChanged?.Invoke();
        return Location.Enabled;
    }

    public async Task<bool> RefreshProfileAsync(System.Threading.CancellationToken cancellationToken)
    {
        var result = await activeSoulRefresh.RefreshAsync(cancellationToken).ConfigureAwait(false);
        return result.Accepted;
    }

    public async Task<bool> RefreshEnvironmentAsync(System.Threading.CancellationToken cancellationToken)
        => await RefreshUserDataAsync(UserDataKind.Dictionary, false).ConfigureAwait(false);

    public async Task<bool> RefreshPhraseListAsync(CancellationToken cancellationToken)
    {
        string? marker = GetAccountKey();
        if (marker is null) return false;
        // Each call bumps a shared generation counter. Only the newest request may store its list:
        // an older one sees a mismatch after the await and returns false.
        long requestGeneration = Interlocked.Increment(ref lastChangeTicks);
        var list = await Backend.GetPhrasesAsync(cancellationToken);
        if (marker != GetAccountKey() || requestGeneration != Volatile.Read(in lastChangeTicks)
            || cancellationToken.IsCancellationRequested) return false;
        ContextCache.Store(UserDataKind.Phrases, list);
        return true;
    }

    public async Task<bool> RefreshDictionaryCatalogAsync(System.Threading.CancellationToken cancellationToken)
    {
        // When the feature is off, the method reports success without calling the backend.
        if (!Zendalin.Core.Pro.FeatureGate.IsOn(Zendalin.Core.Pro.FeatureGate.Feature.AutoDictionary, Entitlements.Current)) return true;
        return await RefreshUserDataAsync(UserDataKind.OfficialDictionaryCatalog, false).ConfigureAwait(false);
    }

    private async Task<DeviceDictationTranscript?> TranscribeOnDeviceAsync(byte[] audio, CancellationToken cancellationToken)
    {
        string locale = L.UiCultureName;
        // A null entitlement or null locale list also yields null here. The locale match ignores
        // case.
        if (Entitlements.Current?.DeviceDictationLocales?.Contains(locale, StringComparer.OrdinalIgnoreCase) != true) return null;
        string? installed = InstalledSpeechLocale;
        if (installed is null)
        {
            // Local speech setup starts in the background, and this call gives up. A later call
            // may find a locale installed.
            Forget(PrepareLocalSpeechAsync());
            return null;
        }

        string? text = await TranscribeOfflineAsync(audio, installed, cancellationToken).ConfigureAwait(false);
        // Blank output counts as no transcript, so callers can fall back to the backend.
        return string.IsNullOrWhiteSpace(text) ? null : new DeviceDictationTranscript(locale, text);
    }

    public async Task<bool> RefreshQuotaAsync(CancellationToken cancellationToken = default)
    {
        string? request = GetAccountKey();
        try
        {
            var quota = await Backend.GetQuotaAsync(cancellationToken).ConfigureAwait(false);
            if (GetAccountKey() != request) return false;
            Entitlements.ApplyQuota(quota);
            onQuotaChanged?.Invoke(quota);
            return true;
        }
        catch { return false; }
    }

    private async Task<bool> RetryOnlineRecordingCoreAsync(InteractionLog log, CancellationToken cancellationToken = default)
    {
        var loader = new RecordingLoader();
        loader.FilePath = History.RecordingPath(log.AudioFileName);
        // If the log's audio has no recording path, there is nothing to retry.
        if (loader.FilePath is null) return false;
        try
        {
            byte[] wav = await Task.Run(loader.LoadWavBytes, cancellationToken).ConfigureAwait(false);
            // The first 44 bytes are treated as header, then 32 bytes count as one millisecond.
            // For example, 32,044 bytes gives 1000 ms, and a file shorter than 44 bytes gives 0.
            int durationMs = Math.Max(0, wav.Length - 44) / 32;
            // Logs that carry an offline locale are retried offline and stored without a request
            // id.
            if (log.OfflineLocale is { } locale)
            {
                string? offlineText = await TranscribeOfflineAsync(wav, locale, cancellationToken).ConfigureAwait(false);
                return !string.IsNullOrWhiteSpace(offlineText) && History.MarkRetrySucceeded(log.Id, offlineText, null);
            }

            var result = await Backend.DictateAsync(wav, durationMs, CurrentUiLocale(), cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(result.Text)) return false;
            return History.MarkRetrySucceeded(log.Id, result.Text, result.RequestId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lastHistoryError = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }
}
