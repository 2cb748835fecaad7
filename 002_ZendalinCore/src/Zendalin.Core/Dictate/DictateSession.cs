/*
 * Runs one dictation round at a time: it starts audio capture, reads the focused text in the
 * background and watches the network, then stops and processes the recording. Every mutable field
 * is guarded by gate. Each public entry point decides under the lock and raises StateChanged after
 * leaving it. The processing flag is set under the lock by whichever caller claims the stop, so
 * only one call reaches StopAndProcessAsync per round, and Publish with finished clears it. A
 * cancel during processing sets cancelRequested and cancels inFlightCts. A user cancel of a long
 * enough recording parks its audio so UndoCancelAsync can process it later.
 */
using Zendalin.Core.Audio;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pro;
using Zendalin.Core.Voice;

namespace Zendalin.Core.Dictate;

public sealed partial class DictateSession
{
    public static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Two bytes per sample and one channel mean mono 16-bit PCM; MinPcmBytes, DurationMs and the
    /// WAV kept after a network abandon all depend on these two values.
    /// </summary>
    private const int BytesPerSample = 2;
    private const int ChannelCount = 1;

    /// <summary>
    /// Single lock for all mutable fields below; handlers are invoked only after it is released.
    /// </summary>
    private readonly object gate = new object();
    private readonly Input.IAudioCapture captureService;
    private readonly Input.ITextTarget textTarget;
    private readonly Func<byte[], int?, DictateContext, CancellationToken, Task<DictateResult>> upload;
    private readonly Func<byte[], int?, DictateContext, Action<string>, CancellationToken, Task<DictateResult>>? streamUpload; // nullable：用来增量拿回识别结果
    private readonly Func<DictateContext>? baseContext;
    private readonly int sampleRate;
    private readonly Func<int?>? recordingMaxSeconds; // nullable：返回本次录音的时长上限，null 即不限制
    private readonly VoiceNetworkWatch? networkWatch; // 录音过程中持续盯网络，断了立刻停、给一句自然的话
    /// <summary>
    /// Time source for recordingStartedAt and every elapsed-time check; it defaults to UtcNow, so
    /// tests can inject a fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<bool>? systemOffline; // 系统自己说没网时连 watch 都不用开，直接给出那句话
    private readonly Func<bool>? keepsHistory;
    private readonly Func<string?>? localLocale;
    private readonly Func<byte[], string, CancellationToken, Task<string>>? localTranscribe;
    private readonly Func<SpeakerFilter?>? selectSpeakerFilter;
    private readonly Func<(string Locale, int LimitMs)?>? selectShortOffline;
    private readonly Func<byte[], CancellationToken, Task<DeviceDictationTranscript>>? deviceTranscribe;
    private readonly Func<StreamingOpusUpload?>? startUploadStream;
    private readonly int minPcmBytes;

    private DictateSessionState state = new DictateSessionState();
    /// <summary>
    /// True from the moment a stop is claimed until Publish(finished: true); while set, hotkey
    /// presses, limit checks and network resolutions cannot start a second stop.
    /// </summary>
    private bool processing;
    /// <summary>
    /// Set when a cancel arrives while a round is being processed; StopAndProcessAsync,
    /// AppendStreamingText and TryBeginDelivering check it.
    /// </summary>
    private bool cancelRequested;
    private CancellationTokenSource? inFlightCts;
    /// <summary>
    /// Background read of the focused text, started with each recording; its result is used only if
    /// it completed successfully.
    /// </summary>
    private Task<FocusedTextSnapshot?>? focusSnapshotTask;
    private CancellationTokenSource? focusSnapshotCts;
    /// <summary>
    /// Epoch returned by networkWatch.Start for the current round, or 0 when no watch runs; a
    /// resolution carrying another epoch is ignored, so a late result from an earlier round cannot
    /// abort this one.
    /// </summary>
    private long networkWatchToken;
    /// <summary>
    /// Per-round choices captured at hotkey time and kept until the round ends, so a settings
    /// change mid-round does not affect it.
    /// </summary>
    private string? pendingLocalLocale;
    private (string Locale, int LimitMs)? roundShortOffline;
    private StreamingOpusUpload? uploadStream;
    private SpeakerFilter? roundSpeakerFilter;
    private LiveSpeakerFilter? liveSpeakerFilter;
    private DateTimeOffset recordingStartedAt;
    /// <summary>
    /// Audio and context parked by a user cancel so UndoCancelAsync can replay the round;
    /// undoParkedRound holds it while that replay is processed.
    /// </summary>
    private CancelledRound? cancelledRound;
    private CancelledRound? undoParkedRound;

