/*
 * Turns a finished recording or a selected text into an answer and delivers it.
 * ProcessRecordingAsync stops capture, waits for the focus snapshot and screen image that were
 * started with the recording, and may first try a whole-field edit through refine. It then asks
 * the model, streaming when the result goes to a card, and hands the result to DeliverResultAsync.
 * TranslateSelectionAsync reaches the same delivery step from selected text. These methods return
 * their final state to RunAsync, which publishes it; interim states go through Publish,
 * UpdateLive, TryBeginDelivering and MarkInsertionMissed, which change the shared state under gate
 * and raise StateChanged outside the lock.
 */
using Zendalin.Core.Audio;
using Zendalin.Core.Dictate;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Ask;

public sealed partial class AskSession
{
    private async Task<AskSessionState> ProcessRecordingAsync(AskSessionState recorded, CancellationToken ct)
    {
        // A recording state without an action is processed as Ask.
        var action = recorded.Action ?? HotkeyAction.Ask;
        byte[] pcm;
        try
        {
            // A null from Stop counts as no audio, so it ends in the no-speech branch below.
            pcm = captureService.Stop() ?? [];
        }
        catch (Exception exception)
        {
            // Nothing was captured, so the failed state keeps only the action.
            return FailedState(StopFailedMessage, exception, new AskSessionState { Action = action });
        }
        // A cancel that arrived while capture was stopping wins over any further processing.
        if (IsCancelRequested) return CanceledState(action);
        // Too little audio ends the turn quietly with a no-speech note, not an error; at 16000 Hz
        // mono PCM16 each millisecond of speech is 32 bytes.
        if (pcm.Length < minPcmBytes)
        {
            return new AskSessionState
            {
                Stage = AskStage.Idle,
                Action = action,
                Message = NoSpeechMessage,
            };
        }

        // One WAV serves the edit attempt, both model sends and the history copy kept after a
        // network failure.
        var wav = WavWriter.FromPcm16(pcm, sampleRate, ChannelCount);
        var durationMs = AskSessionTiming.DurationMs(pcm.Length, sampleRate);
        Task<FocusedTextSnapshot?>? focus;
        Task<byte[]?>? screen;
        // The background tasks are read under gate because StartRecording and DropLiveState
        // replace them; null means they were dropped or never started.
        lock (gate)
        {
            focus = focusSnapshotTask;
            screen = screenImageTask;
        }
        // round carries what every later state of this turn needs; it keeps UploadedWav so
        // UploadFailed can put the audio in history.
        var round = new AskSessionState
        {
            Action = action,
            UploadedWav = wav,
            TranslationTarget = recorded.TranslationTarget,
            UseKnowledge = recorded.UseKnowledge,
        };
        // Waiting for the screen image first lets the Transcribing message tell whether the screen
        // is being looked at; Settled turns a missing or failed capture into null.
        var image = await Settled(screen).ConfigureAwait(false);
        // The published interim state carries no audio; only round keeps the WAV.
        Publish(round with
        {
            Stage = AskStage.Transcribing,
            Message = image is null ? ThinkingMessage : LookingAtScreenMessage,
            UploadedWav = null,
        });

        // A failed or dropped focus read gives a null snapshot, so selection falls back to None.
        var snapshot = await Settled(focus).ConfigureAwait(false);
        var selected = snapshot?.SelectedText;
        var selection = snapshot?.Selection ?? ResultSelection.None;
        var clipboard = ReadClipboard();
        // 读不出选区的编辑器（如微信）：松开热键后复制一次选区。
        if (action == HotkeyAction.Ask && string.IsNullOrWhiteSpace(selected)
            && await ReadOpaqueSelectionAsync(ct).ConfigureAwait(false) is { } copied)
        {
            // A Copied selection rules out the whole-field edit below and is also what Destination
            // decides from.
            selected = copied;
            selection = ResultSelection.Copied;
        }
        // SourceMaxChars is taken from the current cursor config over whatever BuildContext set,
        // and KbRetrieval follows the knowledge toggle as it stood when recording stopped.
        var context = BuildContext(action) with
        {
            SourceMaxChars = CurrentCursorContext().SourceMaxChars,
            ContextBefore = snapshot?.ContextBefore,
            ContextAfter = snapshot?.ContextAfter,
            SelectedText = selected,
            Clipboard = clipboard,
            KbRetrieval = recorded.UseKnowledge,
        };

        // 没选中文字时，说说先当作对整个输入框的修改；模型判定不是修改再按普通说说问。
        var plan = SayItEditSource.For(
            action == HotkeyAction.Ask && selection != ResultSelection.Copied && refine is not null, snapshot);
        // With a planned source field, the edit is tried first; a null result means the model
        // bounced it back to a normal ask.
        if (plan.Source is { } source)
        {
            var edited = await EditFieldAsync(wav, durationMs, source, round, ct).ConfigureAwait(false);
            if (edited is not null) return edited;
            // After a bounce, the context's clipboard is replaced by what
            // SayItEditSource.ClipboardForBounce gives for this field.
            context = context with { Clipboard = SayItEditSource.ClipboardForBounce(clipboard, source) };
        }

        // The destination is fixed before sending because it decides whether the streaming sender
        // is used.
        var destination = Destination(selection, snapshot);
        // screenOn is read once, so both sends report the same setting.
        var screenOn = IsOn(screenContextOn);
        AskResult result;
        try
        {
            // The first send uses the image captured during recording, if any, without forcing the
            // screen.
            result = await SendAsync(false, image).ConfigureAwait(false);
            // 模型要看屏幕：截一张图，带着它再问一次。
            if (result.NeedsScreen && screenOn && captureImage is not null
                && await CaptureImageAsync(ct).ConfigureAwait(false) is { } screenshot)
            {
                // The retry forces the screen with a fresh screenshot; it is made only when screen
                // context is on, a capture function exists and the capture returned bytes,
                // otherwise the first result stands.
                UpdateLive(s => s with { Message = LookingAtScreenMessage });
                result = await SendAsync(true, screenshot).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || IsCancelRequested)
        {
            // Only our own cancellation counts as a cancel; any other OperationCanceledException
            // falls to the next catch and is handled as an upload failure.
            return CanceledState(action);
        }
        catch (Exception exception)
        {
            return UploadFailed(exception, round, ct);
        }
        // No translation source is passed, so the answer is written as is and a blank answer gets
        // EmptyAnswerMessage.
        return await DeliverResultAsync(result, round, destination, null, ct).ConfigureAwait(false);

        // Both sends share wav, context, screenOn and the linked token; streaming is used only for
        // a card result and only when a streaming sender was given.
        Task<AskResult> SendAsync(bool forceScreen, byte[]? screenImage) =>
            destination == ResultDestination.Card && sendStreaming is not null
                ? sendStreaming(wav, durationMs, context, forceScreen, screenImage, screenOn, CardCallbacks(), ct)
                : send(wav, durationMs, context, forceScreen, screenImage, screenOn, ct);
    }

    /// <summary>
    /// Translates already-selected text without recording; passing source on to DeliverResultAsync
    /// makes text written at the cursor go through TranslateFlow.Rewrap and picks the
    /// empty-translation message.
    /// </summary>
    private async Task<AskSessionState> TranslateSelectionAsync(
        string source, ResultDestination destination, TranslationTarget target, CancellationToken ct)
    {
        var round = new AskSessionState
        {
            Action = HotkeyAction.Translate,
            TranslationTarget = target,
            IsSelectionTranslation = true,
            InputText = source,
        };
        Publish(round with { Stage = AskStage.Transcribing, Message = TranslatingMessage });
        // Only the frontmost app id is taken from the built context.
        var hostApp = BuildContext(HotkeyAction.Translate).FrontmostAppBundleId;
        AskResult result;
        try
        {
            // Every selection translation starts from OpenTranslationAsync, which
            // HandleHotkeyAsync only runs when translate is set.
            result = destination == ResultDestination.Card && translateStreaming is not null
                ? await translateStreaming(source, target, hostApp, CardCallbacks(), ct).ConfigureAwait(false)
                : await translate!(source, target, hostApp, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || IsCancelRequested)
        {
            return CanceledState(HotkeyAction.Translate);
        }
        catch (Exception exception)
        {
            return UploadFailed(exception, round, ct);
        }
        return await DeliverResultAsync(result, round, destination, source, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks refine to rewrite the whole field text source from the spoken instruction; it returns
    /// null only for a bounce, which tells the caller to fall back to a normal ask, and every other
    /// outcome is the turn's final state.
    /// </summary>
    private async Task<AskSessionState?> EditFieldAsync(
        byte[] wav, int durationMs, string source, AskSessionState round, CancellationToken ct)
    {
        DictateResult result;
        try
        {
            result = await refine!(wav, durationMs, source, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || IsCancelRequested)
        {
            return CanceledState(round.Action);
        }
        catch (Exception exception)
        {
            return UploadFailed(exception, round, ct);
        }

        // Quota is published before the response is judged, so a bounced edit still reports usage.
        PublishQuota(result.Quota);
        round = round with { RequestId = result.RequestId, InputText = source };
        switch (SayItEditSource.ResponseFor(result, bounceRequested: true))
        {
            case SayItEditSource.Response.BounceToAsk:
                return null;
            case SayItEditSource.Response.Empty:
                return round with { Message = EmptyAnswerMessage };
        }
        // A truncated rewrite is not written into the field; it goes on a card flagged as maybe
        // incomplete.
        if (result.Truncated) return CardState(result.Text, CopiedCardReason.MayBeIncomplete, round);

        // This is the last point where a cancel stops the turn: once the stage is Delivering,
        // CancelRecording ignores it.
        if (!TryBeginDelivering(round)) return CanceledState(round.Action);
        WholeFieldReplaceOutcome outcome;
        try
        {
            // The original text goes along with the new one; if the field no longer matches, the
            // FieldChanged outcome leaves the text on a card.
            outcome = await textTarget.ReplaceWholeFieldAsync(result.Text, source, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation during the write counts as a cancel, not only ours.
            return CanceledState(round.Action);
        }
        catch (Exception exception)
        {
            return FailedState(DeliveryFailedMessage, exception, round);
        }
        // Replaced counts as inserted, CopiedToClipboard gives an auto-copied card, FieldChanged a
        // card noting the change, and any other outcome a card that was not copied.
        return outcome switch
        {
            WholeFieldReplaceOutcome.Replaced => round with { Delivery = TextDeliveryOutcome.Inserted, Text = result.Text },
            WholeFieldReplaceOutcome.CopiedToClipboard => CardState(result.Text, CopiedCardReason.NoInputField, round, autoCopied: true),
            WholeFieldReplaceOutcome.FieldChanged => CardState(result.Text, CopiedCardReason.OriginalChanged, round),
            _ => CardState(result.Text, CopiedCardReason.NoInputField, round),
        };
    }

    /// <summary>
    /// Shared end of ask and translation: the round takes the request id, transcription text and
    /// label when present, and the answer's sources, then ends as variants to choose from, a
    /// message for a blank answer, a card, or text written at the cursor.
    /// </summary>
    private async Task<AskSessionState> DeliverResultAsync(
        AskResult result, AskSessionState round, ResultDestination destination, string? translationSource, CancellationToken ct)
    {
        // The quota from the ask event is converted to a header snapshot; PublishQuota skips it
        // when it has no data.
        PublishQuota(result.Quota is { } quota ? QuotaHeaderSnapshot.FromAskEvent(quota) : null);
        var answer = result.Answer;
        round = round with
        {
            RequestId = result.RequestId,
            InputText = result.Transcription?.Text ?? round.InputText,
            TaskLabel = result.Transcription?.TaskLabel ?? round.TaskLabel,
            KbSources = answer?.KbSources ?? [],
        };
        // Variants take precedence over any answer text.
        if (result.Variants.Count > 0)
        {
            return round with { Stage = AskStage.AwaitingChoice, Variants = result.Variants };
        }

        var text = answer?.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            // A hint from the server is shown before the local empty-answer messages.
            return round with { Message = result.Hint ?? (translationSource is null ? EmptyAnswerMessage : EmptyTranslationMessage) };
        }
        // A transcription asking to be presented in the HUD sends the answer to a card whatever
        // the selection decided.
        if (result.Transcription?.PresentInHud == true) destination = ResultDestination.Card;
        if (destination == ResultDestination.Card) return CardState(text, CopiedCardReason.NoInputField, round);
        // Rewrap applies only to text written at the cursor; a card shows the translation as
        // returned.
        return await DeliverTextAsync(translationSource is null ? text : TranslateFlow.Rewrap(text, translationSource), round, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes text at the cursor; MarkInsertionMissed is handed to the target so a write that turns
    /// out to have missed can later turn the inserted state into a copied one.
    /// </summary>
    private async Task<AskSessionState> DeliverTextAsync(string text, AskSessionState round, CancellationToken ct)
    {
        if (!TryBeginDelivering(round)) return CanceledState(round.Action);

        TextDeliveryOutcome outcome;
        try
        {
            outcome = await textTarget.DeliverCheckedAsync(text, MarkInsertionMissed, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return CanceledState(round.Action);
        }
        catch (Exception exception)
        {
            return FailedState(DeliveryFailedMessage, exception, round);
        }
        // Inserted keeps the text, Copied gives an auto-copied card, and any other outcome ends as
        // an error that still carries the text.
        return outcome switch
        {
            TextDeliveryOutcome.Inserted => round with { Delivery = outcome, Text = text },
            TextDeliveryOutcome.Copied => CardState(text, CopiedCardReason.NoInputField, round, autoCopied: true),
            _ => round with { Delivery = outcome, Text = text, Message = DeliveryFailedMessage, IsError = true },
        };
    }

    /// <summary>结果留在卡片上：光标处不能写、选区只读或是复制来的、或模型要求在浮窗里展示。</summary>
    private AskSessionState CardState(string text, CopiedCardReason reason, AskSessionState round, bool autoCopied = false)
    {
        // While the turn is still Transcribing with a streamed card, the final card keeps that
        // card's round number so it replaces it; after TryBeginDelivering, as in the field edit, a
        // new number is taken.
        long cardRound;
        lock (gate)
        {
            cardRound = state is { Stage: AskStage.Transcribing, AnswerCard: { } live }
                ? live.Round
                : Interlocked.Increment(ref answerRound);
        }
        return round with
        {
            Stage = AskStage.Idle,
            Delivery = TextDeliveryOutcome.Copied,
            Text = text,
            CopiedReason = reason,
            Message = autoCopied ? CopiedMessage : null,
            AnswerCard = AnswerCardFor(text, round, cardRound, false) with { AutoCopied = autoCopied },
        };
    }

    /// <summary>
    /// The title is the model's task label, or the action's default card title when the label is
    /// blank.
    /// </summary>
    private static AskAnswerCard AnswerCardFor(string text, AskSessionState round, long cardRound, bool isGenerating)
    {
        var title = string.IsNullOrWhiteSpace(round.TaskLabel)
            ? CopiedResultCardState.CardTitle(round.Action ?? HotkeyAction.Ask)
            : round.TaskLabel;
        return new AskAnswerCard(cardRound, title, text, isGenerating, Sources: round.KbSources)
        {
            IsTranslation = round.Action == HotkeyAction.Translate,
        };
    }

    /// <summary>
    /// Streaming callbacks go through UpdateLive, so they are dropped once the turn leaves
    /// Transcribing or a cancel is requested; the first answer chunk creates a generating card with
    /// a new round number and later chunks append to it.
    /// </summary>
    private AskCallbacks CardCallbacks() => new AskCallbacks
    {
        OnTranscription = t => UpdateLive(s => s with { InputText = t.Text, TaskLabel = t.TaskLabel }),
        OnSearchStatus = label => UpdateLive(s => s with { Message = label }),
        OnAnswerChunk = delta => UpdateLive(s => s with
        {
            AnswerCard = s.AnswerCard is { } card
                ? card with { Text = card.Text + delta }
                : AnswerCardFor(delta, s, Interlocked.Increment(ref answerRound), true),
        }),
    };

    /// <summary>
    /// change runs under gate and only while Transcribing without a cancel; StateChanged is raised
    /// after the lock is released.
    /// </summary>
    private void UpdateLive(Func<AskSessionState, AskSessionState> change)
    {
        AskSessionState updated;
        lock (gate)
        {
            if (state.Stage != AskStage.Transcribing || cancelRequested) return;
            updated = state = change(state);
        }
        StateChanged?.Invoke(updated);
    }

    /// <summary>
    /// A failure that VoiceNetworkCheck maps to a network problem ends like a network abandon,
    /// keeping the recording in history when it has audio and history is on; anything else is a
    /// plain failure.
    /// </summary>
    private AskSessionState UploadFailed(Exception exception, AskSessionState round, CancellationToken ct)
    {
        // 能判为网络问题的失败按离线处理，录音留进历史；其余照常报说说失败。
        var problem = VoiceNetworkCheck.ForUploadFailure(exception, ct.IsCancellationRequested, IsSystemOffline());
        if (problem is not { } cause)
        {
            return FailedState(AskFailedMessage, exception, round);
        }
        // Selection translations have no UploadedWav, so only recordings can be kept.
        var kept = round.UploadedWav is not null && KeepsHistory();
        return StateAfterNetworkAbandon(cause, kept ? round.UploadedWav : null, kept, round.Action) with
        {
            ErrorDetail = exception.GetType().Name + ": " + exception.Message,
        };
    }

    /// <summary>
    /// A late report from the text target; it applies only while the session is idle, not
    /// processing and still shows that exact inserted text, so it cannot touch a newer turn.
    /// </summary>
    private void MarkInsertionMissed(string text)
    {
        AskSessionState updated;
        lock (gate)
        {
            if (state.Stage != AskStage.Idle || processing ||
                state.Delivery != TextDeliveryOutcome.Inserted ||
                !string.Equals(state.Text, text, StringComparison.Ordinal))
                return;
            updated = state with
            {
                Delivery = TextDeliveryOutcome.Copied,
                Message = CopiedMessage,
                CopiedReason = CopiedCardReason.NoInputField,
                InsertionMissed = true,
            };
            state = updated;
        }
        StateChanged?.Invoke(updated);
    }

    /// <summary>
    /// Returns false on a pending cancel; otherwise it replaces the state with a bare Delivering
    /// state that carries only the action until the final state is published.
    /// </summary>
    private bool TryBeginDelivering(AskSessionState round)
    {
        AskSessionState delivering;
        lock (gate)
        {
            if (cancelRequested) return false;
            delivering = new AskSessionState
            {
                Stage = AskStage.Delivering,
                Action = round.Action,
                Message = DeliveringMessage,
            };
            state = delivering;
        }
        StateChanged?.Invoke(delivering);
        return true;
    }

    private void PublishQuota(QuotaHeaderSnapshot? quota)
    {
        // Snapshots without data are never raised.
        if (quota is { HasData: true }) QuotaUpdated?.Invoke(quota);
    }

    /// <summary>
    /// Results are placed as dictation output, with an unknown caret when there is no snapshot.
    /// </summary>
    private static ResultDestination Destination(ResultSelection selection, FocusedTextSnapshot? snapshot) =>
        ResultDestinations.Decide(ResultOutputKind.Dictation, selection, snapshot?.DictationCaret ?? ResultCaret.Unknown);

    /// <summary>
    /// Whole-field reads are capped at ReplaceMaxChars, the same cap as the replace limit.
    /// </summary>
    private TextReadLimits AskReadLimits()
    {
        var config = CurrentCursorContext();
        return new TextReadLimits(config.SourceMaxChars, config.ReplaceMaxChars) { WholeFieldChars = config.ReplaceMaxChars };
    }

    /// <summary>
    /// Any failure, cancellation included, gives null, so a recording goes on without focus
    /// context.
    /// </summary>
    private async Task<FocusedTextSnapshot?> ReadFocusAsync(TextReadLimits limits, CancellationToken ct)
    {
        try
        {
            return await textTarget.ReadAsync(limits, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The probe is bounded by OpaqueSelectionProbe.AwaitBudget; a timeout or error gives null, but
    /// once our token is canceled the exception propagates.
    /// </summary>
    private async Task<string?> ReadOpaqueSelectionAsync(CancellationToken ct)
    {
        try
        {
            var text = await textTarget.ReadOpaqueSelectionAsync(ct)
                .WaitAsync(OpaqueSelectionProbe.AwaitBudget, ct).ConfigureAwait(false);
            return OpaqueSelectionProbe.SelectedText(text is not null, text);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private async Task<byte[]?> CaptureImageAsync(CancellationToken ct)
    {
        try
        {
            return await captureImage!(ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null task, a fault or a cancellation all settle to null, so awaiting a background task
    /// never throws.
    /// </summary>
    private static async Task<T?> Settled<T>(Task<T?>? task) where T : class
    {
        if (task is null) return null;
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing or throwing context builder gives an empty context.
    /// </summary>
    private AskContext BuildContext(HotkeyAction action)
    {
        try
        {
            return contextBuilder?.Invoke(action) ?? new AskContext();
        }
        catch
        {
            return new AskContext();
        }
    }

    private string? ReadClipboard()
    {
        try { return readClipboard?.Invoke(); }
        catch { return null; }
    }

    /// <summary>
    /// Missing callbacks fall back to the default cursor config, the automatic target and an open
    /// feature gate.
    /// </summary>
    private CursorContextConfig CurrentCursorContext() => cursorContext?.Invoke() ?? CursorContextConfig.Default;

    private TranslationTarget CurrentTranslationTarget() => translationTarget?.Invoke() ?? TranslationTarget.Automatic;

    private FeatureGate.State GateOf(HotkeyAction action) => featureGate?.Invoke(action) ?? FeatureGate.State.On;

    /// <summary>
    /// A missing or throwing flag reads as off.
    /// </summary>
    private static bool IsOn(Func<bool>? flag)
    {
        try { return flag?.Invoke() ?? false; }
        catch { return false; }
    }
}
