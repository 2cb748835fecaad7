/*
 * Runs the state machine behind the ask and translate hotkeys. A press starts recording, which
 * also starts a background focus read and, for Ask, a screen capture; it stops a recording and
 * hands it to processing, reads a selection for direct translation, or is turned away as busy,
 * blocked or offline. All mutable fields are guarded by gate: processing marks that an async turn
 * owns the session, cancelRequested and inFlightCts let a cancel reach that turn, and RunAsync
 * publishes the final state and clears both. StateChanged is raised outside the lock with the
 * state just stored, and host timers drive CheckRecordingLimitAsync and CheckNetworkAsync.
 */
using Zendalin.Core.Audio;
using Zendalin.Core.Dictate;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Ask;

/// <summary>
/// 说说与翻译：按热键录一段话，连同焦点处的文字（和屏幕）发给模型，
/// 结果写回光标处、放进卡片，或给出几个说法让用户选。
/// </summary>
public sealed partial class AskSession
{
    /// <summary>
    /// Audio is 16-bit mono PCM, so one millisecond is sampleRate × 2 / 1000 bytes.
    /// </summary>
    private const int BytesPerSample = 2;
    private const int ChannelCount = 1;

    /// <summary>
    /// Guards state, processing, cancelRequested, inFlightCts, the live tasks and their source, and
    /// networkWatchToken.
    /// </summary>
    private readonly object gate = new object();
    private readonly IAudioCapture captureService;
    private readonly ITextTarget textTarget;
    /// <summary>
    /// Takes the WAV, its duration in ms, the context, whether to force the screen, the screen
    /// image, whether screen context is on, and the token.
    /// </summary>
    private readonly Func<byte[], int?, AskContext, bool, byte[]?, bool, CancellationToken, Task<AskResult>> send;
    private readonly Func<byte[], int?, AskContext, bool, byte[]?, bool, AskCallbacks, CancellationToken, Task<AskResult>>? sendStreaming;
    private readonly Func<HotkeyAction, AskContext>? contextBuilder;
    private readonly Func<CancellationToken, Task<byte[]?>>? captureImage;
    private readonly int sampleRate;
    private readonly Func<int?>? recordingMaxSeconds;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<string?>? readClipboard;
    private readonly Func<string, TranslationTarget, string?, CancellationToken, Task<AskResult>>? translate;
    private readonly Func<string, TranslationTarget, string?, AskCallbacks, CancellationToken, Task<AskResult>>? translateStreaming;
    private readonly Func<TranslationTarget>? translationTarget;
    private readonly Func<HotkeyAction, FeatureGate.State>? featureGate;
    private readonly Func<CursorContextConfig>? cursorContext;
    private readonly Func<bool>? screenContextOn;
    private readonly Func<bool>? knowledgeAvailable;
    private readonly Func<byte[], int?, string, CancellationToken, Task<DictateResult>>? refine; // 说说改整个输入框
    private readonly VoiceNetworkWatch? networkWatch;
    private readonly Func<bool>? systemOffline;
    private readonly Func<bool>? keepsHistory;
    private readonly int minPcmBytes;

    private AskSessionState state = new AskSessionState();
    private bool processing; // 停录后的处理、划词翻译、选中候选进行中
    /// <summary>
    /// Set by a cancel while a turn is processing; each new turn resets it, and RunAsync and
    /// TryBeginDelivering check it.
    /// </summary>
    private bool cancelRequested;
    /// <summary>
    /// The linked source of the work RunAsync is running, so a cancel can stop it.
    /// </summary>
    private CancellationTokenSource? inFlightCts;
    /// <summary>
    /// Started with the recording and owned by focusSnapshotCts; DropLiveState cancels the source
    /// and clears all three.
    /// </summary>
    private Task<FocusedTextSnapshot?>? focusSnapshotTask;
    private Task<byte[]?>? screenImageTask;
    private CancellationTokenSource? focusSnapshotCts;
    /// <summary>
    /// The epoch that networkWatch.Start gave this recording; a resolution with another epoch is
    /// ignored.
    /// </summary>
    private long networkWatchToken;
    /// <summary>
    /// Answer card round numbers, advanced with Interlocked from both the streaming callback and
    /// CardState.
    /// </summary>
    private long answerRound;
    private DateTimeOffset recordingStartedAt;

