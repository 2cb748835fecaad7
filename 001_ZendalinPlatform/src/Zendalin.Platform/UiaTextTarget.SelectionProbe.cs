/*
 * Gets the selected text from editors that UIA cannot read, by sending Ctrl+C and watching the
 * clipboard sequence number. ReadOpaqueSelectionAsync decides whether to probe and holds
 * _deliveryGate. CopySelectionAsync saves the clipboard, copies, waits for the clipboard to change
 * and settle, reads the copied text and restores the saved clipboard.
 */
using System.Diagnostics;
using Zendalin.Core.Ask;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// 读不出文本的不透明编辑器里,用模拟 Ctrl+C 复制当前选区;复制完还原原剪贴板。
    /// 读不到或不该探测时返回 null。
    /// </summary>
    public async Task<string?> ReadOpaqueSelectionAsync(CancellationToken ct = default)
    {
        try
        {
            var (foregroundProcess, _, foregroundIsOwn) = ReadForeground();
            // Only the read source matters here, so the read skips text, and it is not
            // cancellable.
            var read = await ReadFromUiaAsync(false, TextReadLimits.Dictation, CancellationToken.None, false)
                .ConfigureAwait(false);
            if (!OpaqueSelectionProbe.ShouldProbe(true, read.Source == UiaReadSource.NoPattern,
                    foregroundProcess, foregroundIsOwn))
                return null;

            // 与投递共用一把锁:复制期间剪贴板不能被投递改写。
            if (!await _deliveryGate.WaitAsync(DeliveryGateTimeout, CancellationToken.None).ConfigureAwait(false))
                return null;

            try
            {
                return await CopySelectionAsync(foregroundProcess).ConfigureAwait(false);
            }
            finally
            {
                _deliveryGate.Release();
            }
        }
        catch (Exception exception)
        {
            _lastError = "读选区(模拟 Ctrl+C)异常: " + exception.GetType().Name + ": " + exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Every exit before Ctrl+C returns null with the clipboard untouched, and so does a copy that
    /// never changed the clipboard.
    /// </summary>
    private async Task<string?> CopySelectionAsync(string foregroundProcess)
    {
        var poll = OpaqueSelectionProbe.PollInterval;

        // 先等用户松开修饰键,否则发出去的 Ctrl+C 会被拼成别的组合键。
        var waited = Stopwatch.StartNew();
        while (true)
        {
            var held = ReadHeldModifiers();
            if (!(held.Win || held.Alt || held.Shift || IsKeyDown(KeyControl)))
                break;
            if (waited.Elapsed >= OpaqueSelectionProbe.ModifierReleaseTimeout)
                return null;
            await Task.Delay(poll, CancellationToken.None).ConfigureAwait(false);
        }

        // Compared with the process checked before the wait, so a focus switch while keys were
        // held cancels the copy.
        if (ReadForeground().ProcessName != foregroundProcess)
            return null;

        var snapshot = SaveClipboardSnapshot();
        var before = ReadClipboardSequence();
        // Without a readable sequence number, a copy cannot be told apart from no copy, so the
        // probe stops.
        if (before == 0)
            return null;

        SendControlC(out var sendError);
        if (sendError != null)
        {
            _lastError = sendError;
            return null;
        }

        var clock = Stopwatch.StartNew();
        var sequence = before;
        // Polls every PollInterval until the number moves or CopyTimeout passes.
        while (clock.Elapsed < OpaqueSelectionProbe.CopyTimeout)
        {
            await Task.Delay(poll, CancellationToken.None).ConfigureAwait(false);
            sequence = ReadClipboardSequence();
            if (sequence != before)
                break;
        }

        if (sequence == before)
            return null;

        // 剪贴板变了之后再等它稳定下来(有的程序会分几次写入)。
        while (clock.Elapsed < OpaqueSelectionProbe.CopyTimeout * 2)
        {
            await Task.Delay(OpaqueSelectionProbe.SettleInterval, CancellationToken.None).ConfigureAwait(false);
            var current = ReadClipboardSequence();
            if (current == sequence)
                break;
            sequence = current;
        }

        // The settle loop shares the same clock, so the two loops together end by twice
        // CopyTimeout. The final sequence goes to RestoreClipboard, which restores only if nothing
        // else wrote after the copy settled.
        string? copied = null;
        RunClipboardSta("读模拟复制的选区", () => copied = ClipboardMarkedText.Read());
        RestoreClipboard(snapshot, sequence);
        return OpaqueSelectionProbe.SelectedText(true, copied);
    }
}
