/*
 * Records which path one delivery of text to the caret took and renders it as a single log line,
 * while DeliveryLog keeps a rolling window of those lines. DeliveryTrace is an immutable record
 * filled through init-only properties, and Format stamps it with a time the caller supplies.
 * Append returns a new list capped at MaxLines and leaves the list it was given untouched.
 */
using System.Text;

namespace Zendalin.Core.Diagnostics;

// 一次“写到光标处”落了哪条路——注入体感的本地自证面
public sealed record DeliveryTrace
{
    /// <summary>
    /// Text fields default to "?" so a line still shows which parts were never filled in; the two
    /// list-like strings default to empty so their sections are left out.
    /// </summary>
    public string Outcome { get; init; } = "?";
    public int Chars { get; init; }
    public string Probe { get; init; } = "?";
    public string ReadSource { get; init; } = "?";
    public int ProbeMs { get; init; }
    public string ForegroundProcess { get; init; } = "?";
    public string ForegroundClass { get; init; } = "?";
    public bool ForegroundIsOwn { get; init; }
    public bool ForegroundChanged { get; init; }
    public bool TargetAbovePrivilege { get; init; }
    public int FocusPid { get; init; }
    public bool FocusIsOwn { get; init; }
    public string Clipboard { get; init; } = "?";
    public bool Verified { get; init; }
    public int ClipboardRetries { get; init; }
    public string OriginalFormats { get; init; } = "";
    public int ModifierWaitMs { get; init; }
    public string HeldModifiers { get; init; } = "";
    public int SendInputCount { get; init; }
    public int SendInputError { get; init; }
    public string Restore { get; init; } = "?";
    public int TotalMs { get; init; }
    public string? Error { get; init; }

    public string Format(DateTimeOffset at)
    {
        StringBuilder sb = new();
        sb.Append(at.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append("  ").Append(Outcome).Append(" chars=").Append(Chars);
        // The send count is printed against a fixed "/4", so a count of 3 reads send=3/4, and the
        // error code follows only when it is nonzero.
        sb.Append(" send=").Append(SendInputCount).Append("/4");
        if (SendInputError != 0)
        {
            sb.Append(" err=").Append(SendInputError);
        }
        // Nz turns a blank process or class into "-" so the parenthesised pair keeps its shape, as
        // in fg=-(-).
        sb.Append(" fg=").Append(Nz(ForegroundProcess)).Append('(').Append(Nz(ForegroundClass)).Append(')');
        if (ForegroundIsOwn)
        {
            sb.Append(" fg=自己");
        }
        if (ForegroundChanged)
        {
            sb.Append(" fg变过");
        }
        if (TargetAbovePrivilege)
        {
            sb.Append(" fg高权限");
        }
        sb.Append(" probe=").Append(Probe).Append('/').Append(ReadSource).Append('@').Append(ProbeMs).Append("ms");
        sb.Append(" focusPid=").Append(FocusPid);
        if (FocusIsOwn)
        {
            sb.Append("(自己)");
        }
        sb.Append(" clip=").Append(Clipboard).Append(" verified=").Append(Verified);
        if (OriginalFormats.Length > 0)
        {
            // Line breaks are flattened to spaces so one record never spans two log lines; Error
            // is treated the same way below.
            sb.Append(" orig=[").Append(OriginalFormats.Replace('\r', ' ').Replace('\n', ' ').Trim()).Append(']');
        }
        if (ClipboardRetries > 0)
        {
            sb.Append(" retries=").Append(ClipboardRetries);
        }
        // The modifier section appears when either a wait happened or keys were held, so
        // modWait=0ms[...] can occur.
        if (ModifierWaitMs > 0 || HeldModifiers.Length > 0)
        {
            sb.Append(" modWait=").Append(ModifierWaitMs).Append("ms");
            if (HeldModifiers.Length > 0)
            {
                sb.Append('[').Append(HeldModifiers).Append(']');
            }
        }
        sb.Append(" restore=").Append(Restore);
        sb.Append(" total=").Append(TotalMs).Append("ms");
        if (!string.IsNullOrWhiteSpace(Error))
        {
            sb.Append("  err: ").Append(Error.Replace('\r', ' ').Replace('\n', ' ').Trim());
        }
        return sb.ToString();
    }

    private static string Nz(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
}

public static class DeliveryLog
{
    public const string FileName = "delivery.log";
    public const int MaxLines = 200;

    public static IReadOnlyList<string> Append(IReadOnlyList<string> existing, string line)
    {
        List<string> next = [.. existing, line];
        // Works on a copy: 200 existing lines plus one gives 201, and the range keeps the last
        // 200, dropping the oldest.
        return next.Count > MaxLines ? next[^MaxLines..] : next;
    }
}