    public AskSessionState State
    {
        get
        {
            lock (gate) return state;
        }
    }

    /// <summary>
    /// A lock-free read of the current state reference, which may already be stale.
    /// </summary>
    public AskStage StageWithoutLock => Volatile.Read(in state).Stage;

    public event Action<AskSessionState>? StateChanged;
    public event Action<QuotaHeaderSnapshot>? QuotaUpdated;
    public event Action<HotkeyAction, FeatureGate.State>? FeatureBlocked;

    public static string RecordingMessage => L.T("说说你的要求");
    public static string EmptyTranslationMessage => L.T("请稍后重试");
    private static string ThinkingMessage => L.T("正在思考…");
    private static string LookingAtScreenMessage => L.T("正在看屏幕…");
    private static string TranslatingMessage => L.T("翻译中");
    private static string DeliveringMessage => L.T("正在写入…");
    private static string NoSpeechMessage => L.T("没听到声音");
    private static string EmptyAnswerMessage => L.T("没听清，再说一次");
    private static string SelectionTooLongMessage => L.T("选中的内容较长，请分段处理");
    private static string BusyMessage => L.T("正在处理上一段");
    private static string CopiedMessage => L.T("没有输入框，已复制到剪贴板");
    private static string CanceledMessage => L.T("已取消");
    private static string StopFailedMessage => L.T("录音停止失败");
    private static string AskFailedMessage => L.T("说说失败");
    private static string TimeoutMessage => L.T("请求超时，请重试");
    private static string DeliveryFailedMessage => L.T("写入失败");

    /// <summary>
    /// Only capture, textTarget and send are required; every other callback is optional and has a
    /// fallback where it is used.
    /// </summary>
    public AskSession(
        IAudioCapture capture,
        ITextTarget textTarget,
        Func<byte[], int?, AskContext, bool, byte[]?, bool, CancellationToken, Task<AskResult>> send,
        Func<HotkeyAction, AskContext>? contextBuilder = null,
        Func<CancellationToken, Task<byte[]?>>? captureImage = null,
        int sampleRate = 16000,
        Func<int?>? recordingMaxSeconds = null,
        Func<DateTimeOffset>? clock = null,
        Func<string?>? readClipboard = null,
        Func<string, TranslationTarget, string?, CancellationToken, Task<AskResult>>? translate = null,
        Func<TranslationTarget>? translationTarget = null,
        Func<HotkeyAction, FeatureGate.State>? featureGate = null,
        Func<CursorContextConfig>? cursorContext = null,
        Func<bool>? screenContextOn = null,
        Func<bool>? knowledgeAvailable = null,
        Func<byte[], int?, string, CancellationToken, Task<DictateResult>>? refine = null,
        Func<CancellationToken, Task<NetworkRetryPolicy.Failure?>>? probe = null,
        Func<bool>? systemOffline = null,
        Func<bool>? keepsHistory = null,
        Func<byte[], int?, AskContext, bool, byte[]?, bool, AskCallbacks, CancellationToken, Task<AskResult>>? sendStreaming = null,
        Func<string, TranslationTarget, string?, AskCallbacks, CancellationToken, Task<AskResult>>? translateStreaming = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(textTarget);
        ArgumentNullException.ThrowIfNull(send);
        // minPcmBytes and the recording duration are derived from the sample rate, so it must be
        // positive.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        captureService = capture;
        this.textTarget = textTarget;
        this.send = send;
        this.sendStreaming = sendStreaming;
        this.contextBuilder = contextBuilder;
        this.captureImage = captureImage;
        this.sampleRate = sampleRate;
        this.recordingMaxSeconds = recordingMaxSeconds;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.readClipboard = readClipboard;
        this.translate = translate;
        this.translateStreaming = translateStreaming;
        this.translationTarget = translationTarget;
        this.featureGate = featureGate;
        this.cursorContext = cursorContext;
        this.screenContextOn = screenContextOn;
        this.knowledgeAvailable = knowledgeAvailable;
        this.refine = refine;
        this.systemOffline = systemOffline;
        this.keepsHistory = keepsHistory;
        // The network watch exists only when a probe is given, and it uses the same offline check
        // and clock as the session.
        networkWatch = probe is null
            ? null
            : new VoiceNetworkWatch(probe, IsSystemOffline, this.clock);
        // At 16000 Hz this is 32 bytes for each millisecond of AskSessionTiming.MinSpeechMs.
        minPcmBytes = sampleRate * BytesPerSample * AskSessionTiming.MinSpeechMs / 1000;
    }

