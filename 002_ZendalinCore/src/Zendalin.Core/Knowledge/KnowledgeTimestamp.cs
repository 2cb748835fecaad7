namespace Zendalin.Core.Knowledge;

/// <summary>
/// Host timestamp normalization for the local Knowledge index. Producers may
/// send either Unix milliseconds or Apple Core Data seconds since 2001-01-01;
/// the result is one Unix-millisecond sort value.
/// </summary>
public static class KnowledgeTimestamp
{
    public const long AppleEpochOffsetSeconds = 978_307_200;
    /// <summary>
    /// Values at or above this are taken as Unix milliseconds; smaller ones as Apple seconds.
    /// </summary>
    public const long UnixMillisecondsThreshold = 100_000_000_000;

    /// <summary>A null output means "no valid time"; callers must not substitute
    /// local receive time, which would make a stored Knowledge row look like a
    /// fresh entry.</summary>
    public static long? ToUnixMilliseconds(double raw)
    {
        // Zero and negative values carry no usable time, so they return null.
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0) return null;
        if (raw >= UnixMillisecondsThreshold) return (long)raw;
        // Example: 700_000_000 Apple seconds gives (700_000_000 + 978_307_200) * 1000 =
        // 1_678_307_200_000 ms.
        return (long)((raw + AppleEpochOffsetSeconds) * 1000);
    }
}
