/*
 * Takes one look at the focused element after a paste, for InsertionCheck. It records whether
 * focus is still on the planned element, whether the caret key or value tail changed from the
 * baseline, and the text before the caret. Every failure is folded into an Observation instead of
 * being thrown.
 */
using Zendalin.Core.Input;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    private static InsertionCheck.Observation ObserveInsertion(InsertionCheckPlan check)
    {
        try
        {
            var current = AutomationElement.FocusedElement;
            // With no focused element, all flags are false.
            if (current == null)
                return new InsertionCheck.Observation(false, false, false, null, null);

            bool sameElement;
            try { sameElement = Automation.Compare(current, check.Element); }
            catch (Exception) { sameElement = false; }

            // 密码框绝不读值。
            if (current.Current.IsPassword)
                return new InsertionCheck.Observation(true, sameElement, false, null, null);

            // The window covers the inserted text plus KeyWindowChars of context: a 10-char text
            // reads up to 266 chars before the caret.
            var window = check.Text.Length + KeyWindowChars;
            if (current.TryGetCurrentPattern(TextPattern.Pattern, out var patternObject)
                && patternObject is TextPattern text)
            {
                string? key = null;
                string? observed;
                try
                {
                    key = CaretKeyString(text);
                    var selection = text.SupportedTextSelection == SupportedTextSelection.None ? null : text.GetSelection();
                    // With no selection, the read falls back to the end of the document.
                    observed = selection != null && selection.Length > 0
                        ? TextBefore(selection[0], TextPatternRangeEndpoint.Start, window)
                        : TextBefore(text.DocumentRange, TextPatternRangeEndpoint.End, window);
                }
                catch (Exception)
                {
                    observed = null;
                }

                // Left null, meaning unknown, when focus moved to another element or either key is
                // missing. True means the key differs from the baseline.
                bool? caretMoved = !sameElement || key == null || check.Baseline.Key == null
                    ? null
                    : key != check.Baseline.Key;
                return new InsertionCheck.Observation(true, sameElement, true, caretMoved, observed);
            }

            if (current.TryGetCurrentPattern(ValuePattern.Pattern, out patternObject)
                && patternObject is ValuePattern value)
            {
                string? raw;
                try { raw = value.Current.Value; }
                catch (Exception) { raw = null; }

                // A tail of the current value, compared like the baseline taken before paste. The
                // observed text is a longer tail of ObservedTextChars.
                var key = Tail(raw, KeyWindowChars);
                bool? valueChanged = !sameElement || key == null || check.Baseline.Key == null
                    ? null
                    : key != check.Baseline.Key;
                return new InsertionCheck.Observation(true, sameElement, true, valueChanged, Tail(raw, ObservedTextChars));
            }

            return new InsertionCheck.Observation(true, sameElement, false, null, null);
        }
        catch (Exception)
        {
            return new InsertionCheck.Observation(false, false, false, null, null);
        }
    }
}
