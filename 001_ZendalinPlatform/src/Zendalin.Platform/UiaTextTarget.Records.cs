/*
 * Declares the private records passed between reading, delivery, clipboard restore and the
 * insertion check.
 */
using System.Windows.Automation;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>投递核心的返回值;GateHandedOff 表示投递锁已交给后台还原,由它释放。</summary>
    private readonly record struct DeliverStep(TextDeliveryOutcome Outcome, bool GateHandedOff);

    /// <summary>粘贴之后回读核对所需的一切:要插入的文本、目标元素、插入前的光标基线、没进时的回调。</summary>
    private sealed record InsertionCheckPlan(
        string Text,
        AutomationElement Element,
        CaretKey Baseline,
        Action<string> OnMissed);

    /// <summary>
    /// Key is a caret or value fingerprint. Null means none could be taken, which leaves later
    /// comparisons undecided.
    /// </summary>
    private sealed record CaretKey(string? Key);

    /// <summary>
    /// Error holds an STA failure message; Entries is null when no full-format copy was kept.
    /// </summary>
    private sealed record ClipboardSnapshot(
        string? Text,
        bool IsText,
        bool IsEmpty,
        string Formats,
        string? Error,
        IReadOnlyList<ClipboardEntry>? Entries)
    {
        // 兜底值:本次没有保存原剪贴板。
        public static readonly ClipboardSnapshot Empty =
            new(null, false, true, "（没有保存）", null, null);
    }

    /// <summary>
    /// ReadClipboardEntries sets exactly one of Text, Files and Bytes per entry.
    /// </summary>
    private sealed record ClipboardEntry(string Format, string? Text, string[]? Files, byte[]? Bytes);
}
