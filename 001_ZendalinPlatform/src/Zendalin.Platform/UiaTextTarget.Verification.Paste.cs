/*
 * Delivers text into the focused control by writing it to the clipboard and sending Ctrl+V, and
 * replaces a whole field by selecting it first. The three public entry points differ only in
 * whether they pass a missed-insertion callback and the voice pre-paste hook to DeliverGatedAsync,
 * which serializes deliveries on _deliveryGate. DeliverCoreAsync reads the focus, picks a policy,
 * saves the clipboard, writes and reads back the text, runs foreground guards and sends Ctrl+V.
 * When the policy restores the clipboard, it hands the gate and the restore to
 * RestoreAfterPasteAsync.
 */
using Zendalin.Core.Ask;
using Zendalin.Core.Input;
using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// Plain delivery, with no check and no hook.
    /// </summary>
    public Task<TextDeliveryOutcome> DeliverAsync(string text, CancellationToken ct = default) =>
        DeliverGatedAsync(text, null, null, ct);

    /// <param name="onMissed">
    /// 核对判「没进」时调用,参数是**确认没插入**的文本 —— 调用方把它留下来、不自动再贴。
    /// 只在**确认**没进才调:核对本身读不出结果(超时/密码框)时没有确认,不调。
    /// </param>
    public Task<TextDeliveryOutcome> DeliverCheckedAsync(
        string text, Action<string> onMissed, CancellationToken ct = default) =>
        DeliverGatedAsync(text, onMissed, null, ct);

    /// <summary>
    /// Voice results also run BeforeVoicePasteAsync, when set, just before the paste.
    /// </summary>
    public Task<TextDeliveryOutcome> DeliverVoiceResultAsync(
        string text,
        Action<string> onMissed,
        CancellationToken ct = default) =>
        DeliverGatedAsync(text, onMissed, BeforeVoicePasteAsync, ct);

    /// <summary>
    /// Empty text fails before the gate is taken and without touching the clipboard. A gate wait
    /// longer than DeliveryGateTimeout, cancellation and any exception all end as Failed, with the
    /// text length recorded. The gate is released here unless DeliverCoreAsync reported that it
    /// handed it off.
    /// </summary>
    private async Task<TextDeliveryOutcome> DeliverGatedAsync(
        string text, Action<string>? onMissed, Func<Task>? beforePaste, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(text))
        {
            _lastError = "DeliverAsync 收到空文本,已忽略(没有动剪贴板)。";
            return Deliver(TextDeliveryOutcome.Failed, 0);
        }

        var gateHeld = false;
        var handedOff = false;
        try
        {
            // The gate is awaited with ct. Cancellation while queued throws and lands in the
            // OperationCanceledException handler with gateHeld still false.
            gateHeld = await _deliveryGate.WaitAsync(DeliveryGateTimeout, ct).ConfigureAwait(false);
            if (!gateHeld)
            {
                _lastError = $"上一次投递还没结束({DeliveryGateTimeout.TotalSeconds:0} 秒内没排上队),本次放弃 —— "
                             + "并发投递会把我们自己写的文本当成「原剪贴板」再还原回去。";
                return Deliver(TextDeliveryOutcome.Failed, text.Length);
            }

            var step = await DeliverCoreAsync(text, onMissed, beforePaste, ct).ConfigureAwait(false);
            handedOff = step.GateHandedOff;
            return step.Outcome;
        }
        catch (OperationCanceledException)
        {
            _lastError = "投递被调用方取消。";
            return Deliver(TextDeliveryOutcome.Failed, text.Length);
        }
        catch (Exception exception)
        {
            _lastError = "投递异常: " + exception.GetType().Name + ": " + exception.Message;
            return Deliver(TextDeliveryOutcome.Failed, text.Length);
        }
        finally
        {
            // 交给后台还原时由它放锁。
            if (gateHeld && !handedOff) _deliveryGate.Release();
        }
    }

    /// <summary>投递核心:**调用方必须已经持有 `_deliveryGate`**。</summary>
    private async Task<DeliverStep> DeliverCoreAsync(
        string text,
        Action<string>? onMissed,
        Func<Task>? beforePaste,
        CancellationToken ct)
    {
        // Diagnostics are reset first so that a trace from an early exit does not show values from
        // the previous delivery.
        _lastSendInputCount = -1;
        _lastClipboardWriteVerified = false;
        _lastClipboardRestore = ClipboardRestoreState.NotAttempted;
        _lastOriginalClipboardFormats = "（还没读到）";
        _lastClipboardVerifyError = null;
        _lastModifierWaitMillis = 0;
        _lastHeldModifiers = "";
        _lastSendInputError = 0;
        _lastClipboardDecision = "?";
        _lastForegroundChanged = false;
        _lastTargetAbovePrivilege = false;

        var total = Stopwatch.StartNew();

        // Text is not read. A caret baseline is requested only when a missed-insertion callback
        // exists.
        var read = await ReadFromUiaAsync(false, TextReadLimits.Dictation, ct, onMissed != null)
            .ConfigureAwait(false);

        // 可写焦点元素留给后续的「听写学习」去读最终文本。
        var learningElement = read.Writability == FocusWritability.Writable ? read.ObservationElement : null;
        // Both readers capture the same element. The first requires it still to have keyboard
        // focus; the final one does not.
        _dictateLearningReader = learningElement != null
            ? readCt => ReadFocusedTextAsync(learningElement, readCt, true)
            : null;
        _dictateLearningFinalReader = learningElement != null
            ? readCt => ReadFocusedTextAsync(learningElement, readCt, false)
            : null;

        var probe = ProbeKindForPaste(read);
        _lastFocusProbe = probe;
        var abovePrivilege = ForegroundIntegrityChecker.IsForegroundProcessHighIntegrity();
        _lastTargetAbovePrivilege = abovePrivilege;
        // The policy decides whether Ctrl+V is sent, whether the clipboard is saved and restored,
        // and which outcome a paste reports.
        var policy = TextDeliveryPolicy.For(probe, abovePrivilege);

        // The insertion check needs the focused element only when the paste will be sent and
        // restored and the field was writable.
        var observationElement = onMissed != null && policy.SendPaste && policy.RestoreClipboard
                                 && read.Writability == FocusWritability.Writable
            ? read.ObservationElement
            : null;

        var backup = ClipboardSnapshot.Empty;
        if (policy.RestoreClipboard)
        {
            // Has to come before the write below, since that write replaces the content being
            // saved.
            backup = SaveClipboardSnapshot();
            _lastOriginalClipboardFormats = backup.Formats;
            if (backup.Error != null)
            {
                // 读原剪贴板失败:还原时只能退化成「清空」。
                _lastError = backup.Error + " —— 还原时只能退化成清空。";
            }
        }
        else
        {
            _lastOriginalClipboardFormats = "（本次不还原，没有保存原剪贴板）";
        }

        var writeCompleted = false;
        var readBackMatches = false;
        var writtenByFallback = false;
        string? readBackError = null;
        // Write and read-back share one STA call, so the read-back sees the clipboard right after
        // the write. A read-back exception is kept but does not fail the write.
        var writeError = RunClipboardSta("写入剪贴板", () =>
        {
            writtenByFallback = WriteClipboardText(text, ClipboardWriteMarkers.KindFor(policy));
            writeCompleted = true;
            try
            {
                readBackMatches = string.Equals(ClipboardMarkedText.Read(), text, StringComparison.Ordinal);
            }
            catch (Exception exception)
            {
                readBackError = exception.GetType().Name + ": " + exception.Message;
            }
        });

        // Only a write error or the classifier's verdict on writeCompleted fails the delivery; a
        // failed read-back only leaves a warning.
        if (writeError != null
            || ClipboardWriteClassifier.Classify(writeCompleted) == ClipboardWriteVerdict.WriteFailed)
        {
            _lastClipboardDecision = "failed";
            _lastError = (writeError ?? "写入剪贴板没有生效")
                         + " —— 文本既没插入也没复制；若是超时那一支，剪贴板可能已被改写且未还原。";
            return new DeliverStep(Deliver(TextDeliveryOutcome.Failed, text.Length, total), false);
        }

        _lastClipboardDecision = writtenByFallback ? "fallback" : "ok";

        // 读回核对:"成功"指写调用没抛异常,不是剪贴板里真是这段文本。
        _lastClipboardWriteVerified = readBackMatches;
        _lastClipboardVerifyError = readBackError;
        if (readBackError != null)
        {
            _lastError = "写进剪贴板后核对读回自己出了异常（" + readBackError
                         + "）—— 文本已经写入剪贴板，多半是别的程序（如微信剪贴板监听）在核对的一瞬间抢开了剪贴板，继续照常投递。";
        }
        else if (!readBackMatches)
        {
            _lastError = "写进剪贴板后读回来的内容和写入的不一致 —— 可能被剪贴板管理器改写了，粘出来的也许不是听写结果。";
        }

        // The sequence after our write becomes the baseline for restore. Any later change means
        // someone else wrote, and the restore is skipped.
        var sequenceBeforePaste = ReadClipboardSequence();

        // With no paste, the text stays on the clipboard and nothing is restored.
        if (!policy.SendPaste)
        {
            _lastClipboardRestore = ClipboardRestoreState.SkippedPasteNotDelivered;
            return new DeliverStep(Deliver(policy.OutcomeAfterPaste, text.Length, total), false);
        }

        // Waits for modifiers to be released, then for a settle delay, then records which
        // modifiers were still held at paste time.
        _lastModifierWaitMillis = await WaitForModifiersReleasedAsync().ConfigureAwait(false);
        await Task.Delay(PasteTiming.SettleBeforePaste, CancellationToken.None).ConfigureAwait(false);

        _lastHeldModifiers = FormatHeld(ReadHeldModifiers());

        var foregroundBeforePaste = GetForegroundWindow();
        var (preflightProcess, preflightClass, preflightIsOwn) = ReadForeground();
        _lastForegroundProcess = preflightProcess;
        _lastForegroundClass = preflightClass;
        _lastForegroundIsOwn = preflightIsOwn;

        // With no foreground window the text stays on the clipboard and the outcome is Copied.
        if (GetForegroundWindow() == IntPtr.Zero)
        {
            _lastClipboardRestore = ClipboardRestoreState.SkippedPasteNotDelivered;
            return new DeliverStep(Deliver(TextDeliveryOutcome.Copied, text.Length, total), false);
        }

        if (ShellSurfaceRules.IsShellSurface(preflightProcess, preflightClass))
        {
            _lastClipboardRestore = ClipboardRestoreState.SkippedPasteNotDelivered;
            _lastError = $"发键那一刻前台是 Windows 自己的界面（{preflightProcess} / {preflightClass}）—— "
                         + "没有粘贴，文字留在剪贴板里。听写内容绝不能被送进系统搜索框。"
                         + "若这是按下听写热键时自己弹出来的，说明 Ctrl+Win 把开始菜单触发了，请改用「双击 Ctrl」。";
            return new DeliverStep(Deliver(TextDeliveryOutcome.Copied, text.Length, total), false);
        }

        InsertionCheckPlan? check = null;
        // A check is planned only with an observation element, a callback, a process that
        // InsertionCheck accepts, and a caret baseline from the earlier read.
        if (observationElement != null && onMissed != null && InsertionCheck.ShouldCheck(preflightProcess))
        {
            var baseline = read.InsertionBaseline;
            if (baseline != null)
                check = new InsertionCheckPlan(text, observationElement, baseline, onMissed);
        }

        // The hook runs only when the paste is expected to insert. If the clipboard changed while
        // it ran, the new content becomes the backup, the text is written again and the sequence
        // baseline is read again. A failed rewrite ends as Failed. A sequence of 0 on either side
        // skips this.
        if (policy.OutcomeAfterPaste == TextDeliveryOutcome.Inserted && beforePaste != null)
        {
            await beforePaste().ConfigureAwait(false);

            // 等待期间剪贴板被别人改了:重新保存一份原剪贴板,再写一次听写文本。
            var clipboardAfterWait = ReadClipboardSequence();
            if (sequenceBeforePaste != 0 && clipboardAfterWait != 0
                && clipboardAfterWait != sequenceBeforePaste)
            {
                backup = SaveClipboardSnapshot();
                _lastOriginalClipboardFormats = backup.Formats;
                var rewriteError = RunClipboardSta("重新写入剪贴板",
                    () => WriteClipboardText(text, ClipboardWriteMarkers.KindFor(policy)));
                if (rewriteError != null)
                {
                    _lastError = "粘贴前剪贴板已改变，重新写入也没成功（" + rewriteError + "）。";
                    _lastClipboardRestore = ClipboardRestoreState.SkippedPasteNotDelivered;
                    return new DeliverStep(Deliver(TextDeliveryOutcome.Failed, text.Length, total), false);
                }
                sequenceBeforePaste = ReadClipboardSequence();
                await Task.Delay(PasteTiming.SettleBeforePaste, CancellationToken.None).ConfigureAwait(false);
            }

            // A different foreground window after the hook means the paste would land elsewhere,
            // so it is not sent.
            if (GetForegroundWindow() != foregroundBeforePaste)
            {
                _lastForegroundChanged = true;
                _lastClipboardRestore = ClipboardRestoreState.SkippedPasteNotDelivered;
                return new DeliverStep(Deliver(TextDeliveryOutcome.Copied, text.Length, total), false);
            }
        }

        // A partial or failed injection leaves the text on the clipboard, skips the restore and
        // reports Copied.
        var sendInputCount = SendControlV(out var sendInputError, out var sendInputErrorCode);
        _lastSendInputCount = (int)sendInputCount;
        _lastSendInputError = sendInputErrorCode;
        if (sendInputError != null)
        {
            _lastError = sendInputError;
            _lastClipboardRestore = ClipboardRestoreState.SkippedPasteNotDelivered;
            return new DeliverStep(Deliver(TextDeliveryOutcome.Copied, text.Length, total), false);
        }

        // Without restore, the outcome is reported right after injection and the text stays on the
        // clipboard.
        if (!policy.RestoreClipboard)
        {
            _lastClipboardRestore = ClipboardRestoreState.SkippedUnconfirmedTarget;
            if (abovePrivilege)
            {
                _lastError = "前台程序（" + preflightProcess + "）以管理员身份运行，"
                             + "Zendalin 发的 Ctrl+V 可能被系统拦下 —— 照样粘了一次，文字留在剪贴板里。";
            }
            return new DeliverStep(Deliver(policy.OutcomeAfterPaste, text.Length, total), false);
        }

        // 核对与还原在后台进行,投递锁交给它,由它释放。
        _lastClipboardRestore = ClipboardRestoreState.Pending;
        // Not awaited: the restore runs after this method returns. Returning true tells
        // DeliverGatedAsync not to release the gate.
        _ = RestoreAfterPasteAsync(backup, sequenceBeforePaste, preflightProcess, check);
        return new DeliverStep(Deliver(policy.OutcomeAfterPaste, text.Length, total), true);
    }

    /// <summary>
    /// 把整个输入框替换成 <paramref name="text"/>:先确认输入框内容仍是 <paramref name="original"/>
    /// 并全选,再按普通投递粘贴进去。
    /// </summary>
    public async Task<WholeFieldReplaceOutcome> ReplaceWholeFieldAsync(string text, string original, CancellationToken ct = default)
    {
        // Empty text fails at once. Selecting the field runs on the thread pool with twice the
        // read timeout; a timeout counts as Unsupported, and any refusal returns without pasting.
        if (string.IsNullOrEmpty(text))
            return WholeFieldReplaceOutcome.Failed;

        WholeFieldReplaceOutcome? refused;
        try
        {
            refused = await Task.Run(() => SelectWholeField(original), CancellationToken.None)
                .WaitAsync(_readTimeout * 2, ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            refused = WholeFieldReplaceOutcome.Unsupported;
        }

        if (refused is { } outcome)
        {
            _lastError = $"说说改整个输入框:没有替换({outcome})—— 结果改出卡片。";
            return outcome;
        }

        // The paste replaces the selection made above, with no insertion check. Inserted maps to
        // Replaced, Copied to CopiedToClipboard, and everything else to Failed.
        var delivered = await DeliverGatedAsync(text, null, BeforeVoicePasteAsync, ct).ConfigureAwait(false);
        return delivered switch
        {
            TextDeliveryOutcome.Inserted => WholeFieldReplaceOutcome.Replaced,
            TextDeliveryOutcome.Copied => WholeFieldReplaceOutcome.CopiedToClipboard,
            _ => WholeFieldReplaceOutcome.Failed,
        };
    }

    /// <summary>全选焦点输入框;成功返回 null,否则返回不替换的原因。</summary>
    private static WholeFieldReplaceOutcome? SelectWholeField(string original)
    {
        // Refuses password fields and elements without TextPattern. The content check reads
        // original.Length + KeyWindowChars chars, so text added beyond the original still reaches
        // SayItEditSource.IsUnchanged.
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused == null || focused.Current.IsPassword)
                return WholeFieldReplaceOutcome.Unsupported;

            if (!focused.TryGetCurrentPattern(TextPattern.Pattern, out var patternObject)
                || patternObject is not TextPattern text)
                return WholeFieldReplaceOutcome.Unsupported;

            var document = text.DocumentRange;
            if (!SayItEditSource.IsUnchanged(document.GetText(original.Length + KeyWindowChars), original))
                return WholeFieldReplaceOutcome.FieldChanged;

            if (text.SupportedTextSelection == SupportedTextSelection.None)
                return WholeFieldReplaceOutcome.Unsupported;

            // After Select, the first selection range must share both endpoints with the document
            // range; a partial selection counts as Unsupported.
            document.Select();
            var ranges = text.GetSelection();
            if (ranges == null || ranges.Length <= 0)
                return WholeFieldReplaceOutcome.Unsupported;

            var selection = ranges[0];
            var coversWhole =
                selection.CompareEndpoints(TextPatternRangeEndpoint.Start, document, TextPatternRangeEndpoint.Start) == 0
                && selection.CompareEndpoints(TextPatternRangeEndpoint.End, document, TextPatternRangeEndpoint.End) == 0;
            return coversWhole ? null : WholeFieldReplaceOutcome.Unsupported;
        }
        catch (Exception)
        {
            return WholeFieldReplaceOutcome.Unsupported;
        }
    }
}
