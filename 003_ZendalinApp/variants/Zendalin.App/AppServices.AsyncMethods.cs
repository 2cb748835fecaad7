/*
 * Runs the app's longer asynchronous jobs: enrolling a voice profile from live microphone audio,
 * turning user data into JSON text, preparing and running offline speech recognition, reading the
 * active soul and refreshing knowledge. Several methods read the account key before awaiting and
 * compare it again afterwards, so a result is rejected or dropped if the account changed
 * meanwhile. CPU-heavy steps such as enrollment and decoding go through Task.Run, and awaits use
 * ConfigureAwait(false), so continuations do not return to the caller's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.Context;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;

namespace Zendalin.App;

internal sealed partial class AppServices
{
    public async System.Threading.Tasks.Task EnrollVoiceProfileAsync(System.IProgress<(int Remaining, double Level)> progress, System.Threading.CancellationToken ct)
    {
        CaptureSession session = new CaptureSession();
        session.Progress = progress;
        session.Owner = this;
        // Enrollment throws InvalidOperationException up front when there is no account key, voice
        // focus is not offered, no pack is present or the main capture is already running.
        string text = GetAccountKey();
        if (text == null || !VoiceFocusOffered)
        {
            throw new System.InvalidOperationException();
        }
        if (!VoiceFocus.HasPack || Capture.IsCapturing)
        {
            throw new System.InvalidOperationException();
        }
        // A separate capture object is used, set to the same preferred device as the main capture.
        Zendalin.Platform.WaveInAudioCapture capture = new Zendalin.Platform.WaveInAudioCapture
        {
            PreferredDeviceName = Capture.PreferredDeviceName
        };
        try
        {
            // RunContinuationsAsynchronously keeps the rest of this method off the thread that
            // completes the source from a capture callback.
            session.Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            session.SamplesCollected = 0;
            capture.PcmAvailable += session.AddSamples;
            capture.LevelChanged += session.ReportProgress;
            capture.Start();
            if (!capture.IsCapturing)
            {
                throw new System.InvalidOperationException();
            }
            // Waits at most 22 seconds for the session to signal completion; a timeout or
            // cancellation throws here, and the outer finally still disposes the capture.
            await session.Completion.Task.WaitAsync(System.TimeSpan.FromSeconds(22.0), ct).ConfigureAwait(continueOnCapturedContext: false);
            session.Audio = capture.Stop();
            session.Progress.Report((0, 0.0));
            // The session's enroll step runs on the thread pool.
            byte[] profile = await System.Threading.Tasks.Task.Run((System.Func<byte[]>)session.Enroll, ct).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                ct.ThrowIfCancellationRequested();
                // The account is checked again after the long awaits so a profile recorded for one
                // account is never saved under another.
                if (GetAccountKey() != text || !VoiceFocusOffered)
                {
                    throw new System.InvalidOperationException();
                }
                VoiceFocus.SaveProfile(text, profile);
                SetVoiceFocusPreference(text, true);
            }
            finally
            {
                // The profile bytes are cleared once saving is done, whether it succeeded or
                // threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(profile);
            }
        }
        finally
        {
            if (capture != null)
            {
                capture.Dispose();
            }
        }
    }

    public async System.Threading.Tasks.Task<string> LoadUserDataTextAsync(Zendalin.Core.UserData.UserDataKind kind, System.Threading.CancellationToken ct)
    {
        DictionaryHolder holder = new DictionaryHolder();
        object data;
        switch (kind)
        {
            // For the dictionary, pending deletions are delivered first, then the term snapshot is
            // read.
            case UserDataKind.Dictionary:
            {
                await Backend.DeliverDictionaryDeletionsAsync().ConfigureAwait(false);
                holder.Terms = await Backend.GetDictionarySnapshotAsync(ct).ConfigureAwait(false);
                IReadOnlyDictionary<string, DictionaryTermSource> sources = new Dictionary<string, DictionaryTermSource>();
                try
                {
                    // Details are filtered to terms that match the snapshot and grouped by term
                    // text. Any failure that is not a cancellation leaves the source map empty, so
                    // the terms are still returned; if cancellation was requested, the exception
                    // propagates.
                    IReadOnlyList<DictionaryTermDetail> details = await Backend.GetDictionaryDetailAsync(ct).ConfigureAwait(false);
                    sources = details
                        .Where(holder.MatchesTerm)
                        .GroupBy(DictionaryKeySelectors.Instance.GetDictionaryTermText)
                        .ToDictionary(DictionaryKeySelectors.Instance.GetGroupKey, DictionaryKeySelectors.Instance.GetGroupTermSource);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                }
                data = new DictionaryContextData(holder.Terms, sources);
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
        // Serializing with data.GetType() writes the members of the actual snapshot type.
        return System.Text.Json.JsonSerializer.Serialize(data, data.GetType());
    }

    /// <summary>Speech model readiness: when the local engine cannot handle the UI culture and a
    ///   speech pack is offered for it, prepare that pack.</summary>
    public async System.Threading.Tasks.Task PrepareLocalSpeechAsync()
    {
        string culture = Zendalin.Core.I18n.L.UiCultureName;
        if (Zendalin.Platform.WindowsLocalSpeech.ResolveCulture(culture) == null && SpeechPacks.Offered(culture))
        {
            await SpeechPacks.PrepareAsync(culture).ConfigureAwait(false);
        }
    }

    public async System.Threading.Tasks.Task<string?> TranscribeOfflineAsync(byte[] pcmWavBytes, string cultureName, System.Threading.CancellationToken ct)
    {
        PackedSpeechDecodeJob job = new PackedSpeechDecodeJob();
        job.ModelLocale = cultureName;
        job.Cancellation = ct;
        // The Windows engine is used when it can resolve the culture; otherwise the speech pack
        // path is tried.
        string engineCulture = Zendalin.Platform.WindowsLocalSpeech.ResolveCulture(job.ModelLocale);
        if (engineCulture != null)
        {
            return await Zendalin.Platform.WindowsLocalSpeech.TranscribeAsync(pcmWavBytes, engineCulture, job.Cancellation).ConfigureAwait(false);
        }
        // Returns null when no pack is offered or the WAV bytes yield no PCM16 audio.
        if (!SpeechPacks.Offered(job.ModelLocale))
        {
            return null;
        }
        job.AudioBytes = Zendalin.Core.Audio.WavReader.ExtractPcm16(pcmWavBytes);
        if (job.AudioBytes == null)
        {
            return null;
        }
        string installed = SpeechPacks.Installed(job.ModelLocale);
        Task<string> prepare = SpeechPacks.PrepareAsync(job.ModelLocale);
        // If a model is already installed, it is used at once; preparation continues in the
        // background with its faults observed. Otherwise the method waits for preparation, and the
        // cancellation token ends only the wait, not the preparation.
        if (installed != null)
        {
            ObserveFaults(prepare);
        }
        job.ModelName = installed ?? await prepare.WaitAsync(job.Cancellation).ConfigureAwait(false);
        return await Task.Run<string>(job.DecodeAudio, job.Cancellation).ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task<Zendalin.Core.Profile.Soul?> GetActiveSoulAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            // Any failure, including cancellation, is reported as null.
            return (await activeSoulRefresh.RefreshAsync(ct)).Active;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async System.Threading.Tasks.Task RefreshKnowledgeAsync()
    {
        // retryCount serves as a busy flag: the first caller swaps in 1, and a concurrent call
        // sees 1 and returns without refreshing.
        if (Interlocked.Exchange(ref retryCount, 1) != 0)
        {
            return;
        }
        string profileKey = GetAccountKey();
        try
        {
            IReadOnlyList<KnowledgeItem> items = await Backend.GetKnowledgeAsync(default(CancellationToken));
            // Knowledge is applied only if the account is unchanged; errors are swallowed, and the
            // flag is reset in finally.
            if (profileKey == GetAccountKey())
            {
                ApplyKnowledge(items);
            }
        }
        catch
        {
        }
        finally
        {
            Volatile.Write(ref retryCount, 0);
        }
    }
}