    /// <summary>
    /// At the default 16000 Hz this gives MinPcmBytes = 16000 * 2 * 300 / 1000 = 9600 bytes.
    /// </summary>
    public const int MinSpeechMs = 300;

    public DictateSessionState State
    {
        get
        {
            lock (gate) return state;
        }
    }

    /// <summary>
    /// ReadFocusSnapshotAsync turns errors into null, so a failed read still counts as ready here,
    /// with a null snapshot.
    /// </summary>
    public bool IsContextReady
    {
        get
        {
            lock (gate)
            {
                return focusSnapshotTask?.IsCompletedSuccessfully == true;
            }
        }
    }

    public int MinPcmBytes => minPcmBytes;

    public event Action<DictateSessionState>? StateChanged;
    public event Action<QuotaHeaderSnapshot?>? QuotaUpdated;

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
    /// Meant to be polled during recording. Under the lock it either claims the stop or refreshes
    /// the countdown text, and it raises StateChanged only when that text changed, so frequent
    /// polls do not flood listeners.
    /// </summary>
    public Task CheckRecordingLimitAsync(CancellationToken ct = default)
    {
        DictateSessionState? emitted = null;
        var shouldStop = false;
        lock (gate)
        {
            if (state.Stage != DictateStage.Recording || processing || recordingMaxSeconds is null)
                return Task.CompletedTask;
            var limit = RecordingTimeLimit.MaxSeconds(recordingMaxSeconds());
            if (limit is null) return Task.CompletedTask;
            var elapsed = clock() - recordingStartedAt;
            if (RecordingTimeLimit.ShouldAutoStop(limit, elapsed))
            {
                // Claiming processing inside the lock keeps a concurrent hotkey press or a second
                // poll from also stopping the recording.
                processing = true;
                shouldStop = true;
            }
            else
            {
                var remaining = RecordingTimeLimit.CountdownText(limit, elapsed);
                if (remaining is not null && remaining != state.Message)
                {
                    state = state with { Message = remaining };
                    emitted = state;
                }
            }
        }
        if (emitted is not null) StateChanged?.Invoke(emitted);
        return shouldStop ? StopAndProcessAsync(ct) : Task.CompletedTask;
    }

    public DictateSession(
        Input.IAudioCapture capture,
        Input.ITextTarget textTarget,
        Func<byte[], int?, DictateContext, CancellationToken, Task<DictateResult>> upload,
        Func<DictateContext>? baseContext = null,
        int sampleRate = 16000,
        Func<int?>? recordingMaxSeconds = null,
        Func<DateTimeOffset>? clock = null,
        Func<CancellationToken, Task<NetworkRetryPolicy.Failure?>>? probe = null,
        Func<bool>? systemOffline = null,
        Func<bool>? keepsHistory = null,
        Func<byte[], int?, DictateContext, Action<string>, CancellationToken, Task<DictateResult>>? streamUpload = null,
        Func<string?>? localLocale = null,
        Func<byte[], string, CancellationToken, Task<string>>? localTranscribe = null,
        Func<SpeakerFilter?>? selectSpeakerFilter = null,
        Func<(string Locale, int LimitMs)?>? selectShortOffline = null,
        Func<byte[], CancellationToken, Task<DeviceDictationTranscript>>? deviceTranscribe = null,
        Func<StreamingOpusUpload?>? startUploadStream = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(textTarget);
        ArgumentNullException.ThrowIfNull(upload);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        captureService = capture;
        this.textTarget = textTarget;
        this.upload = upload;
        this.streamUpload = streamUpload;
        this.baseContext = baseContext;
        this.sampleRate = sampleRate;
        this.recordingMaxSeconds = recordingMaxSeconds;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.systemOffline = systemOffline;
        this.keepsHistory = keepsHistory;
        this.localLocale = localLocale;
        this.localTranscribe = localTranscribe;
        this.selectSpeakerFilter = selectSpeakerFilter;
        this.selectShortOffline = selectShortOffline;
        this.deviceTranscribe = deviceTranscribe;
        this.startUploadStream = startUploadStream;
        // The network watch exists only when a probe is supplied; otherwise CheckNetworkAsync and
        // NotifyNetworkChanged do nothing.
        networkWatch = probe is null
            ? null
            : new VoiceNetworkWatch(probe, IsSystemOffline, this.clock);
        minPcmBytes = sampleRate * BytesPerSample * MinSpeechMs / 1000;
    }

