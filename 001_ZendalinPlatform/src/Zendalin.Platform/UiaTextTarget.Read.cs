/*
 * Turns a focused element's TextPattern or ValuePattern into a ReadResult. The result holds
 * writability and an optional caret baseline. When text is wanted, it also holds the context
 * before and after the selection, the selection itself and the whole field. The insertion check
 * and caret keys also use TextBefore and TextAfter to read around a range endpoint.
 */
using Zendalin.Core.Input;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// The positional fields carry the read outcome. The init-only extras are filled by ReadFromUia
    /// or the pattern readers. CreateWithSource gives no snapshot, Unknown writability, pid 0 and
    /// no error, and callers add fields with a with expression.
    /// </summary>
    private sealed record ReadResult(
        FocusedTextSnapshot? Snapshot,
        UiaReadSource Source,
        FocusWritability Writability,
        string FocusDescription,
        int ProcessId,
        string? Error)
    {
        // 顺带取回来的、要用来判「插进去没有」的东西:
        public string? ControlType { get; init; }                      // 「ControlType.Edit」一类
        public string? ClassName { get; init; }                        // Win32 窗口类
        public AutomationElement? ObservationElement { get; init; }    // 同一个焦点元素,后面接着回读用
        public CaretKey? InsertionBaseline { get; init; }              // 现在的光标位置(取不到保持 null)
        public bool IsPassword { get; init; }                          // 焦点是不是密码框

        public static ReadResult CreateWithSource(UiaReadSource source, string description)
            => new(null, source, FocusWritability.Unknown, description, 0, null);
    }

    /// <summary>
    /// With wantText false it stops after writability and returns at most a caret baseline.
    /// Otherwise the first selection range, when there is one, anchors the context. With no
    /// selection, the context is the tail of the whole document, and the after-context and selected
    /// text are empty. Errors from DocumentRange or the text reads return a result with no snapshot
    /// and the error set.
    /// </summary>
    private static ReadResult ReadViaTextPattern(TextPattern text, string description,
        int pid, bool wantText, TextReadLimits limits,
        bool wantCaret = false)
    {
        FocusWritability writability;
        TextPatternRange? document = null;
        try
        {
            document = text.DocumentRange;
            writability = ReadWritability(document);
        }
        catch (Exception exception)
        {
            return ReadResult.CreateWithSource(UiaReadSource.TextPattern, description) with
            {
                ProcessId = pid,
                Error = "TextPattern.DocumentRange 读失败: " + exception.GetType().Name + ": " + exception.Message,
            };
        }

        if (!wantText)
        {
            // 只在要核对插入时才留下「插在哪儿」。
            var insertionBaseline = wantCaret && writability == FocusWritability.Writable
                ? CaretKeyFrom(text)
                : null;
            return new ReadResult(null, UiaReadSource.TextPattern, writability, description, pid, null)
            {
                InsertionBaseline = insertionBaseline,
            };
        }

        TextPatternRange? selection = null;
        try
        {
            // Only the first range is used when the control reports several.
            if (text.SupportedTextSelection != SupportedTextSelection.None)
            {
                var ranges = text.GetSelection();
                if (ranges is { Length: > 0 })
                    selection = ranges[0];
            }
        }
        catch (Exception) { selection = null; }

        string before;
        string after;
        string selected;
        try
        {
            if (selection is null)
            {
                before = TextBefore(document, TextPatternRangeEndpoint.End, limits.ContextChars);
                after = string.Empty;
                selected = string.Empty;
            }
            else
            {
                // ContextBefore 必须截到**选区起点处**,而不是整段文档的尾巴。
                before = TextBefore(selection, TextPatternRangeEndpoint.Start, limits.ContextChars);
                after = TextAfter(selection, TextPatternRangeEndpoint.End, limits.ContextChars);
                selected = selection.GetText(limits.SelectedChars);
            }
        }
        catch (Exception exception)
        {
            return ReadResult.CreateWithSource(UiaReadSource.TextPattern, description) with
            {
                Writability = writability,
                ProcessId = pid,
                Error = "TextPattern 取文本失败: " + exception.GetType().Name + ": " + exception.Message,
            };
        }

        // 整域正文:仅「可改 + 无选中文字 + 没超整域预算」时取。
        string? wholeField = null;
        var wholeFieldTooLong = false;
        // The whole field is read only at a collapsed caret: a selection that exists but is empty.
        // It reads WholeFieldChars + 1 chars to detect overflow. With a budget of 2,000, a
        // 2,001-char field sets WholeFieldTooLong and leaves WholeField null.
        if (limits.WholeFieldChars > 0
            && writability == FocusWritability.Writable
            && selection is not null
            && string.IsNullOrEmpty(selected))
        {
            try
            {
                var raw = document.GetText(limits.WholeFieldChars + 1) ?? string.Empty;
                if (raw.Length > limits.WholeFieldChars)
                    wholeFieldTooLong = true;
                else
                    wholeField = raw;
            }
            catch (Exception) { wholeField = null; }
        }

        // The ?? fallbacks turn a null from GetText into an empty string.
        var snapshot = new FocusedTextSnapshot(before ?? string.Empty, after ?? string.Empty, selected ?? string.Empty)
        {
            WholeField = wholeField,
            WholeFieldTooLong = wholeFieldTooLong,
        };

        return new ReadResult(snapshot, UiaReadSource.TextPattern, writability, description, pid, null);
    }

    /// <summary>
    /// ValuePattern has no caret, so writability comes from IsReadOnly. The caret baseline is the
    /// value's last KeyWindowChars chars, which are compared after paste to see whether the value
    /// changed.
    /// </summary>
    private static ReadResult ReadViaValuePattern(ValuePattern value, string description,
        int pid, bool wantText, TextReadLimits limits, bool wantCaret = false)
    {
        string raw;
        bool isReadOnly;
        try
        {
            var info = value.Current;
            raw = info.Value ?? string.Empty;
            isReadOnly = info.IsReadOnly;
        }
        catch (Exception exception)
        {
            return ReadResult.CreateWithSource(UiaReadSource.ValuePattern, description) with
            {
                ProcessId = pid,
                Error = "ValuePattern.Current 读失败: " + exception.GetType().Name + ": " + exception.Message,
            };
        }

        var writability = isReadOnly ? FocusWritability.ReadOnly : FocusWritability.Writable;
        if (!wantText)
        {
            // 只有 ValuePattern 时光标坐标不可知,但「插进去之前的值」可知 —— 留下它的尾窗作基线。
            var baseline = wantCaret && writability == FocusWritability.Writable
                ? new CaretKey(Tail(raw, KeyWindowChars))
                : null;
            return new ReadResult(null, UiaReadSource.ValuePattern, writability, description, pid, null)
            {
                InsertionBaseline = baseline,
            };
        }

        // 没有选区语义:整段当成光标前文。超长时只保留尾部窗口,别把整段塞进上下文。
        var tail = raw.Length <= limits.ContextChars
            ? raw
            : raw[^limits.ContextChars..];
        // Example: a 500-char value with ContextChars 200 keeps chars 300 to 499 as the
        // before-context.
        var snapshot = new FocusedTextSnapshot(tail, string.Empty, string.Empty);
        return new ReadResult(snapshot, UiaReadSource.ValuePattern, writability, description, pid, null);
    }

    /// <summary>Up to <paramref name="count"/> characters before the given endpoint of <paramref name="range"/>.</summary>
    private static string TextBefore(TextPatternRange range, TextPatternRangeEndpoint endpoint, int count)
    {
        // Collapses a clone of the range to the chosen endpoint, moves its start back count
        // characters and reads up to count. For "hello world", with the endpoint before "world"
        // and count 3, it returns "lo ". Near the document start the move stops early and fewer
        // chars come back.
        var probe = range.Clone();
        probe.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, endpoint);
        probe.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, endpoint);
        probe.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -count);
        return probe.GetText(count);
    }

    /// <summary>Up to <paramref name="count"/> characters after the given endpoint of <paramref name="range"/>.</summary>
    private static string TextAfter(TextPatternRange range, TextPatternRangeEndpoint endpoint, int count)
    {
        // Mirror of TextBefore: collapses to the endpoint and extends the end forward by count
        // characters.
        var probe = range.Clone();
        probe.MoveEndpointByRange(TextPatternRangeEndpoint.Start, range, endpoint);
        probe.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, endpoint);
        probe.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, count);
        return probe.GetText(count);
    }

    /// <summary>
    /// A uniform attribute comes back as a bool. A mixed or unsupported attribute comes back as a
    /// non-bool marker object and gives Unknown, as does an exception.
    /// </summary>
    private static FocusWritability ReadWritability(TextPatternRange range)
    {
        try
        {
            var value = range.GetAttributeValue(TextPattern.IsReadOnlyAttribute);
            if (value is bool readOnly)
                return readOnly ? FocusWritability.ReadOnly : FocusWritability.Writable;
            return FocusWritability.Unknown;
        }
        catch (Exception)
        {
            return FocusWritability.Unknown;
        }
    }
}
