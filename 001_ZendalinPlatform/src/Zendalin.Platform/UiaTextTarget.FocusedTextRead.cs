/*
 * Reads the whole text of one given UIA element on a worker thread, bounded by
 * FocusedTextReadTimeout, for the dictation learning readers that delivery sets up.
 */
using System.Windows.Automation;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    private static readonly TimeSpan FocusedTextReadTimeout = TimeSpan.FromMilliseconds(200);

    /// <summary>读给定元素的全文;超时、超长、密码框或(要求时)已失焦返回 null。</summary>
    private static async Task<string?> ReadFocusedTextAsync(AutomationElement element, CancellationToken ct,
        bool requireFocus = true)
    {
        // The wait ends after 200 ms or on cancellation, but the Task.Run read is not cancelled
        // and may finish later. Every exception, the timeout included, becomes null.
        try
        {
            return await Task.Run(() => ReadFocusedText(element, requireFocus), CancellationToken.None)
                .WaitAsync(FocusedTextReadTimeout, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a password field returns null even when requireFocus is
    /// false. Text is read up to MaxReadChars + 1 so overlength can be detected: 10,001 chars gives
    /// null, while 10,000 chars are returned.
    /// </summary>
    private static string? ReadFocusedText(AutomationElement element, bool requireFocus)
    {
        if (requireFocus && !element.Current.HasKeyboardFocus || element.Current.IsPassword)
            return null;

        string? text = null;
        if (element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) && pattern is TextPattern textPattern)
        {
            text = textPattern.DocumentRange.GetText(MaxReadChars + 1);
        }
        else if (element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern) && pattern is ValuePattern valuePattern)
        {
            text = valuePattern.Current.Value;
        }

        return text?.Length <= MaxReadChars ? text : null;
    }
}
