namespace Zendalin.Core.Pro;

using System;
using Zendalin.Core.I18n;

/// <summary>
/// The recording time limit (seconds) and the countdown rules built on it.
/// <para>
/// (1) The countdown — a Free recording's 60 seconds, or whatever ceiling the session started with.
/// (2) The auto-stop and keep-or-discard decisions for a recording that reaches or is cut before it.
/// </para>
/// </summary>
public static class RecordingTimeLimit
{
    /// <summary>The Free limit used when the server gave none.</summary>
    public const int FallbackFreeSeconds = 60;

    /// <summary>The Pro limit used when the server gave none.</summary>
    public const int FallbackProSeconds = 600;

    /// <summary>The local fallback for a tier.</summary>
    public static int FallbackSeconds(bool isPro) => isPro ? FallbackProSeconds : FallbackFreeSeconds;

    /// <summary>The countdown window: this many seconds before the deadline, show «还剩 N 秒».
    /// Short limits show the countdown from the start (window clamps to count).</summary>
    public const int CountdownSeconds = 10;

    /// <summary>The countdown window for long limits.</summary>
    public const int CountdownLongSeconds = 60;

    /// <summary>The cut between the two windows: limits below it use 10s; limits at or above it
    /// use 60s.</summary>
    public const int CountdownLongMinLimitSeconds = 180;

    /// <summary>When a recording is interrupted, keep it if it ran at least this long, else
    /// discard.</summary>
    public const int InterruptedKeepMinSeconds = 1;

    /// <summary>A positive value is a limit; anything else is no limit (null).</summary>
    public static int? MaxSeconds(int? raw) => raw is > 0 ? raw : null;

    /// <summary>A positive value, else the local fallback for the tier.</summary>
    public static int EffectiveMaxSeconds(int? raw, bool isPro) =>
        MaxSeconds(raw) ?? FallbackSeconds(isPro);

    /// <summary>How much of the limit the run still has, rounded up so the live countdown agrees
    /// with the clamp at a remainder. Null for unlimited. Pure and clock-injected.</summary>
    public static int? RemainingSeconds(int? maxSeconds, TimeSpan elapsed)
    {
        // A null or nonpositive ceiling means unlimited and gives null, not 0.
        if (MaxSeconds(maxSeconds) is not { } max) return null;
        // A partial second rounds up: with max 60, elapsed 50.2s gives 9.8, shown as 10, and 59.1s
        // gives 1. The value reaches 0 only at 60s, the same moment ShouldAutoStop fires. Because
        // the countdown requires remaining > 0, its text disappears exactly then. Past the
        // deadline the value clamps at 0 instead of going negative. With the 10-second window a
        // 60s limit shows the countdown from 50s elapsed; at 49.5s the remainder is 11, so it
        // stays hidden. A 600s limit uses the 60-second window and shows from 540s.
        return Math.Max(0, (int)Math.Ceiling(max - elapsed.TotalSeconds));
    }

    /// <summary>Which window a ceiling's countdown uses.</summary>
    public static int CountdownWindowSeconds(int maxSeconds) =>
        maxSeconds < CountdownLongMinLimitSeconds ? CountdownSeconds : CountdownLongSeconds;

    /// <summary>The countdown's remaining seconds, null outside its window.</summary>
    public static int? CountdownRemainingSeconds(int? maxSeconds, TimeSpan elapsed) =>
        MaxSeconds(maxSeconds) is { } max
        && RemainingSeconds(max, elapsed) is { } remaining
        && remaining > 0 && remaining <= CountdownWindowSeconds(max)
            ? remaining
            : null;

    /// <summary>
    /// The localized countdown text, null outside its window.
    /// </summary>
    public static string? CountdownText(int? maxSeconds, TimeSpan elapsed) =>
        CountdownRemainingSeconds(maxSeconds, elapsed) is { } n ? L.T("还剩 {0} 秒", n) : null;

    /// <summary>True once the elapsed time of one run reached the ceiling — the caller auto-stops.
    /// Pure and clock-injected.</summary>
    public static bool ShouldAutoStop(int? maxSeconds, TimeSpan elapsed) => MaxSeconds(maxSeconds) is { } max && elapsed.TotalSeconds >= max;

    /// <summary>Whether a recording interrupted after this much recorded time is kept, or
    /// discarded.</summary>
    public static bool KeepsInterrupted(TimeSpan elapsed) => elapsed.TotalSeconds >= InterruptedKeepMinSeconds;
}
