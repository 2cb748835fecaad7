/*
 * Nested helper classes of AppServices that each capture a few values in fields and expose
 * instance methods, so the owner can hand those methods out as delegates to preference updates,
 * background tasks and task continuations. The preference helpers take a PreferenceSnapshot and
 * return it with one or more keys set through With, which is the shape Preferences.Update accepts,
 * as PreferenceRemoval shows. The speech, capture, cue and context helpers hold a reference to the
 * owner and re-check its session state before they act: pcmFeed, the account key, lastHotkeyTicks
 * or the StartChime token. If that state has moved on, their work is dropped. The private async
 * methods at the end cover optional screen capture, the update check, soul refresh marshalled onto
 * the dispatcher, and learning delivery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.Audio;
using Zendalin.Core.Context;
using Zendalin.Core.Dictate;
using Zendalin.Core.History;
using Zendalin.Core.Input;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;
using Zendalin.Core.Profile;
using Zendalin.Core.Update;
using Zendalin.Platform;
namespace Zendalin.App;

internal sealed partial class AppServices
{
    private sealed partial class DictionaryPreferenceUpdate
    {
        /// <summary>
        /// Stores the whole term list as one ';'-joined string, so the terms "alpha" and "beta"
        /// become "alpha;beta", and an empty list stores "".
        /// </summary>
        internal PreferenceSnapshot ApplyDictionary(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.cache.dictionary", string.Join(';', DictionaryTerms));
    }

    private sealed class SoulPreferenceUpdate
    {
        public SharedContextSnapshot SharedContext;
        public Soul ActiveSoul;

        /// <summary>
        /// Null soul id, prompt or emoji are written as "", so all three keys are set on every call
        /// and none keeps a value from an earlier soul.
        /// </summary>
        internal PreferenceSnapshot ApplySoul(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.cache.activeSoulId", SharedContext.SoulId ?? "")
                .With("zendalin.windows.cache.activeSoulPrompt", SharedContext.CustomPrompt ?? "")
                .With("zendalin.windows.cachedActiveSoulEmoji", ActiveSoul.Emoji ?? "");
    }

    private sealed class FlagUpdate
    {
        public bool IsPro;

        internal PreferenceSnapshot ApplyIsPro(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.cache.isPro", IsPro);
    }

    private sealed class LiveCaptionsPreferenceUpdate
    {
        public bool LiveCaptions;

        internal PreferenceSnapshot ApplyLiveCaptions(PreferenceSnapshot snapshot) =>
            snapshot.With("voice.liveCaptions", LiveCaptions);
    }

    private sealed class OfflineDictationPreferenceUpdate
    {
        public bool OfflineDictation;

        internal PreferenceSnapshot ApplyOfflineDictation(PreferenceSnapshot snapshot) =>
            snapshot.With("voice.offlineDictation", OfflineDictation);
    }

    private sealed class PackedSpeechDecodeJob
    {
        public byte[] AudioBytes;
        public string ModelName;
        public string ModelLocale;
        public CancellationToken Cancellation;

        internal string DecodeAudio()
        {
            // The stream wraps AudioBytes as non-writable and is disposed when Decode returns, so
            // the decoder only reads the buffer.
            using var stream = new MemoryStream(AudioBytes, false);
            // The null callback means this one-shot decode reports no partial text; only the final
            // string comes back.
            return PackedSpeechRecognizer.Decode(ModelName, ModelLocale, stream, null, Cancellation);
        }
    }

    private sealed class CancelGuard
    {
        public CancellationTokenSource CancellationSource;

        /// <summary>
        /// Cancel can throw, for example ObjectDisposedException when the source has already been
        /// disposed, as CaptionFeedStart does in its finally block. Those errors are swallowed so
        /// that a cancel request never fails its caller.
        /// </summary>
        internal void TryCancel()
        {
            try
            {
                CancellationSource.Cancel();
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed class CaptionFeedStart
    {
        public AppServices Owner;
        public WindowsLocalSpeech.PcmFeed PcmFeed;
        public string? CaptionLocale;
        public CancellationTokenSource CancelSource;
        public string OfflineLocale;
        public string OfflineModel;

        /// <summary>
        /// Runs one caption session over PcmFeed, and the session ends when the engine returns,
        /// throws or is cancelled.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                try
                {
                    // A non-null CaptionLocale selects the Windows caption engine. Otherwise the
                    // offline packed recognizer runs synchronously on OfflineModel and
                    // OfflineLocale, feeding text through the same OnCaption callback.
                    if (CaptionLocale is not null)
                        await WindowsLocalSpeech.CaptionAsync(CaptionLocale, PcmFeed, OnCaption, CancelSource.Token).ConfigureAwait(false);
                    else
                        PackedSpeechRecognizer.Decode(OfflineModel, OfflineLocale, PcmFeed, OnCaption, CancelSource.Token);
                }
                catch (Exception)
                {
                    // The failure flag is set only for the Windows engine, only when no
                    // cancellation was requested, and only if this feed is still the owner's
                    // current one. An error from a stopped or superseded session, or from the
                    // offline path, leaves the flag alone.
                    if (CaptionLocale is not null &&
                        !CancelSource.IsCancellationRequested &&
                        ReferenceEquals(Volatile.Read(ref Owner.pcmFeed), PcmFeed))
                        Owner.captionEngineFailed = true;
                }
            }
            finally
            {
                // The feed is disposed on every exit path. The owner's fields are cleared only if
                // they still point at this session's objects, so a newer session started in the
                // meantime keeps its own feed and cancellation source.
                PcmFeed.Dispose();
                lock (Owner.sessionLock)
                {
                    if (ReferenceEquals(Owner.pcmFeed, PcmFeed))
                        Owner.pcmFeed = null;
                    if (ReferenceEquals(Owner.captionCancellation, CancelSource))
                        Owner.captionCancellation = null;
                    CancelSource.Dispose();
                }
            }
        }

        internal void OnCaption(string text)
        {
            // Captions from a feed that is no longer current are dropped instead of reaching the
            // UI callback.
            if (ReferenceEquals(Volatile.Read(ref Owner.pcmFeed), PcmFeed))
                Owner.localCaptionChanged?.Invoke(text);
        }
    }

    private sealed class SpeakerFocusPreferenceUpdate
    {
        public string SpeakerId;
        public bool Focus;

        internal PreferenceSnapshot ApplySpeakerFocus(PreferenceSnapshot snapshot) =>
            snapshot.With("voice.speakerFocus." + SpeakerId, Focus);
    }

    private sealed class SpeakerFilterFactory
    {
        public AppServices Owner;
        public string SessionId;

        /// <summary>
        /// Both filter calls are bound to SessionId, the account key captured when this factory was
        /// made.
        /// </summary>
        internal Task<byte[]> FilterAudioAsync(byte[] audio, CancellationToken cancellationToken) =>
            Owner.VoiceFocus.FilterAsync(SessionId, audio, cancellationToken);

        internal LiveSpeakerFilter StartFilter() =>
            Owner.VoiceFocus.BeginFilter(SessionId, Owner.Capture);

        internal void EnsureCurrent()
        {
            // When the account key has changed since the factory was created, the pending work is
            // ended the same way a cancellation would end it.
            if (Owner.GetAccountKey() != SessionId)
                throw new OperationCanceledException();
        }
    }

    private sealed class CaptureSession
    {
        public int SamplesCollected;
        public TaskCompletionSource Completion;
        public IProgress<(int, double)> Progress;
        public AppServices Owner;
        public byte[] Audio;

        internal void AddSamples(byte[] buffer, int count)
        {
            // Interlocked.Add returns the new total, so completion fires on the first batch that
            // reaches 480000. TrySetResult makes later batches harmless. The buffer contents are
            // not used here, only the count.
            if (Interlocked.Add(ref SamplesCollected, count) >= 480000)
                Completion.TrySetResult();
        }

        internal void ReportProgress(double level)
        {
            // The remaining count is reported in blocks of 32000, rounded up. For example, 100000
            // remaining gives (100000 + 31999) / 32000 = 4. No progress is reported once the total
            // reaches 480000.
            int remaining = 480000 - Volatile.Read(ref SamplesCollected);
            if (remaining > 0)
                Progress.Report(((remaining + 32000 - 1) / 32000, level));
        }

        internal byte[] Enroll() => Owner.VoiceFocus.Enroll(Audio);
    }

    private sealed class HistoryHintsPreferenceUpdate
    {
        public string HintKey;
        public bool Enabled;

        internal PreferenceSnapshot ApplyHistoryHint(PreferenceSnapshot snapshot) =>
            snapshot.With("dictation.historyHints." + HintKey, Enabled);
    }

    private sealed class DictionaryHolder
    {
        public IReadOnlyList<string> Terms;

        /// <summary>
        /// Uses an exact, case-sensitive string comparison against the captured terms.
        /// </summary>
        internal bool MatchesTerm(DictionaryTermDetail detail) => Terms.Contains(detail.Term);
    }

    private sealed class HistoryRetentionUpdate
    {
        public HistoryRetentionPeriod Period;

        internal PreferenceSnapshot ApplyRetention(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.history.retention", HistoryRetention.ToPersisted(Period));
    }

    private sealed class AudioCueState
    {
        public AppServices Owner;
        public (TimeSpan, DateTime, int) ChimeToken;

        /// <summary>
        /// The Task argument is ignored and only gives the method the continuation shape. The start
        /// sound plays only if the chime token captured for this start is still current.
        /// </summary>
        internal void PlayStartSound(Task previous)
        {
            if (Owner.StartChime.IsCurrent(ChimeToken.Item3))
                Owner.Sounds.PlayStart();
        }

        internal void MuteIfCurrent(Task previous)
        {
            // The check and the mute happen under audioCueLock, so another holder of that lock
            // cannot interleave between them.
            lock (Owner.audioCueLock)
            {
                if (Owner.StartChime.IsCurrent(ChimeToken.Item3))
                    Owner.AudioMuter.Mute();
            }
        }
    }

    private sealed class MicrophoneProbe
    {
        public WaveInAudioCapture.OpenedMicrophone Microphone;
        public AppServices Owner;
        public long Generation;
        public OverlaySource Source;

        internal void ReadMicrophone()
        {
            try
            {
                var snapshot = WindowsMicrophoneInventory.Read(Microphone.DeviceNumber, Microphone.ProductName);
                if (snapshot is null)
                    return;
                // MicrophoneHint.Note runs first. Only if it returns true does the code check that
                // no newer hotkey press changed lastHotkeyTicks and that capture is still running,
                // and only then is the overlay requested.
                if (!MicrophoneHint.Note(snapshot.UsedId, snapshot.HardwareInputs, Owner.Preferences) ||
                    Interlocked.Read(ref Owner.lastHotkeyTicks) != Generation ||
                    !Owner.Capture.IsCapturing)
                    return;
                Owner.onOverlayRequested?.Invoke(snapshot.UsedName, Source);
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed class ContextRestorer
    {
        public string? ScopeKey;
        public AppServices Owner;
        public IReadOnlyList<string> Items;

        internal void ReapplyIfCurrent()
        {
            // Items are reapplied only for a non-null scope that still matches the current account
            // key. After an account switch, nothing is restored.
            if (ScopeKey != null && ScopeKey == Owner.GetAccountKey())
                Owner.ApplyContextItems(Items);
        }
    }

    private sealed class PreferenceRemoval
    {
        public AppServices Owner;
        public string Term;
        public Func<PreferenceSnapshot, PreferenceSnapshot>? Transform;

        internal void ApplyRemoval()
        {
            try
            {
                // The ??= creates the transform delegate once and reuses it on later calls. Update
                // errors are swallowed.
                Owner.Preferences.Update(Transform ??= RemoveDictionaryEntry);
            }
            catch (Exception)
            {
            }
        }

        internal PreferenceSnapshot RemoveDictionaryEntry(PreferenceSnapshot snapshot)
        {
            // A null result from CachedDictionaryWithout returns the snapshot unchanged instead of
            // writing the key.
            string? updated = DictLearnUndo.CachedDictionaryWithout(snapshot.String("zendalin.windows.cache.dictionary", null), Term);
            if (updated == null)
                return snapshot;
            return snapshot.With("zendalin.windows.cache.dictionary", updated);
        }

        internal async Task RemoveDictionaryEntryAsync()
        {
            try
            {
                // Queues the server-side deletion of Term. Failures are swallowed, so a local
                // removal never fails because of the backend.
                await Owner.Backend.QueueDictionaryDeletionAsync(Term).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed class HistoryEntryWriter
    {
        public AppServices Owner;
        public HistoryEntryDraft Draft;
        public long Timestamp;

        internal void WriteHistoryEntry()
        {
            try
            {
                Owner.History.AppendRecorded(
                    Draft.Kind,
                    Draft.OutputText,
                    Timestamp,
                    Draft.Status,
                    Draft.RequestId,
                    Draft.Wav,
                    Draft.InputText,
                    Draft.TaskLabel,
                    Draft.SourceVerb,
                    null);
            }
            catch (Exception c)
            {
                // A failed append is kept as "TypeName: message", for example "IOException: disk
                // full", instead of propagating to the caller.
                Owner.lastHistoryError = $"{c.GetType().Name}: {c.Message}";
            }
        }
    }

    private sealed class HistoryDraftHolder
    {
        public AppServices Owner;
        public HistoryEntryDraft Draft;
    }

    private sealed class LearningDelivery
    {
        public string? LearningKey;
        public HistoryDraftHolder DraftHolder;

        internal Task<string?> DeliverLearning(DictateLearningOutcome outcome)
        {
            // Returns null without calling the backend when there is no learning key or the
            // account has changed since it was captured.
            if (LearningKey is null || LearningKey != DraftHolder.Owner.GetAccountKey())
                return Task.FromResult<string?>(null);
            return DraftHolder.Owner.DeliverDictateLearningAsync(outcome, LearningKey);
        }
    }

    private sealed class OfflineHistoryEntryWriter
    {
        public long Timestamp;
        public HistoryDraftHolder DraftHolder;

        internal void WriteOfflineHistoryEntry()
        {
            try
            {
                // Unlike HistoryEntryWriter, this write leaves input text, task label and source
                // verb null and passes the draft's offline locale as the last argument.
                DraftHolder.Owner.History.AppendRecorded(
                    DraftHolder.Draft.Kind,
                    DraftHolder.Draft.OutputText,
                    Timestamp,
                    DraftHolder.Draft.Status,
                    DraftHolder.Draft.RequestId,
                    DraftHolder.Draft.Wav,
                    null,
                    null,
                    null,
                    DraftHolder.Draft.OfflineLocale);
            }
            catch (Exception c)
            {
                DraftHolder.Owner.lastHistoryError = $"{c.GetType().Name}: {c.Message}";
            }
        }
    }

    private sealed class RecordingLoader
    {
        public string FilePath;

        internal byte[] LoadWavBytes()
        {
            byte[] bytes = File.ReadAllBytes(FilePath);
            // Bytes that are not WAV are converted with ToWav, and WAV bytes are returned as read.
            if (!HistoryRecordingExport.IsWav(bytes))
                return HistoryRecordingExport.ToWav(bytes);
            return bytes;
        }
    }

    private sealed class TranslationTargetPreferenceUpdate
    {
        public TranslationTarget Target;

        internal PreferenceSnapshot ApplyTranslationTarget(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.translationTargetLanguage", SettingsPageState.ToPersisted(Target));
    }

    private sealed class MicrophoneIdPreferenceUpdate
    {
        public string MicrophoneId;

        internal PreferenceSnapshot ApplyMicrophoneId(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.preferredMicrophoneId", MicrophoneId);
    }

    private sealed class UpdateCheckTimePreferenceUpdate
    {
        public DateTimeOffset AttemptedAt;

        internal PreferenceSnapshot ApplyLastUpdateCheck(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.update.lastCheckAttemptedAtMs", UpdateCheckSchedule.Serialize(AttemptedAt));
    }

    private sealed class DictateGesturePreferenceUpdate
    {
        public DictateGesture Gesture;

        internal PreferenceSnapshot ApplyDictateGesture(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.dictateGesture", SettingsPageState.ToPersisted(Gesture));
    }

    private sealed class DictateShortcutPreferenceUpdate
    {
        public HotkeyBindings Bindings2;
        public KeyboardShortcut[] Shortcuts;
        public DictateGesture Gesture;

        /// <summary>
        /// Writes the first shortcut's persisted form to dictateShortcut, or "" when there are
        /// none. The full list goes to dictateShortcuts as a JSON string array, and the gesture is
        /// written in the same update.
        /// </summary>
        internal PreferenceSnapshot ApplyDictateShortcut(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.windows.dictateShortcut", Shortcuts.FirstOrDefault()?.ToPersisted() ?? "")
                .With("zendalin.windows.dictateShortcuts", JsonSerializer.Serialize<IEnumerable<string>>(
                    Shortcuts.Select(DictionaryKeySelectors.ShortcutPersistSelector ??= DictionaryKeySelectors.Instance.ShortcutToPersisted)))
                .With("zendalin.windows.dictateGesture", SettingsPageState.ToPersisted(Gesture));
    }

    private async Task<byte[]?> CaptureIfEnabledAsync(CancellationToken c)
    {
        // Returns null when the feature check fails or appContextEnabled is false. An unset
        // appContextEnabled preference counts as true.
        if (!IsFeature14Enabled())
            return null;
        return Preferences.Load().Bool("zendalin.windows.appContextEnabled", true)
            ? await ScreenCapture.CaptureForegroundAsync(c).ConfigureAwait(false)
            : null;
    }

    private async Task<UpdateAvailability> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        // Backend errors propagate to the caller. PendingUpdate is set only when an update exists
        // and is never cleared here.
        var availability = UpdateCheck.Evaluate(
            await Backend.GetChangelogAsync(cancellationToken),
            VersionInfo.Display,
            VersionInfo.Build);
        if (availability.HasUpdate)
            PendingUpdate = availability;
        return availability;
    }

    private static async Task<ActiveSoulRefreshResult> RunActiveSoulRefreshAsync(Func<ActiveSoulRefreshResult> refresh)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs the refresh inline when there is no application dispatcher or the call is already
        // on its thread.
        if (dispatcher is null || dispatcher.CheckAccess())
            return refresh();
        // While the dispatcher is shutting down, a not-applied result is returned instead of
        // queueing work that might never run.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return new ActiveSoulRefreshResult(false, null);
        return await dispatcher.InvokeAsync(refresh);
    }

    private async Task<string?> DeliverDictateLearningAsync(DictateLearningOutcome outcome, string asked)
    {
        string? delivered = await Backend.DeliverDictateLearningAsync(outcome, asked).ConfigureAwait(false);
        // The dictionary deletion flush is started without being awaited and runs whether or not
        // delivery succeeded.
        _ = Backend.DeliverDictionaryDeletionsAsync();
        // OnLearningDelivered is called only when the backend returned a non-null result.
        if (delivered != null)
            OnLearningDelivered(asked);
        return delivered;
    }
}