    public void Attach(Input.IHotkeyListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listener.DictateHotkeyPressed += OnHotkey;
    }

    public void Detach(Input.IHotkeyListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listener.DictateHotkeyPressed -= OnHotkey;
    }

    /// <summary>
    /// Fire-and-forget entry for hotkey events. Reading task.Exception, directly or in a
    /// faulted-only continuation, marks any failure as observed, so it is not raised later as an
    /// unobserved task exception.
    /// </summary>
    public void OnHotkey()
    {
        try
        {
            var task = HandleHotkeyAsync();
            if (task.IsCompleted)
            {
                _ = task.Exception;
                return;
            }

            _ = task.ContinueWith(
                static t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted
            );
        }
        catch
        {
            // 热键状态机出错不应让监听进程崩溃。
        }
    }

    /// <summary>
    /// Toggle: the first press starts recording and the next press stops and processes it. Presses
    /// during transcription or polishing are counted and ignored.
    /// </summary>
    public Task HandleHotkeyAsync(CancellationToken ct = default)
    {
        DictateSessionState? emitted = null;
        var shouldStop = false;
        // Host delegates are invoked before taking the lock, so host code never runs while gate is
        // held.
        var localLocale = this.localLocale?.Invoke();
        var speakerFilter = selectSpeakerFilter?.Invoke();
        // A short offline path is considered only when no speaker filter was chosen.
        var shortOffline = speakerFilter == null ? selectShortOffline?.Invoke() : null;
        // A round is refused up front only if it has neither a local locale nor a short offline
        // path and the system reports it is offline.
        var cannotRun = localLocale == null && shortOffline == null && IsSystemOffline();
        lock (gate)
        {
            if (processing || state.IsBusy)
            {
                state = state with
                {
                    Message = BusyMessage,
                    IsError = false,
                    IgnoredHotkeyPresses = state.IgnoredHotkeyPresses + 1
                };
                emitted = state;
            }
            else if (state.Stage == DictateStage.Recording)
            {
                processing = true;
                shouldStop = true;
            }
            else if (cannotRun)
            {
                emitted = StopForOffline();
            }
            else
            {
                // Starting a new round drops any recording still parked for undo.
                cancelledRound = null;
                pendingLocalLocale = localLocale;
                roundSpeakerFilter = speakerFilter;
                roundShortOffline = shortOffline;
                emitted = StartRecording();
            }
        }
        if (emitted is not null) StateChanged?.Invoke(emitted);

        return shouldStop ? StopAndProcessAsync(ct) : Task.CompletedTask;
    }

