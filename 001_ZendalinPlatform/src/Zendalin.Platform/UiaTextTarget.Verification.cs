/*
 * Decides after a paste whether the text is confirmed missing. If it is, it keeps the text on the
 * clipboard and hands it to the caller.
 */
using System.Diagnostics;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// At most three observations per paste.
    /// </summary>
    private const int MaxInsertionChecks = 3;

    /// <summary>
    /// 粘贴后按 InsertionCheck 的时间表回读几轮;返回 true 表示确认字没进去。
    /// 读不出结论时返回 false —— 没有确认就不算没进。
    /// </summary>
    private async Task<bool> ConfirmMissedAsync(InsertionCheckPlan check, Stopwatch clock)
    {
        // Each due time is measured on the shared clock, not from the previous attempt. For
        // example, if the due times were 100, 300 and 600 ms and an observation took 50 ms, the
        // first wait is 100 ms and the second 150 ms.
        for (var attempt = 1; attempt <= MaxInsertionChecks; attempt++)
        {
            var due = TimeSpan.FromMilliseconds(InsertionCheck.DelayMsBeforeCheck(attempt));
            if (due > clock.Elapsed)
                await Task.Delay(due - clock.Elapsed, CancellationToken.None).ConfigureAwait(false);

            InsertionCheck.Observation observation;
            try
            {
                observation = await Task.Run(() => ObserveInsertion(check), CancellationToken.None)
                    .WaitAsync(_readTimeout)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A timed-out or failed observation becomes all-unknown and is judged like any
                // other.
                observation = new InsertionCheck.Observation(false, false, false, null, null);
            }

            var verdict = InsertionCheck.Judge(check.Text, true, observation);
            _lastInsertionCheck = $"#{attempt} {verdict}";
            // Stop ends with not missed and Card ends with missed; any other step moves on to the
            // next attempt. Running out of attempts also counts as not missed.
            switch (InsertionCheck.StepAfter(verdict, attempt))
            {
                case InsertionCheck.Step.Stop:
                    return false;
                case InsertionCheck.Step.Card:
                    return true;
            }
        }

        return false;
    }

    /// <summary>确认没插入:把文本留在剪贴板上(不还原原剪贴板),再把没进去的文本交给调用方。</summary>
    private void KeepMissedTextOnClipboard(InsertionCheckPlan check)
    {
        // The text is written again as a KeptCopy. The restore state is set to kept even if this
        // write failed. The callback runs last, and its exceptions are swallowed.
        var error = RunClipboardSta("回读核对:把没进去的字留在剪贴板上",
            () => WriteClipboardText(check.Text, ClipboardWriteKind.KeptCopy));
        _lastClipboardRestore = ClipboardRestoreState.KeptAfterMissedInsertion;
        if (error != null)
            _lastError = error + " —— 回读核对判字没进去,想把字留在剪贴板上没写成。";

        try
        {
            check.OnMissed(check.Text);
        }
        catch (Exception) { /* 调用方的回调出错不影响还原流程 */ }
    }
}
