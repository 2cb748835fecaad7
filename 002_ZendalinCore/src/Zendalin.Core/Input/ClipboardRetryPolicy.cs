namespace Zendalin.Core.Input;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The clipboard write's transient-failure retry: setting the clipboard may fail
/// while another process briefly holds it open (CLIPBRD_E_CANT_OPEN), which is
/// worth a few short retries; every other failure is final.
/// </summary>
public static class ClipboardRetryPolicy
{
    /// <summary>CLIPBRD_E_CANT_OPEN (winerror.h).</summary>
    public const int CantOpenHResult = unchecked((int)0x800401D0);

    /// <summary>
    /// Attempt 1 retried after 40 ms, attempt 2 after 80 ms; attempt 3 is
    /// final — 120 ms of hold bounds the write, after which it ends failed
    /// rather than waiting forever.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// The delay grows linearly as 40 ms × (attempt + 1): attempt 0 waits 40 ms and attempt 1 waits
    /// 80 ms, 120 ms in all.
    /// </summary>
    public static TimeSpan DelayBeforeRetry(int attempt) =>
        TimeSpan.FromMilliseconds(40 * (attempt + 1));

    /// <summary>
    /// This matches only an ExternalException, or a subclass, carrying CLIPBRD_E_CANT_OPEN. Any
    /// other code or exception type is final.
    /// </summary>
    public static bool IsRetryable(Exception ex) =>
        ex is ExternalException { HResult: CantOpenHResult };
}
