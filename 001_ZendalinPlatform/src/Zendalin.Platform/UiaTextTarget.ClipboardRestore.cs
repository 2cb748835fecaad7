/*
 * Puts the user's clipboard back after this class has overwritten it, and runs every clipboard
 * call on its own STA thread with retries and a join timeout. RestoreClipboard first leaves alone
 * a clipboard whose sequence number moved after our own write. Otherwise it tries a full-format
 * restore from the snapshot's entries, then plain text, then a clear. It records which of these
 * happened in _lastClipboardRestore and any loss in _lastError. RunClipboardSta turns each failure
 * into a message string, so callers test for null instead of catching.
 */
using Zendalin.Core.Input;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataObject = System.Windows.DataObject;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// Total tries per clipboard action, counting the first. With 3, a retryable failure is retried
    /// at most twice before its exception is reported.
    /// </summary>
    private const int MaxClipboardAttempts = 3;

    /// <summary>
    /// expectedSequence is the clipboard sequence number read right after our own write. A 0 on
    /// either side means the number could not be read; the comparison is then skipped and restoring
    /// still goes ahead.
    /// </summary>
    private void RestoreClipboard(ClipboardSnapshot snapshot, uint expectedSequence)
    {
        // 写入后已经被用户或者别的程序动过剪贴板就不还原了 —— 盲目覆盖会吞掉用户自己复制的内容。
        var current = ReadClipboardSequence();
        if (expectedSequence != 0 && current != 0 && current != expectedSequence)
        {
            _lastClipboardRestore = ClipboardRestoreState.SkippedClipboardChanged;
            return;
        }

        string? saveFailure = null;
        var entries = snapshot.Entries;
        // Entries exist only when the snapshot copied raw data for at least one format. A failure
        // here is kept in saveFailure so the final message can say that the text path was a
        // fallback.
        if (entries is { Count: > 0 })
        {
            // [无损还原] 先尝试按原样恢复全部格式。失败了再退回老的「只恢复纯文本」。
            saveFailure = RunClipboardSta("还原原剪贴板（全格式）", () => RestoreAllFormats(entries));
            if (saveFailure == null)
            {
                _lastClipboardRestore = ClipboardRestoreState.RestoredAllFormats;
                return;
            }
        }

        ClipboardRestoreState restored;
        string? restoreFailure;
        // Text is restored only when the snapshot saw text and it is non-empty; an empty string
        // falls to the clear branch.
        if (snapshot.IsText && !string.IsNullOrEmpty(snapshot.Text))
        {
            restoreFailure = RunClipboardSta("还原原剪贴板",
                () => WriteClipboardText(snapshot.Text, ClipboardWriteKind.RestoredOriginal));
            restored = ClipboardRestoreState.RestoredText;
        }
        else
        {
            restoreFailure = RunClipboardSta("清空剪贴板", WpfClipboard.Clear);
            // [无损还原] 能读出来的剪贴板非文本(图片/文件/富文本)却没拿到全格式快照时才算有损:
            // 它被我们清空了,用户原本复制的东西拿不回来。原本就是空的(或纯文本)不算 ——
            // 那里本来就没有要保护的内容。读不动则两种可能都有,记为 ClearedUnknown。
            restored = snapshot.Error != null
                ? ClipboardRestoreState.ClearedUnknown
                : (snapshot.IsEmpty || snapshot.IsText)
                    ? ClipboardRestoreState.Cleared
                    : ClipboardRestoreState.ClearedNonText;
        }

        // A failed text write or clear overrides the chosen state: the clipboard may still hold
        // the dictated text, so the state becomes Failed.
        if (restoreFailure != null)
        {
            _lastClipboardRestore = ClipboardRestoreState.Failed;
            _lastError = restoreFailure + " —— 剪贴板里可能还留着这次听写的文本。";
            return;
        }

        _lastClipboardRestore = restored;
        // On success the message records, in this order of priority, a full-format attempt that
        // fell back, then a lossy clear of non-text content, then a clear of unreadable content. A
        // text restore or a clear of an empty or text clipboard leaves _lastError unchanged.
        if (saveFailure != null)
            _lastError = saveFailure + $" —— 已退回老路（{restored}）。";
        else if (restored == ClipboardRestoreState.ClearedNonText)
            _lastError = "原剪贴板不是文本（" + snapshot.Formats + "），全格式快照没存下来，已清空 —— 有损降级。";
        else if (restored == ClipboardRestoreState.ClearedUnknown)
            _lastError = "原剪贴板没读出来，还原时只能清空 —— 用户此前复制的内容已丢失（有损降级）。";
    }

    /// <summary>
    /// Builds one data object from the snapshot and hands it to the clipboard in a single set, so
    /// all saved formats reappear together. The first non-null of Text, Files and Bytes decides how
    /// an entry is stored, and an entry with none is skipped. autoConvert: false keeps WPF from
    /// adding converted formats that the original clipboard did not have.
    /// </summary>
    private static void RestoreAllFormats(IReadOnlyList<ClipboardEntry> entries)
    {
        var data = new WpfDataObject();
        foreach (var entry in entries)
        {
            if (entry.Text != null)
            {
                data.SetData(entry.Format, entry.Text, autoConvert: false);
            }
            else if (entry.Files != null)
            {
                data.SetData(entry.Format, entry.Files, autoConvert: false);
            }
            else if (entry.Bytes != null)
            {
                // Raw bytes go back as a fresh MemoryStream over the saved array, positioned at
                // the start.
                data.SetData(entry.Format, new MemoryStream(entry.Bytes), autoConvert: false);
            }
        }

        // 还原出来的剪贴板带上「不上传云剪贴板」的标记。
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(ClipboardCloudSync.DoNotUploadValue()));

        // copy: true asks for the data to be flushed into the system clipboard, so it stays
        // available after this process exits.
        WpfClipboard.SetDataObject(data, copy: true);
    }

    /// <summary>写入带本程序标记的剪贴板文本;返回写入是否走了兜底路径。</summary>
    private static bool WriteClipboardText(string text, ClipboardWriteKind kind)
    {
        return ClipboardMarkedText.Write(text, ClipboardWriteMarkers.FormatsFor(kind));
    }

    /// <summary>
    /// Runs action on a new STA thread, which the WPF clipboard calls require, and waits at most
    /// ClipboardStaTimeout for it. Returns null on success, or a message naming the operation and
    /// the last exception. Example with three attempts: the first fails retryably and the thread
    /// sleeps DelayBeforeRetry(0). The second fails and it sleeps DelayBeforeRetry(1). The third
    /// failure stops because attempt + 1 reaches 3, and _clipboardRetryCount has grown by two.
    /// </summary>
    private string? RunClipboardSta(string operation, Action action)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    // Clears the exception left by an earlier attempt, so a late success reports
                    // no failure.
                    failure = null;
                    return;
                }
                catch (Exception exception)
                {
                    failure = exception;
                    if (attempt + 1 >= MaxClipboardAttempts || !ClipboardRetryPolicy.IsRetryable(exception)) return;
                    Interlocked.Increment(ref _clipboardRetryCount);
                    Thread.Sleep(ClipboardRetryPolicy.DelayBeforeRetry(attempt));
                }
            }
        })
        {
            // A background thread does not keep the process alive if a clipboard call hangs past
            // the join timeout.
            IsBackground = true,
            Name = "ZendalinClipboardSta",
        };

        try
        {
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch (Exception exception)
        {
            return $"{operation}失败: 起 STA 线程时 {exception.GetType().Name}: {exception.Message}";
        }

        // On timeout the thread is left running; the action may still complete after this method
        // has already reported failure.
        if (!thread.Join(ClipboardStaTimeout))
            return $"{operation}失败: STA 线程 {ClipboardStaTimeout.TotalSeconds:0} 秒内没返回 —— 剪贴板可能被别的程序锁着。";

        return failure == null ? null : $"{operation}失败: {failure.GetType().Name}: {failure.Message}";
    }

    /// <summary>
    /// 0 stands for unknown: both a real 0 and an exception give 0, and callers treat 0 as turning
    /// off their sequence comparison.
    /// </summary>
    private static uint ReadClipboardSequence()
    {
        try
        {
            return GetClipboardSequenceNumber();
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
