/*
 * Builds the caret fingerprints used to tell whether a paste moved the caret, and maps a read
 * result to the FocusProbeKind that the delivery policy uses.
 */
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// Any UIA exception gives null. The caller treats that as no baseline, so no insertion check
    /// is planned.
    /// </summary>
    private static CaretKey? CaretKeyFrom(TextPattern text)
    {
        try
        {
            return new CaretKey(CaretKeyString(text));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>光标前一小段 + 选区文本,作为「光标在哪儿」的指纹;没有选区返回 null。</summary>
    private static string? CaretKeyString(TextPattern text)
    {
        if (text.SupportedTextSelection == SupportedTextSelection.None)
            return null;

        var ranges = text.GetSelection();
        if (ranges == null || ranges.Length <= 0)
            return null;

        var range = ranges[0];
        // The "\0" separator keeps the two parts from running together. The key holds up to 64
        // chars before the selection start and up to 256 selected chars, and a change in either
        // part changes the key.
        return TextBefore(range, TextPatternRangeEndpoint.Start, CaretContextChars) + "\0" + range.GetText(KeyWindowChars);
    }

    private static string? Tail(string? text, int count)
    {
        if (text == null)
            return null;
        return text.Length <= count ? text : text[^count..];
    }

    private static FocusProbeKind ProbeKindForPaste(ReadResult read)
        => TextDeliveryPolicy.ForPaste(ProbeKindOf(read), read.ControlType, read.ClassName);

    /// <summary>
    /// Checked in order: a password flag comes first, then a missing focus, then writability.
    /// </summary>
    private static FocusProbeKind ProbeKindOf(ReadResult read)
    {
        if (read.IsPassword)
            return FocusProbeKind.Password;
        if (read.Source == UiaReadSource.NoFocusedElement)
            return FocusProbeKind.NoFocusedElement;

        return read.Writability switch
        {
            FocusWritability.Writable => FocusProbeKind.Writable,
            FocusWritability.ReadOnly => FocusProbeKind.ReadOnly,
            _ => FocusProbeKind.Unknown,
        };
    }
}
