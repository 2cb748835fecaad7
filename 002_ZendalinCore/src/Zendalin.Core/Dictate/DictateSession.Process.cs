/*
 * Runs one dictation round after recording stops. It takes PCM either from an undone round or from
 * the capture service, turns it into WAV and text, and delivers the text. Text comes from
 * on-device transcription when an offline locale is set, or first for short recordings. Otherwise
 * it comes from a streamed or one-shot upload, which falls back to device transcription on network
 * failures. Every path returns a DictateSessionState, and cancellation is checked after stopping,
 * during upload, after streaming and before delivery.
 */
using Zendalin.Core.Audio;
using Zendalin.Core.Input;

namespace Zendalin.Core.Dictate;

public sealed partial class DictateSession
{
    private async Task<DictateSessionState> ProcessRecordingAsync(CancellationToken ct)
    {
        // 撤销取消带回的一轮：直接用它的录音、上下文与本轮设置，不再停录。
        CancelledRound? parked;
        // Taking the parked round and clearing it under the lock means it is processed at most
        // once. Its saved locale, speaker filter and short-offline setting replace this round's.
        lock (gate)
        {
            parked = undoParkedRound;
            undoParkedRound = null;
            if (parked is not null)
            {
                pendingLocalLocale = parked.OfflineLocale;
                roundSpeakerFilter = parked.SpeakerFilter;
                roundShortOffline = parked.ShortOffline;
            }
        }
        // Both fields are swapped to null so this call owns the live filter and the upload stream.
        // The finally releases them on every exit.
        var live = Interlocked.Exchange(ref liveSpeakerFilter, null);
        var stream = Interlocked.Exchange(ref uploadStream, null);
        try
        {
            byte[] pcm;
            try
            {
                // A null from Stop becomes an empty array, which the length check below then
                // handles.
                pcm = parked?.Pcm ?? captureService.Stop() ?? [];
            }
            catch (Exception exception)
            {
                return FailedState(StopFailedMessage, exception);
            }
            // Checked after stopping, so a cancel that arrives during Stop ends the round before
            // any upload.
            if (IsCancelRequested) return CanceledState();
            if (pcm.Length < MinPcmBytes)
            {
                return new DictateSessionState
                {
                    Stage = DictateStage.Idle,
                    Message = NoSpeechMessage,
                };
            }

            var snapshot = parked is not null ? parked.Snapshot : CurrentSnapshot();
            var context = BuildContext(snapshot);
            Publish(new DictateSessionState
            {
                Stage = DictateStage.Uploading,
                Message = UploadingMessage,
            });

            // FilterSpeakerAsync returns the unfiltered PCM if filtering fails. The WAV and
            // duration below are built from whichever PCM results.
            if (roundSpeakerFilter is { } filter)
                pcm = await FilterSpeakerAsync(filter, live, pcm, ct).ConfigureAwait(false);
            var wav = WavWriter.FromPcm16(pcm, sampleRate, ChannelCount);
            var durationMs = DurationMs(pcm.Length);

            // 离线听写整段在本机转写；够短的录音先在本机转，转不出再上传。
            if (localTranscribe is not null && pendingLocalLocale is { } offlineLocale)
            {
                // With an offline locale, the audio is never uploaded: if local transcription
                // yields no text, the round ends in OfflineEmptyState.
                return await TranscribeLocallyAsync(wav, offlineLocale, ct).ConfigureAwait(false) is { } offlineText
                    ? await DeliverAsync(offlineText, wav, null, context, offlineLocale, ct).ConfigureAwait(false)
                    : OfflineEmptyState(wav, offlineLocale);
            }
            if (localTranscribe is not null && roundShortOffline is { } shortOffline)
            {
                var (shortLocale, limitMs) = shortOffline;
                // For example, with a 3000 ms limit, a 2500 ms recording is tried locally first
                // and uploaded only if that yields no text; a 4000 ms recording goes straight to
                // upload.
                if (durationMs <= limitMs && await TranscribeLocallyAsync(wav, shortLocale, ct).ConfigureAwait(false) is { } shortText)
                    return await DeliverAsync(shortText, wav, null, context, shortLocale, ct).ConfigureAwait(false);
            }

            await AudioUploadPart.PrimeAsync(wav, pcm, stream).ConfigureAwait(false);
            // 有流式上传时由结果卡片决定是否接流；否则回落一次性上传。
            var streamed = streamUpload is not null
                && await DictateStream.StreamsToCardAsync(
                    snapshot?.DictationCaret,
                    () => ReadResultCaretAsync(ct)).ConfigureAwait(false);
            DictateResult? result;
            try
            {
                // Only an OperationCanceledException raised while the token or the session has a
                // cancel request counts as cancelled. Every other exception goes to
                // UploadFailedAsync.
                result = streamed
                    ? await streamUpload!(wav, durationMs, context, AppendStreamingText, ct).ConfigureAwait(false)
                    : await upload(wav, durationMs, context, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || IsCancelRequested)
            {
                return CanceledState();
            }
            catch (Exception exception)
            {
                return await UploadFailedAsync(exception, wav, context, ct).ConfigureAwait(false);
            }

            var quota = result?.Quota;
            if (quota is not null && quota.HasData) QuotaUpdated?.Invoke(quota);
            var text = result?.Text ?? "";
            var requestId = result?.RequestId;
            if (string.IsNullOrWhiteSpace(text))
            {
                // 没转出文字是正常结果，不算错误。
                return new DictateSessionState
                {
                    Stage = DictateStage.Idle,
                    Message = EmptyTranscriptMessage,
                };
            }

            // 流式结果已经写到卡片上，不再投递。
            if (streamed)
            {
                // Streamed text bypasses DeliverAsync and its TryBeginDelivering check, so
                // cancellation is checked here instead. The state records Copied as the outcome.
                if (IsCancelRequested) return CanceledState();
                return DeliveredState(TextDeliveryOutcome.Copied, text) with
                {
                    StreamedToCard = true,
                    UploadedWav = wav,
                    RequestId = requestId,
                };
            }
            return await DeliverAsync(text, wav, requestId, context, null, ct).ConfigureAwait(false);
        }
        finally
        {
            live?.Dispose();
            stream?.Cancel();
        }
    }

    /// <summary>
    /// If a live filter was handed over, it is finished with the full PCM; otherwise the whole PCM
    /// is filtered at once. A failure other than cancellation keeps the original PCM, while
    /// cancellation propagates.
    /// </summary>
    private static async Task<byte[]> FilterSpeakerAsync(SpeakerFilter filter, LiveSpeakerFilter? live, byte[] pcm, CancellationToken ct)
    {
        byte[]? filtered;
        try
        {
            filtered = live is null
                ? await filter.FilterAsync(pcm, ct).ConfigureAwait(false)
                : await live.FinishAsync(pcm, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            filtered = null;
        }
        if (filtered is null) return pcm;
        // 过滤期间换了账号，这段声纹结果不再属于当前账号。
        filter.ValidateAccount?.Invoke();
        return filtered;
    }

    /// <summary>
    /// Null means there is no usable local text. Both blank results and non-cancellation failures
    /// map to null, while cancellation propagates.
    /// </summary>
    private async Task<string?> TranscribeLocallyAsync(byte[] wav, string locale, CancellationToken ct)
    {
        try
        {
            var text = await localTranscribe!(wav, locale, ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-network failure keeps the WAV on the failed state. Text delivered after a network
    /// failure takes the device transcript's locale, and the abandon state carries "TypeName:
    /// message" as its detail.
    /// </summary>
    private async Task<DictateSessionState> UploadFailedAsync(Exception exception, byte[] wav, DictateContext context, CancellationToken ct)
    {
        // 能判为网络问题的失败：本机能转写就照常写入，否则按离线处理；其余照常报听写失败。
        var problem = VoiceNetworkCheck.ForUploadFailure(exception, ct.IsCancellationRequested, IsSystemOffline());
        if (problem is not { } cause)
        {
            return FailedState(UploadFailedMessage, exception) with { UploadedWav = wav };
        }
        if (await TranscribeOnDeviceAsync(wav, ct).ConfigureAwait(false) is { } transcript)
        {
            return await DeliverAsync(transcript.Text, wav, null, context, transcript.Locale, ct).ConfigureAwait(false);
        }
        return StateAfterNetworkAbandon(cause, wav, KeepsHistory()) with
        {
            ErrorDetail = exception.GetType().Name + ": " + exception.Message,
        };
    }

    /// <summary>
    /// Returns null when no device transcriber is set, when the transcript is null or blank, or
    /// when transcription fails without cancellation.
    /// </summary>
    private async Task<DeviceDictationTranscript?> TranscribeOnDeviceAsync(byte[] wav, CancellationToken ct)
    {
        if (deviceTranscribe is null) return null;
        try
        {
            var transcript = await deviceTranscribe(wav, ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(transcript?.Text) ? null : transcript;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private async Task<DictateSessionState> DeliverAsync(
        string text,
        byte[] wav,
        string? requestId,
        DictateContext context,
        string? offlineLocale,
        CancellationToken ct)
    {
        // If TryBeginDelivering returns false, the round is treated as cancelled before anything
        // is written.
        if (!TryBeginDelivering()) return CanceledState();

        TextDeliveryOutcome outcome;
        try
        {
            outcome = await textTarget.DeliverCheckedAsync(text, MarkInsertionMissed, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return CanceledState();
        }
        catch (Exception exception)
        {
            // A failed delivery still keeps the WAV, request id and offline locale on the state.
            return FailedState(DeliveryFailedMessage, exception) with
            {
                UploadedWav = wav,
                RequestId = requestId,
                OfflineLocale = offlineLocale,
            };
        }

        // 学习用的是听写那一刻的上下文。
        return DeliveredState(outcome, text) with
        {
            UploadedWav = wav,
            RequestId = requestId,
            OfflineLocale = offlineLocale,
            LearningBefore = context.ContextBefore ?? "",
            LearningAfter = context.ContextAfter ?? "",
        };
    }
}