    private DictateSessionState StopForOffline()
    {
        DropLiveState();
        state = new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = L.T(VoiceNetworkCheck.Notice(VoiceNetworkCheck.Problem.Offline)),
            IsError = true,
            NetworkProblem = VoiceNetworkCheck.Problem.Offline,
        };
        return state;
    }

    /// <summary>
    /// Polled while recording; a resolution is a (problem, epoch) pair and is applied only if the
    /// epoch still matches this round.
    /// </summary>
    public async Task CheckNetworkAsync(CancellationToken ct = default)
    {
        if (networkWatch is null) return;
        var resolution = await networkWatch.TickAsync(ct).ConfigureAwait(false);
        if (resolution is { } r) ApplyNetworkResolution(r.Item1, r.Item2);
    }

    public void NotifyNetworkChanged()
    {
        networkWatch?.NotifyNetworkChanged();
    }

    private void ApplyNetworkResolution(VoiceNetworkCheck.Problem problem, long epoch)
    {
        // Read before locking because it calls host code.
        var keeps = KeepsHistory();
        DictateSessionState? emitted;
        lock (gate)
        {
            if (state.Stage != DictateStage.Recording || processing || networkWatchToken != epoch)
                return;
            networkWatch?.Stop();
            DropLiveState();
            emitted = state = AbandonByNetwork(problem, keeps);
        }
        StateChanged?.Invoke(emitted);
    }

    /// <summary>
    /// Runs under gate. The audio is kept as a WAV in the state only when no speaker filter is
    /// active, history is on, there are at least MinPcmBytes, and RecordingTimeLimit allows keeping
    /// an interrupted recording of this length.
    /// </summary>
    private DictateSessionState AbandonByNetwork(VoiceNetworkCheck.Problem problem, bool keepsHistory)
    {
        Interlocked.Exchange(ref liveSpeakerFilter, null)?.Dispose();
        byte[] pcm;
        try
        {
            pcm = captureService.Stop() ?? [];
        }
        catch (Exception exception)
        {
            return FailedState(StopFailedMessage, exception);
        }
        var kept = roundSpeakerFilter is null && keepsHistory && pcm.Length >= MinPcmBytes && RecordingTimeLimit.KeepsInterrupted(clock() - recordingStartedAt);
        return StateAfterNetworkAbandon(problem, kept ? WavWriter.FromPcm16(pcm, sampleRate, ChannelCount) : null, kept);
    }

    private static DictateSessionState StateAfterNetworkAbandon(VoiceNetworkCheck.Problem problem, byte[]? wav, bool kept)
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = L.T(kept ? VoiceNetworkCheck.KeptAsk(problem) : VoiceNetworkCheck.Notice(problem)),
            IsError = true,
            NetworkProblem = problem,
            KeptInHistory = kept,
            HistoryMessage = wav == null ? null : L.T(VoiceNetworkCheck.HistoryMessage(problem, true)),
            UploadedWav = wav,
        };
    }

    /// <summary>
    /// A null or throwing host check counts as online, so a host failure cannot block dictation.
    /// </summary>
    private bool IsSystemOffline()
    {
        try { return systemOffline?.Invoke() ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// History is on by default, both when no delegate is given and when it throws.
    /// </summary>
    private bool KeepsHistory()
    {
        try { return keepsHistory?.Invoke() ?? true; }
        catch { return true; }
    }

    /// <summary>
    /// Unlike CancelByUser, this never offers undo.
    /// </summary>
    public void Cancel()
    {
        CancelRecording();
    }

    public void CancelByUser()
    {
        CancelRecording(offerUndo: true);
    }

    /// <summary>
    /// Release of a hold-to-talk key: it stops and processes only when recording and nothing is
    /// being processed yet.
    /// </summary>
    public Task FinishHoldToTalkAsync(CancellationToken ct = default)
    {
        lock (gate)
        {
            if (processing || state.Stage != DictateStage.Recording)
                return Task.CompletedTask;
            processing = true;
        }
        return StopAndProcessAsync(ct);
    }

    /// <summary>
    /// With holdOnly, nothing happens unless a recording is running and unclaimed, so a key release
    /// never cancels a request already in flight.
    /// </summary>
    public void CancelHoldToTalk()
    {
        CancelRecording(offerUndo: true, holdOnly: true);
    }

    /// <summary>
    /// Reads the state reference without the lock; the stage can be stale by the time the caller
    /// acts on it.
    /// </summary>
    public DictateStage StageWithoutLock => Volatile.Read(in state).Stage;

    /// <summary>
    /// During processing it only flags the cancel and cancels the in-flight token; during recording
    /// it stops capture at once; otherwise, including once delivering has begun, it does nothing.
    /// </summary>
    private void CancelRecording(bool offerUndo = false, bool holdOnly = false)
    {
        DictateSessionState? emitted = null;
        CancellationTokenSource? inFlight = null;
        try
        {
            lock (gate)
            {
                if (holdOnly && (processing || state.Stage != DictateStage.Recording))
                    return;
                if (processing || state.IsBusy)
                {
                    if (state.Stage == DictateStage.Delivering) return;
                    cancelRequested = true;
                    inFlight = inFlightCts;
                }
                else if (state.Stage == DictateStage.Recording)
                {
                    emitted = StopAfterCancel(offerUndo);
                }
                else
                {
                    return;
                }
            }

            // The token is cancelled outside the lock, because its callbacks could otherwise run
            // while gate is held.
            if (inFlight is not null)
            {
                try { inFlight.Cancel(); }
                catch { }
            }
            if (emitted is not null) StateChanged?.Invoke(emitted);
        }
        catch
        {
            // 取消是清理动作，不应把宿主自己的停录错误再抛出去。
        }
    }

    /// <summary>
    /// Runs under gate. The snapshot is read before DropLiveState because that call clears
    /// focusSnapshotTask.
    /// </summary>
    private DictateSessionState StopAfterCancel(bool offerUndo = false)
    {
        Interlocked.Exchange(ref liveSpeakerFilter, null)?.Dispose();
        var snapshot = focusSnapshotTask is { IsCompletedSuccessfully: true } task ? task.Result : null;

        DropLiveState();
        networkWatch?.Stop();
        try
        {
            var pcm = captureService.Stop() ?? [];
            // Undo is offered only for a user cancel with at least MinPcmBytes of audio whose
            // length RecordingTimeLimit allows keeping; shorter rounds are simply discarded.
            if (offerUndo && pcm.Length >= MinPcmBytes && RecordingTimeLimit.KeepsInterrupted(clock() - recordingStartedAt))
            {
                cancelledRound = new CancelledRound(pcm, snapshot, pendingLocalLocale, roundSpeakerFilter, roundShortOffline);
                state = new DictateSessionState
                {
                    Stage = DictateStage.Idle,
                    Message = CanceledMessage,
                    OffersUndo = true,
                    IsCancelled = true,
                };
                return state;
            }
            return state = new DictateSessionState
            {
                Stage = DictateStage.Idle,
                IsCancelled = true,
            };
        }
        catch (Exception exception)
        {
            return state = FailedState(StopFailedMessage, exception);
        }
    }

    public void DiscardCancelledRound()
    {
        lock (gate) cancelledRound = null;
    }

    /// <summary>
    /// Requires an idle, unclaimed session. Any refusal also drops the parked round, so it cannot
    /// be replayed later. It returns true only after processing has finished.
    /// </summary>
    public async Task<bool> UndoCancelAsync(CancellationToken ct = default)
    {
        lock (gate)
        {
            var round = cancelledRound;
            if (round is null || state.Stage != DictateStage.Idle || processing)
            {
                cancelledRound = null;
                return false;
            }
            cancelledRound = null;
            undoParkedRound = round;
            cancelRequested = false;
            processing = true;
        }
        await StopAndProcessAsync(ct).ConfigureAwait(false);
        return true;
    }

    private bool IsCancelRequested
    {
        get
        {
            lock (gate) return cancelRequested;
        }
    }

    /// <summary>
    /// Runs under gate. It cancels the previous focus read, swaps in a new upload stream,
    /// cancelling any old one, and starts a new focus read.
    /// </summary>
    private DictateSessionState StartRecording()
    {
        DropLiveState();
        cancelRequested = false;
        captureService.Start();
        Interlocked.Exchange(ref uploadStream, TryStartUploadStream())?.Cancel();
        liveSpeakerFilter = roundSpeakerFilter?.Begin?.Invoke();
        var snapshotCts = new CancellationTokenSource();
        var snapshotToken = snapshotCts.Token;
        focusSnapshotCts = snapshotCts;
        focusSnapshotTask = Task.Run(() => ReadFocusSnapshotAsync(snapshotToken), snapshotToken);
        state = new DictateSessionState
        {
            Stage = DictateStage.Recording,
            Message = RecordingMessage,
        };
        recordingStartedAt = clock();
        // Rounds that use a local locale or the short offline path start no network watch, so
        // their epoch is 0.
        networkWatchToken = pendingLocalLocale is null && roundShortOffline is null
            ? networkWatch?.Start() ?? 0L
            : 0L;
        return state;
    }

    private async Task<FocusedTextSnapshot?> ReadFocusSnapshotAsync(CancellationToken ct)
    {
        try
        {
            return await textTarget.ReadAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A cancel that arrived before inFlightCts was set could not reach the token, so
    /// cancelRequested is checked right after registering it and cancels at once.
    /// </summary>
    private async Task StopAndProcessAsync(CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        networkWatch?.Stop();
        lock (gate)
        {
            inFlightCts = cts;
            if (cancelRequested) cts.Cancel();
        }

        DictateSessionState final;
        try
        {
            final = await ProcessRecordingAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation here, whether from the caller or from a user cancel, ends as the
            // cancelled state rather than a failure.
            final = CanceledState();
        }
        catch (Exception exception)
        {
            final = FailedState(UnexpectedFailedMessage, exception);
        }
        LockAndDropLiveState();
        Publish(final, finished: true);
        // Disposed only after Publish has cleared inFlightCts; a cancel that still holds the old
        // reference calls Cancel inside a try, so a failure there is swallowed.
        cts.Dispose();
    }

    private StreamingOpusUpload? TryStartUploadStream()
    {
        try { return startUploadStream?.Invoke(); }
        catch { return null; }
    }

    private static DictateSessionState OfflineEmptyState(byte[]? wav, string? locale)
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            IsError = true,
            Message = L.T("未识别到内容，请再说一次"),
            UploadedWav = wav,
            OfflineLocale = locale,
        };
    }

    /// <summary>
    /// Downgrades an Inserted result to Copied only while the state is still that same idle result
    /// with identical text (ordinal), so a late report cannot change a newer round.
    /// </summary>
    private void MarkInsertionMissed(string text)
    {
        DictateSessionState updated;
        lock (gate)
        {
            if (state.Stage != DictateStage.Idle || processing ||
                state.Delivery != TextDeliveryOutcome.Inserted ||
                !string.Equals(state.Text, text, StringComparison.Ordinal))
                return;
            updated = state with
            {
                Delivery = TextDeliveryOutcome.Copied,
                Message = CopiedMessage,
                InsertionMissed = true,
            };
            state = updated;
        }
        StateChanged?.Invoke(updated);
    }

    /// <summary>
    /// Ignores empty deltas, and any that arrive after the stage has left Uploading or a cancel was
    /// requested.
    /// </summary>
    private void AppendStreamingText(string delta)
    {
        if (string.IsNullOrEmpty(delta)) return;
        DictateSessionState updated;
        lock (gate)
        {
            if (state.Stage != DictateStage.Uploading || cancelRequested)
                return;
            updated = state with { StreamingText = state.StreamingText + delta };
            state = updated;
        }
        StateChanged?.Invoke(updated);
    }

    /// <summary>
    /// Reads the target with zero read limits and keeps only DictationCaret; a null snapshot or any
    /// failure gives Unknown.
    /// </summary>
    private async Task<ResultCaret> ReadResultCaretAsync(CancellationToken ct)
    {
        try
        {
            var snapshot = await textTarget.ReadAsync(new TextReadLimits(0, 0), ct).ConfigureAwait(false);
            return snapshot?.DictationCaret ?? ResultCaret.Unknown;
        }
        catch
        {
            return ResultCaret.Unknown;
        }
    }

    /// <summary>
    /// Last cancel check before text is written; once the stage is Delivering, CancelRecording
    /// ignores further cancels.
    /// </summary>
    private bool TryBeginDelivering()
    {
        DictateSessionState delivering;
        lock (gate)
        {
            if (cancelRequested) return false;
            delivering = new DictateSessionState
            {
                Stage = DictateStage.Delivering,
                Message = DeliveringMessage,
            };
            state = delivering;
        }
        StateChanged?.Invoke(delivering);
        return true;
    }

    private FocusedTextSnapshot? CurrentSnapshot()
    {
        Task<FocusedTextSnapshot?>? task;
        lock (gate) task = focusSnapshotTask;
        if (task is null || !task.IsCompletedSuccessfully) return null;
        return task.Result;
    }

    /// <summary>
    /// If the host context delegate throws, a default context is used. When a snapshot exists, its
    /// before and after text replace those fields.
    /// </summary>
    private DictateContext BuildContext(FocusedTextSnapshot? snapshot)
    {
        DictateContext context;
        try
        {
            context = baseContext?.Invoke() ?? new DictateContext();
        }
        catch
        {
            context = new DictateContext();
        }
        if (snapshot is not null)
        {
            return context with
            {
                ContextBefore = snapshot.ContextBefore,
                ContextAfter = snapshot.ContextAfter,
            };
        }
        return context;
    }

    private void LockAndDropLiveState()
    {
        lock (gate) DropLiveState();
    }

    /// <summary>
    /// Callers must hold gate. It cancels and disposes the focus read, swallowing errors from both
    /// calls.
    /// </summary>
    private void DropLiveState()
    {
        var cts = focusSnapshotCts;
        focusSnapshotCts = null;
        focusSnapshotTask = null;
        if (cts is null) return;
        try { cts.Cancel(); }
        catch { }
        try { cts.Dispose(); }
        catch { }
    }

    private static DictateSessionState DeliveredState(TextDeliveryOutcome outcome, string text)
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Delivery = outcome,
            Text = text,
            Message = outcome switch
            {
                TextDeliveryOutcome.Inserted => null,
                TextDeliveryOutcome.Copied => CopiedMessage,
                _ => DeliveryFailedMessage,
            },
            IsError = outcome == TextDeliveryOutcome.Failed,
        };
    }

    private static DictateSessionState CanceledState()
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = CanceledMessage,
            IsError = false,
            IsCancelled = true,
        };
    }

    /// <summary>
    /// A backend error keeps its own message; timeouts and cancellations show TimeoutMessage;
    /// anything else shows the fallback. ErrorDetail always records the exception type and message.
    /// </summary>
    private static DictateSessionState FailedState(string fallbackMessage, Exception exception)
    {
        return new DictateSessionState
        {
            Stage = DictateStage.Idle,
            Message = exception switch
            {
                BackendException backend => backend.Message,
                TimeoutException or OperationCanceledException => TimeoutMessage,
                _ => fallbackMessage,
            },
            IsError = true,
            ErrorCode = (exception as BackendException)?.Error?.Code,
            ErrorDetail = exception.GetType().Name + ": " + exception.Message,
        };
    }

    private void Publish(DictateSessionState next, bool finished = false)
    {
        lock (gate)
        {
            state = next;
            if (finished)
            {
                processing = false;
                inFlightCts = null;
            }
        }
        StateChanged?.Invoke(next);
    }

    /// <summary>
    /// The long cast avoids overflow on large buffers. For example, 9600 bytes at 16000 Hz gives
    /// 9600 / 2 * 1000 / 16000 = 300 ms.
    /// </summary>
    private int DurationMs(int byteCount)
    {
        return (int)(byteCount / (long)BytesPerSample * 1000L / sampleRate);
    }

    /// <summary>
    /// Holds everything needed to replay a cancelled round later: its audio, focus snapshot and
    /// per-round choices.
    /// </summary>
    private sealed record CancelledRound(
        byte[] Pcm,
        FocusedTextSnapshot? Snapshot,
        string? OfflineLocale,
        SpeakerFilter? SpeakerFilter,
        (string Locale, int LimitMs)? ShortOffline);
}