    public void Attach(IHotkeyListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listener.ComboHotkeyPressed += OnHotkey;
    }

    public void Detach(IHotkeyListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listener.ComboHotkeyPressed -= OnHotkey;
    }

    /// <summary>
    /// Fire-and-forget entry for the listener: reading Exception on a finished task, or in the
    /// fault-only continuation, marks a fault as observed.
    /// </summary>
    public void OnHotkey(HotkeyAction action)
    {
        try
        {
            var task = HandleHotkeyAsync(action);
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
    /// The order of checks matters: a busy session refuses first, a press during recording stops it
    /// even if the feature is now blocked or the system is offline, and only an idle session
    /// reaches the gate, offline, selection and recording branches.
    /// </summary>
    private Task HandleHotkeyAsync(HotkeyAction action, CancellationToken ct = default)
    {
        if (action is not (HotkeyAction.Ask or HotkeyAction.Translate)) return Task.CompletedTask;
        var feature = GateOf(action);
        var offline = IsSystemOffline();
        AskSessionState? emitted = null;
        var shouldStop = false;
        var blocked = false;
        var readsSelection = false;
        lock (gate)
        {
            // Presses during processing or delivery are counted and answered with a busy message
            // rather than queued.
            if (processing || state.Stage is AskStage.Transcribing or AskStage.Delivering)
            {
                state = state with
                {
                    Message = BusyMessage,
                    IsError = false,
                    IgnoredHotkeyPresses = state.IgnoredHotkeyPresses + 1
                };
                emitted = state;
            }
            else if (state.Stage == AskStage.Recording)
            {
                // processing is set under the lock before stopping, so another press in the
                // meantime sees the session as busy.
                processing = true;
                shouldStop = true;
            }
            else if (feature != FeatureGate.State.On)
            {
                blocked = true;
            }
            else if (offline)
            {
                emitted = StopForOffline(action);
            }
            else if (action == HotkeyAction.Translate && translate is not null)
            {
                // 先看有没有选中文字：选中了就直接翻译，不录音。
                processing = true;
                // processing covers the selection read, so presses meanwhile are refused as busy.
                cancelRequested = false;
                readsSelection = true;
            }
            else
            {
                emitted = StartRecording(action, null);
            }
        }
        // Events are raised after the lock is released.
        if (blocked) FeatureBlocked?.Invoke(action, feature);
        if (emitted is not null) StateChanged?.Invoke(emitted);

        if (shouldStop) return StopAndProcessAsync(ct);
        return readsSelection ? OpenTranslationAsync(ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Reads the focus with TranslateFlow's read limit and lets TranslateFlow decide: a fitting
    /// selection is translated at once, a too-long one ends with an error, and no selection starts
    /// a translate recording.
    /// </summary>
    private async Task OpenTranslationAsync(CancellationToken ct)
    {
        var config = CurrentCursorContext();
        var limit = config.EffectiveSelectionTranslateMaxChars;
        var readChars = TranslateFlow.SelectionReadChars(limit);
        var snapshot = await ReadFocusAsync(new TextReadLimits(config.SourceMaxChars, readChars), ct).ConfigureAwait(false);
        var decision = TranslateFlow.DecideSelection(snapshot?.SelectedText, limit, readChars);
        if (decision.Route == TranslateFlow.SelectionRoute.Translate)
        {
            var target = CurrentTranslationTarget();
            var destination = Destination(snapshot?.Selection ?? ResultSelection.None, snapshot);
            // RunAsync publishes the final state and clears processing.
            await RunAsync(token => TranslateSelectionAsync(decision.Text!, destination, target, token), ct).ConfigureAwait(false);
            return;
        }

        AskSessionState next;
        lock (gate)
        {
            // No RunAsync follows on this path, so processing is cleared here.
            processing = false;
            if (cancelRequested)
            {
                next = state = CanceledState(HotkeyAction.Translate);
            }
            else if (decision.Route == TranslateFlow.SelectionRoute.TooLong)
            {
                next = state = new AskSessionState
                {
                    Stage = AskStage.Idle,
                    Action = HotkeyAction.Translate,
                    Message = SelectionTooLongMessage,
                    IsError = true,
                };
            }
            else
            {
                // The snapshot already read is reused as the recording's focus context instead of
                // reading again.
                next = StartRecording(HotkeyAction.Translate, snapshot);
            }
        }
        StateChanged?.Invoke(next);
    }

    /// <summary>
    /// Runs under gate from an idle session, so capture is not stopped here; only the live tasks
    /// are dropped.
    /// </summary>
    private AskSessionState StopForOffline(HotkeyAction action)
    {
        DropLiveState();
        state = new AskSessionState
        {
            Stage = AskStage.Idle,
            Action = action,
            Message = L.T(VoiceNetworkCheck.Notice(VoiceNetworkCheck.Problem.Offline)),
            IsError = true,
            NetworkProblem = VoiceNetworkCheck.Problem.Offline,
        };
        return state;
    }

    /// <summary>
    /// Polled by the host; it stops the recording once RecordingTimeLimit says so, otherwise it
    /// updates the countdown text and raises StateChanged only when the text changes.
    /// </summary>
    public Task CheckRecordingLimitAsync(CancellationToken ct = default)
    {
        AskSessionState? emitted = null;
        var shouldStop = false;
        lock (gate)
        {
            if (state.Stage != AskStage.Recording || processing || recordingMaxSeconds is null)
                return Task.CompletedTask;
            // A null limit means this recording has no time limit.
            var limit = RecordingTimeLimit.MaxSeconds(recordingMaxSeconds());
            if (limit is null) return Task.CompletedTask;
            var elapsed = clock() - recordingStartedAt;
            if (RecordingTimeLimit.ShouldAutoStop(limit, elapsed))
            {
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

    /// <summary>
    /// Without a probe there is nothing to watch; a resolution from TickAsync is applied with its
    /// epoch.
    /// </summary>
    public async Task CheckNetworkAsync(CancellationToken ct = default)
    {
        if (networkWatch is null) return;
        var resolution = await networkWatch.TickAsync(ct).ConfigureAwait(false);
        if (resolution is { } r) ApplyNetworkResolution(r.Problem, r.Epoch);
    }

    public void NotifyNetworkChanged()
    {
        networkWatch?.NotifyNetworkChanged();
    }

    /// <summary>
    /// Applies a network problem only to the same recording that was being watched and only before
    /// processing has claimed it.
    /// </summary>
    private void ApplyNetworkResolution(VoiceNetworkCheck.Problem problem, long epoch)
    {
        var keeps = KeepsHistory();
        AskSessionState emitted;
        lock (gate)
        {
            if (state.Stage != AskStage.Recording || processing || networkWatchToken != epoch)
                return;
            networkWatch?.Stop();
            emitted = state = AbandonByNetwork(problem, keeps, state.Action);
        }
        StateChanged?.Invoke(emitted);
    }

    /// <summary>
    /// Runs under gate: stops capture and keeps the audio only when history is on, there is enough
    /// speech, and RecordingTimeLimit.KeepsInterrupted accepts the elapsed time.
    /// </summary>
    private AskSessionState AbandonByNetwork(VoiceNetworkCheck.Problem problem, bool keepsHistory, HotkeyAction? action)
    {
        DropLiveState();
        byte[] pcm;
        try
        {
            pcm = captureService.Stop() ?? [];
        }
        catch (Exception exception)
        {
            return FailedState(StopFailedMessage, exception, new AskSessionState { Action = action });
        }
        var kept = keepsHistory && pcm.Length >= minPcmBytes && RecordingTimeLimit.KeepsInterrupted(clock() - recordingStartedAt);
        return StateAfterNetworkAbandon(problem, kept ? WavWriter.FromPcm16(pcm, sampleRate, ChannelCount) : null, kept, action);
    }

    /// <summary>
    /// The message depends on kept, and the history message is set only when a WAV is attached.
    /// </summary>
    private static AskSessionState StateAfterNetworkAbandon(VoiceNetworkCheck.Problem problem, byte[]? wav, bool kept, HotkeyAction? action)
    {
        return new AskSessionState
        {
            Stage = AskStage.Idle,
            Action = action,
            Message = L.T(kept ? VoiceNetworkCheck.KeptAsk(problem) : VoiceNetworkCheck.Notice(problem)),
            IsError = true,
            NetworkProblem = problem,
            KeptInHistory = kept,
            HistoryMessage = wav == null ? null : L.T(VoiceNetworkCheck.HistoryMessage(problem, true)),
            UploadedWav = wav,
        };
    }

    /// <summary>
    /// A missing or throwing offline check reads as online.
    /// </summary>
    private bool IsSystemOffline()
    {
        try { return systemOffline?.Invoke() ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// A missing or throwing history setting reads as keeping history.
    /// </summary>
    private bool KeepsHistory()
    {
        try { return keepsHistory?.Invoke() ?? true; }
        catch { return true; }
    }

    /// <summary>
    /// Cancels a recording or a running turn, then dismisses any variants on offer.
    /// </summary>
    public void Cancel()
    {
        CancelRecording(null);
        DismissVariants();
    }

    /// <summary>
    /// Only ends a hold-to-talk recording of the same action that no turn has claimed yet; claiming
    /// sets processing under the lock.
    /// </summary>
    public Task FinishHoldToTalkAsync(HotkeyAction action, CancellationToken ct = default)
    {
        lock (gate)
        {
            if (processing || state.Stage != AskStage.Recording || state.Action != action)
                return Task.CompletedTask;
            processing = true;
        }
        return StopAndProcessAsync(ct);
    }

    public void CancelHoldToTalk(HotkeyAction action)
    {
        CancelRecording(action);
    }

    /// <summary>
    /// With holdAction set, only an unclaimed recording of that action is canceled; otherwise a
    /// running turn is asked to cancel unless it is already delivering, and a recording is stopped
    /// at once.
    /// </summary>
    private void CancelRecording(HotkeyAction? holdAction)
    {
        AskSessionState? emitted = null;
        CancellationTokenSource? inFlight = null;
        try
        {
            lock (gate)
            {
                if (holdAction is { } held && (processing || state.Stage != AskStage.Recording || state.Action != held))
                    return;
                if (processing)
                {
                    if (state.Stage == AskStage.Delivering) return;
                    cancelRequested = true;
                    inFlight = inFlightCts;
                }
                else if (state.Stage == AskStage.Recording)
                {
                    emitted = StopAfterCancel();
                }
                else
                {
                    return;
                }
            }

            // The token is canceled outside the lock, so continuations that run on it do not run
            // under gate.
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
    /// Runs under gate; a failing stop ends as a failure state instead of a canceled one.
    /// </summary>
    private AskSessionState StopAfterCancel()
    {
        var action = state.Action;
        DropLiveState();
        networkWatch?.Stop();
        try
        {
            captureService.Stop();
        }
        catch (Exception exception)
        {
            return state = FailedState(StopFailedMessage, exception, new AskSessionState { Action = action });
        }
        return state = new AskSessionState
        {
            Stage = AskStage.Idle,
            Action = action,
            IsCancelled = true,
        };
    }

    /// <summary>
    /// Only variants that are on offer and not being delivered can be dismissed.
    /// </summary>
    public void DismissVariants()
    {
        AskSessionState dismissed;
        lock (gate)
        {
            if (state.Stage != AskStage.AwaitingChoice || processing) return;
            dismissed = state = new AskSessionState { Stage = AskStage.Idle, Action = state.Action };
        }
        StateChanged?.Invoke(dismissed);
    }

    /// <summary>
    /// The uint cast rejects negative indexes in the same comparison: -1 becomes 4294967295, which
    /// is never below the count.
    /// </summary>
    public Task ChooseVariantAsync(int index, CancellationToken ct = default)
    {
        AskSessionState offered;
        lock (gate)
        {
            if (state.Stage != AskStage.AwaitingChoice || processing || (uint)index >= (uint)state.Variants.Count)
                return Task.CompletedTask;
            offered = state;
            processing = true;
            cancelRequested = false;
        }
        var text = offered.Variants[index].Text;
        // The delivered round keeps the offered fields but leaves the choice stage with no
        // variants and no message.
        var round = offered with { Stage = AskStage.Idle, Variants = [], Message = null };
        return RunAsync(token => DeliverTextAsync(text, round, token), ct);
    }

    /// <summary>换了翻译目标语言：录音中的翻译卡跟着换；已显示的划词翻译卡按新语言重译一遍。</summary>
    public Task SetTranslationTargetAsync(TranslationTarget target, CancellationToken ct = default)
    {
        AskSessionState? emitted = null;
        string? source = null;
        lock (gate)
        {
            // Only an unclaimed translate state whose target actually changes is affected.
            if (processing || state.Action != HotkeyAction.Translate || state.TranslationTarget == target)
                return Task.CompletedTask;
            if (state.Stage == AskStage.Recording)
            {
                // During recording only the target is stored; the recorded state carries it into
                // processing.
                emitted = state = state with { TranslationTarget = target };
            }
            else if (state is { Stage: AskStage.Idle, IsSelectionTranslation: true, AnswerCard: not null, InputText: { } shown })
            {
                // The shown source text is translated again onto a card.
                source = shown;
                processing = true;
                cancelRequested = false;
            }
        }
        if (emitted is not null) StateChanged?.Invoke(emitted);
        return source is null
            ? Task.CompletedTask
            : RunAsync(token => TranslateSelectionAsync(source, ResultDestination.Card, target, token), ct);
    }

    /// <summary>
    /// Applies only during an Ask recording and sets both the availability and the use of the
    /// knowledge base.
    /// </summary>
    public void SetKnowledgeEnabled(bool enabled)
    {
        AskSessionState updated;
        lock (gate)
        {
            if (state.Stage != AskStage.Recording || state.Action != HotkeyAction.Ask || state.CanUseKnowledge == enabled)
                return;
            updated = state = state with { CanUseKnowledge = enabled, UseKnowledge = enabled };
        }
        StateChanged?.Invoke(updated);
    }

    /// <summary>
    /// Availability is read from the knowledgeAvailable callback; a missing or throwing one turns
    /// knowledge off.
    /// </summary>
    public void RefreshKnowledgeAvailability()
    {
        SetKnowledgeEnabled(IsOn(knowledgeAvailable));
    }

    private bool IsCancelRequested
    {
        get
        {
            lock (gate) return cancelRequested;
        }
    }

    /// <summary>
    /// Runs under gate: previous live tasks are dropped before capture starts, so if Start throws,
    /// the state is left as it was.
    /// </summary>
    private AskSessionState StartRecording(HotkeyAction action, FocusedTextSnapshot? snapshot)
    {
        DropLiveState();
        cancelRequested = false;
        captureService.Start();
        var liveCts = new CancellationTokenSource();
        var liveToken = liveCts.Token;
        focusSnapshotCts = liveCts;
        // A snapshot read just before, as in OpenTranslationAsync, is reused; otherwise the focus
        // is read in the background on the live token.
        focusSnapshotTask = snapshot is not null
            ? Task.FromResult<FocusedTextSnapshot?>(snapshot)
            : Task.Run(() => ReadFocusAsync(AskReadLimits(), liveToken), liveToken);
        // The screen is captured in advance only for Ask with a capture function and screen
        // context on.
        screenImageTask = action == HotkeyAction.Ask && captureImage is not null && IsOn(screenContextOn)
            ? Task.Run(() => CaptureImageAsync(liveToken), liveToken)
            : null;
        var knowledge = action == HotkeyAction.Ask && IsOn(knowledgeAvailable);
        state = new AskSessionState
        {
            Stage = AskStage.Recording,
            Message = RecordingMessage,
            Action = action,
            TranslationTarget = action == HotkeyAction.Translate ? CurrentTranslationTarget() : null,
            CanUseKnowledge = knowledge,
            UseKnowledge = knowledge,
        };
        recordingStartedAt = clock();
        // The epoch is 0 when there is no network watch.
        networkWatchToken = networkWatch?.Start() ?? 0L;
        return state;
    }

    /// <summary>
    /// The caller has already set processing; the watch is stopped and the recorded state is
    /// captured under the lock before processing starts.
    /// </summary>
    private Task StopAndProcessAsync(CancellationToken ct)
    {
        networkWatch?.Stop();
        AskSessionState recorded;
        lock (gate) recorded = state;
        return RunAsync(token => ProcessRecordingAsync(recorded, token), ct);
    }

    /// <summary>
    /// If a cancel was requested before the work began, the linked token is canceled right away;
    /// exceptions thrown by the work become a canceled or failed state, live tasks are dropped, and
    /// the final publish clears processing and inFlightCts.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task<AskSessionState>> work, CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (gate)
        {
            inFlightCts = cts;
            if (cancelRequested) cts.Cancel();
        }

        AskSessionState final;
        try
        {
            final = await work(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The action is taken from the state current at the time of the failure.
            final = CanceledState(State.Action);
        }
        catch (Exception exception)
        {
            final = FailedState(AskFailedMessage, exception, new AskSessionState { Action = State.Action });
        }
        LockAndDropLiveState();
        Publish(final, finished: true);
        cts.Dispose();
    }

    private void LockAndDropLiveState()
    {
        lock (gate) DropLiveState();
    }

    /// <summary>
    /// The caller must hold gate; cancel and dispose errors are ignored.
    /// </summary>
    private void DropLiveState()
    {
        var cts = focusSnapshotCts;
        focusSnapshotCts = null;
        focusSnapshotTask = null;
        screenImageTask = null;
        if (cts is null) return;
        try { cts.Cancel(); }
        catch { }
        try { cts.Dispose(); }
        catch { }
    }

    private static AskSessionState CanceledState(HotkeyAction? action)
    {
        return new AskSessionState
        {
            Stage = AskStage.Idle,
            Action = action,
            Message = CanceledMessage,
            IsError = false,
            IsCancelled = true,
        };
    }

    /// <summary>
    /// A BackendException shows its own message and error code, timeouts and cancellations show the
    /// timeout message, and anything else shows fallbackMessage; for example, a TimeoutException
    /// from a send gives TimeoutMessage.
    /// </summary>
    private static AskSessionState FailedState(string fallbackMessage, Exception exception, AskSessionState round)
    {
        return round with
        {
            Stage = AskStage.Idle,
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

    /// <summary>
    /// With finished set, the turn also releases the session, so the next hotkey press is no longer
    /// refused as busy.
    /// </summary>
    private void Publish(AskSessionState next, bool finished = false)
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
}
