/*
 * Runs one dictation round at a time. A hotkey starts audio capture and a background read of the
 * focused text. A second press, a hold release or the time limit stops capture, uploads the audio
 * as WAV with context, and then writes the transcript into the target or reports why it could not.
 * Every mutable field is guarded by one lock, and each transition swaps in a new
 * DictateSessionState that is raised through StateChanged only after the lock is released. A
 * forced-release flag marks a finish in flight, cancel requests reach the upload through a linked
 * token source, and a user cancel of a long enough recording can be re-uploaded by undo.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.Audio;
using Zendalin.Core.I18n;
using Zendalin.Core.Pro;
using Zendalin.Core.Input;
using Zendalin.Core.Voice;

namespace Zendalin.Core.Dictate;

public sealed class DictateSession
{
    /// <summary>
    /// Recordings shorter than this count as no speech; the constructor turns it into the byte
    /// threshold _minPcmBytes.
    /// </summary>
    public const int MinSpeechMs = 300;
    private const int BytesPerSample = 2;
    private const int Channels = 1;
    public static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Each message is resolved through L.T on every read rather than cached in a field.
    /// </summary>
    public static string RecordingMessage => L.T("听写中");
    public static string UploadingMessage => L.T("思考中");
    public static string DeliveringMessage => L.T("写入中");
    public static string NoSpeechMessage => L.T("没听到声音");
    public static string EmptyTranscriptMessage => L.T("没听清，请再说一次");
    public static string BusyMessage => L.T("正在处理上一段");
    public static string CopiedMessage => L.T("已复制");
    public static string CanceledMessage => L.T("已取消");
    public static string StopFailedMessage => L.T("录音停止失败");
    public static string UploadFailedMessage => L.T("听写失败");
    public static string TimeoutMessage => L.T("请求超时，请重试");
    public static string DeliveryFailedMessage => L.T("写入失败");
    public static string UnexpectedFailedMessage => L.T("听写出错");
    /// <summary>
    /// Guards every mutable field below. StateChanged and QuotaUpdated are never raised while it is
    /// held, so handlers may call back into the session.
    /// </summary>
    private readonly object _gate = new();
    private readonly IAudioCapture _capture;
    private readonly ITextTarget _textTarget;
    private readonly VoiceNetworkWatch? _networkWatch;
    /// <summary>
    /// One-shot upload taking the WAV bytes, the duration in milliseconds, the request context and
    /// the round's token.
    /// </summary>
    private readonly Func<byte[], int?, DictateContext, CancellationToken, Task<DictateResult>> _upload;
    /// <summary>
    /// Streaming variant; it also receives AppendStreamingText so partial text can be shown while
    /// uploading.
    /// </summary>
    private readonly Func<byte[], int?, DictateContext, Action<string>, CancellationToken, Task<DictateResult>>? _streamUpload;
    private readonly Func<DictateContext>? _baseContext;
    private readonly int _sampleRate;
    private readonly Func<bool>? _systemOffline;
    private readonly Func<bool>? _keepsHistory;
    private readonly Func<int?>? _recordingMaxSeconds;
    private readonly Func<DateTimeOffset> _clock;
    private readonly int _minPcmBytes;
    /// <summary>
    /// Set when a round is told to stop and cleared only by PublishFinalState. While it is set,
    /// hotkeys are counted as ignored, cancels target the upload, and the time-limit and offline
    /// checks stand down.
    /// </summary>
    private bool _forceReleased;
    /// <summary>
    /// Set by CancelCurrent during a busy round and checked at each stage boundary of the upload
    /// path; reset by BeginRecording and UndoCancelAsync.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Linked source of the running FinishAndUploadAsync, published under the lock so CancelCurrent
    /// can wake the upload or delivery.
    /// </summary>
    private CancellationTokenSource? _finishCancellation;
    /// <summary>
    /// Background read of the focused text, started with the recording; its result is only taken if
    /// it has already completed successfully, never awaited.
    /// </summary>
    private Task<FocusedTextSnapshot?>? _contextTask;
    private CancellationTokenSource? _contextCancellation;
    /// <summary>
    /// Value returned by the network watch's Start for the current recording; offline reports
    /// carrying another value are dropped as stale.
    /// </summary>
    private long _recordingGeneration;
    private DateTimeOffset _recordingStartedAt;
    /// <summary>
    /// Audio and context kept from a user cancel, waiting for UndoCancelAsync; cleared by
    /// DiscardCancelledRound, a failed undo or a new recording.
    /// </summary>
    private (byte[] Pcm, FocusedTextSnapshot? Snapshot)? _cancelledRound;
    /// <summary>
    /// Hands an undone round from UndoCancelAsync to FinishAndUploadCoreAsync, so the upload reuses
    /// that audio instead of stopping capture again.
    /// </summary>
    private (byte[] Pcm, FocusedTextSnapshot? Snapshot)? _pendingResult;
    private DictateSessionState _state = new();

    public DictateSessionState State
    {
        // Each transition assigns a new state (often a with copy), so a returned snapshot does not
        // change under the caller.
        get { lock (_gate) return _state; }
    }

    public bool IsContextReady
    {
        get
        {
            // True even when the read failed, because ReadContextAsync turns failures into a
            // completed null result; false while pending or after cancellation.
            lock (_gate) return _contextTask is { IsCompletedSuccessfully: true };
        }
    }

    public event Action<DictateSessionState>? StateChanged;
    public event Action<QuotaHeaderSnapshot>? QuotaUpdated;

    /// <summary>
    /// Only capture, textTarget and upload are required. A network watch exists only when probe is
    /// given, and the clock defaults to UTC now.
    /// </summary>
    public DictateSession(
        IAudioCapture capture,
        ITextTarget textTarget,
        Func<byte[], int?, DictateContext, CancellationToken, Task<DictateResult>> upload,
        Func<DictateContext>? baseContext = null,
        int sampleRate = 16000,
        Func<int?>? recordingMaxSeconds = null,
        Func<DateTimeOffset>? clock = null,
        Func<CancellationToken, Task<NetworkRetryPolicy.Failure?>>? probe = null,
        Func<bool>? systemOffline = null,
        Func<bool>? keepsHistory = null,
        Func<byte[], int?, DictateContext, Action<string>, CancellationToken, Task<DictateResult>>? streamUpload = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(textTarget);
        ArgumentNullException.ThrowIfNull(upload);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        _capture = capture;
        _textTarget = textTarget;
        _upload = upload;
        _streamUpload = streamUpload;
        _baseContext = baseContext;
        _sampleRate = sampleRate;
        _recordingMaxSeconds = recordingMaxSeconds;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _systemOffline = systemOffline;
        _networkWatch = probe is { } check ? new VoiceNetworkWatch(check, IsSystemOffline, _clock) : null;
        _keepsHistory = keepsHistory;
        // For 16-bit mono at 16000 Hz: 16000 * 2 * 300 / 1000 = 9600 bytes as the minimum speech
        // length.
        _minPcmBytes = sampleRate * 2 * MinSpeechMs / 1000;
    }

    /// <summary>
    /// Meant to be polled during recording. It does nothing unless recording, no finish is in
    /// flight and a limit provider exists. Otherwise it either auto-stops through the finish path
    /// or refreshes the countdown message, raising StateChanged only when that text actually
    /// changes.
    /// </summary>
    public Task CheckRecordingLimitAsync(CancellationToken ct = default)
    {
        DictateSessionState? changed = null;
        var shouldStop = false;
        lock (_gate)
        {
            if (_state.Stage != DictateStage.Recording || _forceReleased || _recordingMaxSeconds == null)
            {
                return Task.CompletedTask;
            }
            // A null maximum means no limit applies for this round.
            var maxSeconds = RecordingTimeLimit.MaxSeconds(_recordingMaxSeconds());
            if (maxSeconds == null)
            {
                return Task.CompletedTask;
            }
            var elapsed = _clock() - _recordingStartedAt;
            if (RecordingTimeLimit.ShouldAutoStop(maxSeconds, elapsed))
            {
                // Claiming the release inside the lock keeps a concurrent hotkey or hold release
                // from starting a second finish.
                _forceReleased = true;
                shouldStop = true;
            }
            else
            {
                var countdown = RecordingTimeLimit.CountdownText(maxSeconds, elapsed);
                if (countdown != null && countdown != _state.Message)
                {
                    _state = _state with { Message = countdown };
                    changed = _state;
                }
            }
        }
        if (changed is not null)
        {
            StateChanged?.Invoke(changed);
        }
        // The finish runs after the lock is released because it awaits upload and delivery.
        return shouldStop ? FinishAndUploadAsync(ct) : Task.CompletedTask;
    }

    public int MinPcmBytes => _minPcmBytes;

    public void Attach(IHotkeyListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listener.DictateHotkeyPressed += OnHotkey;
    }

    public void Detach(IHotkeyListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listener.DictateHotkeyPressed -= OnHotkey;
    }

    /// <summary>
    /// Fire-and-forget entry for the hotkey event. Reading Exception on a completed or faulted task
    /// marks the fault as observed, and synchronous throws, such as from Start or StateChanged
    /// handlers, are swallowed.
    /// </summary>
    public void OnHotkey()
    {
        try
        {
            var startTask = HandleHotkeyAsync();
            if (startTask.IsCompleted)
            {
                _ = startTask.Exception;
            }
            else
            {
                _ = startTask.ContinueWith(
                    t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch
        {
            // StateChanged 订阅方的异常绝不能穿透到系统热键回调。
        }
    }

    /// <summary>
    /// Acts as a toggle. While busy or finishing, the press is counted as ignored with the busy
    /// message. During recording it claims the release and finishes. Offline it rejects, and
    /// otherwise it starts a new recording.
    /// </summary>
    public Task HandleHotkeyAsync(CancellationToken ct = default)
    {
        DictateSessionState? changed = null;
        var releaseRequested = false;
        // The offline callback is external, so it runs before the lock is taken.
        var offline = IsSystemOffline();
        lock (_gate)
        {
            if (_forceReleased || _state.IsBusy)
            {
                _state = _state with
                {
                    Message = BusyMessage,
                    IsError = false,
                    IgnoredHotkeyPresses = _state.IgnoredHotkeyPresses + 1
                };
                changed = _state;
            }
            else if (_state.Stage == DictateStage.Recording)
            {
                _forceReleased = true;
                releaseRequested = true;
            }
            else if (offline)
            {
                changed = RejectOffline();
            }
            else
            {
                // Starting a new round gives up any cancelled audio that could still be undone.
                _cancelledRound = null;
                changed = BeginRecording();
            }
        }

        if (changed is not null)
        {
            StateChanged?.Invoke(changed);
        }
        return releaseRequested ? FinishAndUploadAsync(ct) : Task.CompletedTask;
    }

    /// <summary>系统级离线判定；回调出错时按在线处理。</summary>
    private bool IsSystemOffline()
    {
        try
        {
            return _systemOffline?.Invoke() ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Defaults to true when no callback was given.
    /// </summary>
    private bool KeepsHistory()
    {
        try
        {
            return _keepsHistory?.Invoke() ?? true;
        }
        catch
        {
            // 拿不到历史设置就按默认开着走
            return true;
        }
    }

    public void NotifyNetworkChanged()
    {
        _networkWatch?.NotifyNetworkChanged();
    }

    /// <summary>录音中掉线：停止录音，按历史设置留下已录的音。</summary>
    private void RejectForOffline(VoiceNetworkCheck.Problem cause, long generation)
    {
        var keeps = KeepsHistory();
        DictateSessionState? changed;
        lock (_gate)
        {
            if (_state.Stage != DictateStage.Recording || _forceReleased || _recordingGeneration != generation)
            {
                return;
            }
            // The watch and the context read are stopped before the rejection stops capture, so
            // the round leaves no background work behind.
            _networkWatch?.Stop();
            CancelAndDisposeContextRead();
            _state = BuildOfflineRejection(cause, keeps);
            changed = _state;
        }
        StateChanged?.Invoke(changed);
    }

    /// <summary>离线拒录：够长的录音在保留历史时留下。</summary>
    private DictateSessionState BuildOfflineRejection(VoiceNetworkCheck.Problem cause, bool keeps)
    {
        // Audio is kept only if history is on, at least _minPcmBytes were captured, and
        // KeepsInterrupted accepts the elapsed time. Kept audio is wrapped as WAV and exposed as
        // UploadedWav.
        byte[] pcm;
        try
        {
            pcm = _capture.Stop() ?? [];
        }
        catch (Exception ex)
        {
            return BuildError(StopFailedMessage, ex);
        }

        var kept = keeps && pcm.Length >= _minPcmBytes
            && RecordingTimeLimit.KeepsInterrupted(_clock() - _recordingStartedAt);
        return BuildOfflineRejection(cause, kept ? WavWriter.FromPcm16(pcm, _sampleRate, Channels) : null, kept);
    }

    /// <summary>
    /// The upload-failure path calls this directly with its already-built WAV, so there kept
    /// follows only the history setting; HistoryMessage is set only when a WAV is present.
    /// </summary>
    private static DictateSessionState BuildOfflineRejection(VoiceNetworkCheck.Problem cause, byte[]? wav, bool kept)
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = L.T(kept ? VoiceNetworkCheck.KeptAsk(cause) : VoiceNetworkCheck.Notice(cause)),
            IsError = true,
            NetworkProblem = cause,
            KeptInHistory = kept,
            HistoryMessage = wav == null ? null : L.T(VoiceNetworkCheck.HistoryMessage(cause, true)),
            UploadedWav = wav
        };
    }

    /// <summary>开录前就离线：直接拒录。</summary>
    private DictateSessionState RejectOffline()
    {
        CancelAndDisposeContextRead();
        _state = new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = L.T(VoiceNetworkCheck.Notice(VoiceNetworkCheck.Problem.Offline)),
            IsError = true,
            NetworkProblem = VoiceNetworkCheck.Problem.Offline
        };
        return _state;
    }

    /// <summary>
    /// Meant to be polled. TickAsync yields a problem paired with the recording generation it
    /// belongs to, and RejectForOffline validates that pair.
    /// </summary>
    public async Task CheckNetworkAsync(CancellationToken ct = default)
    {
        if (_networkWatch == null)
        {
            return;
        }
        var problem = await _networkWatch.TickAsync(ct).ConfigureAwait(false);
        if (problem is { } found)
        {
            RejectForOffline(found.Item1, found.Item2);
        }
    }

    /// <summary>
    /// Unlike CancelByUser, this never keeps the recording for undo.
    /// </summary>
    public void Cancel()
    {
        CancelCurrent(userCancelled: false, holdToTalk: false);
    }

    public void CancelByUser()
    {
        CancelCurrent(userCancelled: true, holdToTalk: false);
    }

    /// <summary>
    /// Ignored unless recording with no finish in flight, so a late or repeated key release does
    /// nothing.
    /// </summary>
    public Task FinishHoldToTalkAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_forceReleased || _state.Stage != DictateStage.Recording)
            {
                return Task.CompletedTask;
            }
            _forceReleased = true;
        }
        return FinishAndUploadAsync(ct);
    }

    public void CancelHoldToTalk()
    {
        CancelCurrent(userCancelled: true, holdToTalk: true);
    }

    /// <summary>
    /// Reads the latest published state reference without locking; the stage may already be
    /// outdated when the caller uses it.
    /// </summary>
    public DictateStage StageWithoutLock => Volatile.Read(ref _state).Stage;

    /// <summary>
    /// During recording it stops capture at once. During upload it flags the cancel and cancels the
    /// round's token after the lock is released. When idle, or for a hold-to-talk cancel outside
    /// recording, it does nothing.
    /// </summary>
    private void CancelCurrent(bool userCancelled, bool holdToTalk)
    {
        DictateSessionState? changed = null;
        CancellationTokenSource? cancellation = null;
        try
        {
            lock (_gate)
            {
                if (holdToTalk && (_forceReleased || _state.Stage != DictateStage.Recording))
                {
                    return;
                }
                if (_forceReleased || _state.IsBusy)
                {
                    // Once delivery has started, cancels are ignored and the round runs to its
                    // result.
                    if (_state.Stage == DictateStage.Delivering)
                    {
                        return;
                    }
                    _cancelRequested = true;
                    cancellation = _finishCancellation;
                }
                else if (_state.Stage == DictateStage.Recording)
                {
                    changed = FinishCurrent(userCancelled);
                }
                else
                {
                    return;
                }
            }

            // 先置取消请求，再让本轮内部 token 唤醒上传/写回。
            try { cancellation?.Cancel(); } catch { }
            if (changed is not null)
            {
                StateChanged?.Invoke(changed);
            }
        }
        catch
        {
            // 状态广报的异常不能穿透到调用方。
        }
    }

    /// <summary>
    /// Runs under the lock. A user cancel of a recording long enough for KeepsInterrupted keeps
    /// audio and context, and offers undo with a message. Any other cancel leaves a message-free
    /// cancelled idle state.
    /// </summary>
    private DictateSessionState FinishCurrent(bool userCancelled)
    {
        FocusedTextSnapshot? contextSnapshot = null;
        if (_contextTask is { IsCompletedSuccessfully: true })
        {
            // 只取已成功完成的上下文，不在这里等待。
            contextSnapshot = _contextTask.Result;
        }
        CancelAndDisposeContextRead();
        _networkWatch?.Stop();

        try
        {
            var pcm = _capture.Stop() ?? [];
            if (userCancelled && pcm.Length >= _minPcmBytes && RecordingTimeLimit.KeepsInterrupted(_clock() - _recordingStartedAt))
            {
                _cancelledRound = (pcm, contextSnapshot);
                _state = new DictateSessionState
                {
                    Stage = DictateStage.Idle,
                    Message = CanceledMessage,
                    OffersUndo = true,
                    IsCancelled = true
                };
            }
            else
            {
                _state = new DictateSessionState
                {
                    Stage = DictateStage.Idle,
                    IsCancelled = true
                };
            }
        }
        catch (Exception ex)
        {
            _state = BuildError(StopFailedMessage, ex);
        }
        return _state;
    }

    public void DiscardCancelledRound()
    {
        lock (_gate)
        {
            _cancelledRound = null;
        }
    }

    /// <summary>
    /// In any invalid state it clears the stored round and returns false. Otherwise it moves the
    /// audio to _pendingResult and claims the release so hotkeys are ignored until the re-upload
    /// publishes. It returns true after that round ends, whatever its outcome.
    /// </summary>
    public async Task<bool> UndoCancelAsync(CancellationToken ct = default)
    {
        (byte[] Pcm, FocusedTextSnapshot? Snapshot) round;
        lock (_gate)
        {
            if (_cancelledRound is null || _state.Stage != DictateStage.Idle || _forceReleased)
            {
                _cancelledRound = null;
                return false;
            }
            round = _cancelledRound.Value;
            _cancelledRound = null;
            _pendingResult = round;
            _cancelRequested = false;
            _forceReleased = true;
        }

        await FinishAndUploadAsync(ct).ConfigureAwait(false);
        return true;
    }

    private bool IsCancelRequested
    {
        get { lock (_gate) return _cancelRequested; }
    }

    /// <summary>
    /// Runs under the lock. If _capture.Start throws, _state is still unchanged and the exception
    /// leaves HandleHotkeyAsync.
    /// </summary>
    private DictateSessionState BeginRecording()
    {
        CancelAndDisposeContextRead();
        _cancelRequested = false;
        _capture.Start();
        var contextCancellation = new CancellationTokenSource();
        var contextToken = contextCancellation.Token;
        _contextCancellation = contextCancellation;
        // Task.Run keeps a slow focused-text read off the hotkey thread, which still holds the
        // lock here.
        _contextTask = Task.Run(() => ReadContextAsync(contextToken), contextToken);
        _state = new DictateSessionState
        {
            Stage = DictateStage.Recording,
            Message = RecordingMessage
        };
        _recordingStartedAt = _clock();
        // Without a network watch the generation stays 0.
        _recordingGeneration = _networkWatch?.Start() ?? 0;
        return _state;
    }

    private async Task<FocusedTextSnapshot?> ReadContextAsync(CancellationToken ct)
    {
        try
        {
            return await _textTarget.ReadAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The linked source combines the caller's token with user cancels. A cancel flagged before the
    /// source was published is applied at once, so it is not lost. Every outcome is published with
    /// the release cleared.
    /// </summary>
    private async Task FinishAndUploadAsync(CancellationToken ct)
    {
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _networkWatch?.Stop();
        lock (_gate)
        {
            _finishCancellation = combined;
            if (_cancelRequested)
            {
                combined.Cancel();
            }
        }

        DictateSessionState finalState;
        try
        {
            finalState = await FinishAndUploadCoreAsync(combined.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation escaping the core is reported as a user cancel rather than an error.
            finalState = CanceledSessionState();
        }
        catch (Exception ex)
        {
            finalState = BuildError(UnexpectedFailedMessage, ex);
        }

        DisposeFinishCancellation();
        PublishFinalState(finalState, clearForcedRelease: true);
    }

    private async Task<DictateSessionState> FinishAndUploadCoreAsync(CancellationToken ct)
    {
        // 撤销取消带回的留档：直接用它的录音与上下文，不再停录。
        (byte[] Pcm, FocusedTextSnapshot? Snapshot)? cancelled;
        lock (_gate)
        {
            cancelled = _pendingResult;
            _pendingResult = null;
        }

        byte[] pcm;
        try
        {
            // Audio from an undone cancel takes precedence; only otherwise is live capture
            // stopped.
            pcm = cancelled?.Pcm ?? _capture.Stop() ?? [];
        }
        catch (Exception ex)
        {
            return BuildError(StopFailedMessage, ex);
        }
        if (IsCancelRequested)
        {
            return CanceledSessionState();
        }
        // For example, 8000 bytes at 16000 Hz is below the 9600-byte threshold and ends as no
        // speech without uploading.
        if (pcm.Length < _minPcmBytes)
        {
            return new DictateSessionState
            {
                Stage = DictateStage.Idle,
                Message = NoSpeechMessage
            };
        }

        var snapshot = cancelled is { } round ? round.Snapshot : TryContextSnapshotSafe();
        var context = BuildContext(snapshot);
        var wav = WavWriter.FromPcm16(pcm, _sampleRate, Channels);
        var durationMs = DurationMs(pcm.Length);
        // Uploading is published without clearing the release, so hotkeys stay ignored until the
        // final state.
        PublishFinalState(new DictateSessionState
        {
            Stage = DictateStage.Uploading,
            Message = UploadingMessage
        }, clearForcedRelease: false);

        // 有流式上传时由结果卡片决定是否接流；否则回落一次性上传。
        var streamed = _streamUpload != null
            && await DictateStream.StreamsToCardAsync(
                snapshot?.DictationCaret,
                () => ReadResultCaretAsync(ct)).ConfigureAwait(false);
        DictateResult? result;
        try
        {
            result = streamed
                ? await _streamUpload!(wav, durationMs, context, AppendStreamingText, ct).ConfigureAwait(false)
                : await _upload(wav, durationMs, context, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || IsCancelRequested)
        {
            // Only cancellation from this round's token or cancel flag counts as a user cancel.
            // Other OperationCanceledExceptions, such as a client timeout, fall to the next
            // handler, where BuildError maps them to TimeoutMessage unless they are judged a
            // network problem.
            return CanceledSessionState();
        }
        catch (Exception ex)
        {
            // 能判为网络问题的失败按离线处理；其余照常报听写失败。
            var problem = VoiceNetworkCheck.ForUploadFailure(ex, ct.IsCancellationRequested, IsSystemOffline());
            if (problem is { } cause)
            {
                return BuildOfflineRejection(cause, wav, KeepsHistory()) with
                {
                    ErrorDetail = $"{ex.GetType().Name}: {ex.Message}"
                };
            }
            return BuildError(UploadFailedMessage, ex) with
            {
                UploadedWav = wav
            };
        }

        // Quota is raised before the text is checked, so an empty transcript still reports it.
        var quota = result?.Quota;
        if (quota is not null && quota.HasData)
        {
            QuotaUpdated?.Invoke(quota);
        }
        var text = result?.Text ?? "";
        var requestId = result?.RequestId;

        if (string.IsNullOrWhiteSpace(text))
        {
            // 没转出文字是正常结果，不算错误。
            return new DictateSessionState
            {
                Stage = DictateStage.Idle,
                Message = EmptyTranscriptMessage
            };
        }

        // 流式结果已经写到卡片上，不再投递。
        if (streamed)
        {
            // A cancel arriving after streaming finished discards the result here, even though the
            // text has already been shown on the card.
            lock (_gate)
            {
                if (_cancelRequested)
                {
                    return CanceledSessionState();
                }
            }
            return BuildDelivered(TextDeliveryOutcome.Copied, text) with
            {
                StreamedToCard = true,
                UploadedWav = wav,
                RequestId = requestId
            };
        }

        // This is the last cancel point; from Delivering on, CancelCurrent ignores requests.
        if (!TryPublishDelivering())
        {
            return CanceledSessionState();
        }

        TextDeliveryOutcome outcome;
        try
        {
            // MarkInsertionMissed is handed over so the target can report that an insertion did
            // not take.
            outcome = await _textTarget.DeliverCheckedAsync(text, MarkInsertionMissed, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return CanceledSessionState();
        }
        catch (Exception ex)
        {
            return BuildError(DeliveryFailedMessage, ex) with
            {
                UploadedWav = wav,
                RequestId = requestId
            };
        }

        // 学习用的是听写那一刻的上下文。
        return BuildDelivered(outcome, text) with
        {
            UploadedWav = wav,
            RequestId = requestId,
            LearningBefore = context.ContextBefore ?? "",
            LearningAfter = context.ContextAfter ?? ""
        };
    }

    /// <summary>
    /// Zero read limits ask only for the caret position; any failure yields Unknown.
    /// </summary>
    private async Task<ResultCaret> ReadResultCaretAsync(CancellationToken ct)
    {
        try
        {
            var snapshot = await _textTarget.ReadAsync(new TextReadLimits(0, 0), ct).ConfigureAwait(false);
            return snapshot?.DictationCaret ?? ResultCaret.Unknown;
        }
        catch
        {
            return ResultCaret.Unknown;
        }
    }

    /// <summary>投递后发现没写进去：把已写入改成已复制。</summary>
    private void MarkInsertionMissed(string text)
    {
        DictateSessionState changed;
        lock (_gate)
        {
            // Only an idle Inserted result with the same text is rewritten, so a call arriving
            // before that state is published, or after a newer round began, does nothing.
            if (_state.Stage != DictateStage.Idle || _forceReleased
                || _state.Delivery != TextDeliveryOutcome.Inserted
                || !string.Equals(_state.Text, text, StringComparison.Ordinal))
            {
                return;
            }
            changed = _state with
            {
                Delivery = TextDeliveryOutcome.Copied,
                Message = CopiedMessage,
                InsertionMissed = true
            };
            _state = changed;
        }
        StateChanged?.Invoke(changed);
    }

    /// <summary>
    /// Chunks are ignored once the stage has left Uploading or a cancel was requested, so late
    /// chunks do not alter a final state.
    /// </summary>
    private void AppendStreamingText(string chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return;
        }
        DictateSessionState changed;
        lock (_gate)
        {
            if (_state.Stage != DictateStage.Uploading || _cancelRequested)
            {
                return;
            }
            // Chunks accumulate in order; "he" then "llo" shows "hello".
            changed = _state with { StreamingText = _state.StreamingText + chunk };
            _state = changed;
        }
        StateChanged?.Invoke(changed);
    }

    private bool TryPublishDelivering()
    {
        DictateSessionState deliveringState;
        lock (_gate)
        {
            if (_cancelRequested)
            {
                return false;
            }
            deliveringState = new DictateSessionState
            {
                Stage = DictateStage.Delivering,
                Message = DeliveringMessage
            };
            _state = deliveringState;
        }
        StateChanged?.Invoke(deliveringState);
        return true;
    }

    private FocusedTextSnapshot? TryContextSnapshotSafe()
    {
        Task<FocusedTextSnapshot?>? contextTask;
        lock (_gate)
        {
            contextTask = _contextTask;
        }

        // 不等待上下文读取：没读完就不带上下文。
        return contextTask is { IsCompletedSuccessfully: true } ? contextTask.Result : null;
    }

    /// <summary>
    /// A failing base-context callback falls back to an empty context. A snapshot overrides only
    /// the text before and after the caret.
    /// </summary>
    private DictateContext BuildContext(FocusedTextSnapshot? snapshot)
    {
        DictateContext baseCtx;
        try
        {
            baseCtx = _baseContext?.Invoke() ?? new DictateContext();
        }
        catch
        {
            baseCtx = new DictateContext();
        }

        if (snapshot is null)
        {
            return baseCtx;
        }

        return baseCtx with
        {
            ContextBefore = snapshot.ContextBefore,
            ContextAfter = snapshot.ContextAfter
        };
    }

    /// <summary>
    /// Only cancels the context read under the lock. The round's linked source is disposed by
    /// FinishAndUploadAsync's using and unpublished in PublishFinalState.
    /// </summary>
    private void DisposeFinishCancellation()
    {
        lock (_gate)
        {
            CancelAndDisposeContextRead();
        }
    }

    /// <summary>
    /// Callers must hold _gate. Fields are cleared before cancelling, so nothing can reach a
    /// disposed source.
    /// </summary>
    private void CancelAndDisposeContextRead()
    {
        var cancellation = _contextCancellation;
        _contextCancellation = null;
        _contextTask = null;
        if (cancellation is null)
        {
            return;
        }

        try { cancellation.Cancel(); }
        catch { }
        try { cancellation.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Inserted carries no message, Copied tells the user, and any other outcome is reported as a
    /// delivery error.
    /// </summary>
    private static DictateSessionState BuildDelivered(TextDeliveryOutcome delivery, string text)
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Delivery = delivery,
            Text = text,
            Message = delivery switch
            {
                TextDeliveryOutcome.Inserted => null,
                TextDeliveryOutcome.Copied => CopiedMessage,
                _ => DeliveryFailedMessage
            },
            IsError = delivery == TextDeliveryOutcome.Failed
        };
    }

    private static DictateSessionState CanceledSessionState()
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = CanceledMessage,
            IsError = false,
            IsCancelled = true
        };
    }

    /// <summary>
    /// Backend errors pass their own message and code through. Timeouts and cancellations map to
    /// TimeoutMessage, and anything else gets the fallback. Every case records the exception type
    /// and message as detail.
    /// </summary>
    private static DictateSessionState BuildError(string fallback, Exception ex)
    {
        var state = new DictateSessionState { Stage = DictateStage.Idle };
        if (ex is BackendException be)
        {
            // 直通后端文案与错误码
            state = state with
            {
                Message = be.Message,
                IsError = true,
                ErrorCode = be.Error?.Code
            };
        }
        else if (ex is TimeoutException || ex is OperationCanceledException)
        {
            // 超时或取消 -> TimeoutMessage
            state = state with
            {
                Message = TimeoutMessage,
                IsError = true
            };
        }
        else
        {
            state = state with
            {
                Message = fallback,
                IsError = true
            };
        }
        return state with
        {
            ErrorDetail = $"{ex.GetType().Name}: {ex.Message}"
        };
    }

    /// <summary>
    /// Only final publications clear the release and the published cancel source. The Uploading
    /// publish keeps both, so cancels still reach the running upload.
    /// </summary>
    private void PublishFinalState(DictateSessionState state, bool clearForcedRelease)
    {
        lock (_gate)
        {
            _state = state;
            if (clearForcedRelease)
            {
                _forceReleased = false;
                _finishCancellation = null;
            }
        }
        StateChanged?.Invoke(state);
    }

    private int DurationMs(int byteCount)
    {
        // Two bytes per sample: 32000 bytes at 16000 Hz is 16000 samples, which is 1000 ms. Long
        // arithmetic avoids overflow before the division.
        return (int)((byteCount / 2L) * 1000L / _sampleRate);
    }
}
