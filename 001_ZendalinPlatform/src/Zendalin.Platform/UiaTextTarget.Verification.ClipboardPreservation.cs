/*
 * Runs the background end of a paste, plus the modifier key helpers used before injecting keys.
 * RestoreAfterPasteAsync owns _deliveryGate once DeliverCoreAsync hands it off, and it always
 * releases it.
 */
using Zendalin.Core.Input;
using System.Diagnostics;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// 粘贴之后的后台收尾:有核对计划就先回读核对,确认没进则把文本留在剪贴板上;
    /// 否则等满还原延迟后还原原剪贴板。无论结果如何,最后释放投递锁。
    /// </summary>
    private async Task RestoreAfterPasteAsync(ClipboardSnapshot backup, uint sequence,
        string foregroundBefore, InsertionCheckPlan? check = null)
    {
        try
        {
            try
            {
                // The clock starts before the insertion check, so check time counts toward the
                // restore delay. With a 500 ms delay and checks that took 350 ms, only 150 ms more
                // is waited.
                var clock = Stopwatch.StartNew();
                var missed = check != null && await ConfirmMissedAsync(check, clock).ConfigureAwait(false);
                if (missed)
                {
                    KeepMissedTextOnClipboard(check!);
                    return;
                }

                var remaining = _clipboardRestoreDelay > clock.Elapsed
                    ? _clipboardRestoreDelay - clock.Elapsed
                    : TimeSpan.Zero;
                await Task.Delay(remaining, CancellationToken.None).ConfigureAwait(false);

                // Recorded for diagnostics only; a foreground change does not stop the restore.
                _lastForegroundChanged = ReadForeground().ProcessName != foregroundBefore;
                RestoreClipboard(backup, sequence);
            }
            catch (Exception exception)
            {
                _lastClipboardRestore = ClipboardRestoreState.Failed;
                _lastError = "后台还原剪贴板异常: " + exception.GetType().Name + ": " + exception.Message;
            }
        }
        finally
        {
            _deliveryGate.Release();
        }
    }

    /// <summary>等用户松开修饰键(或等到 PasteTiming 规定的上限);返回等了多少毫秒。</summary>
    private static async Task<int> WaitForModifiersReleasedAsync()
    {
        var clock = Stopwatch.StartNew();
        // PasteTiming decides both whether modifiers still count as held and when the wait has
        // gone on too long.
        while (PasteTiming.ShouldWaitForModifiers(ReadHeldModifiers(), clock.Elapsed))
            await Task.Delay(PasteTiming.ModifierPollInterval, CancellationToken.None).ConfigureAwait(false);
        return (int)clock.ElapsedMilliseconds;
    }

    /// <summary>
    /// Ctrl is not listed. With Win and Shift held the result is "Win+Shift"; with none held it is
    /// an empty string.
    /// </summary>
    private static string FormatHeld(HeldModifiers held)
    {
        var names = new List<string>(3);
        if (held.Win) names.Add("Win");
        if (held.Alt) names.Add("Alt");
        if (held.Shift) names.Add("Shift");
        return string.Join("+", names);
    }

    private static HeldModifiers ReadHeldModifiers()
    {
        try
        {
            return new HeldModifiers(IsKeyDown(VkLwin) || IsKeyDown(VkRwin), IsKeyDown(VkMenu), IsKeyDown(VkShift));
        }
        catch (Exception)
        {
            // On failure all modifiers read as released.
            return default;
        }
    }

    private static bool IsKeyDown(int virtualKey)
    {
        return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
    }
}
