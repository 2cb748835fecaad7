using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>
/// Server-side usage tally.
/// </summary>
public sealed record UserStats(
    int TotalDictateSeconds,
    int TotalCharsAllTime,
    int SecondsSavedAllTime,
    int AverageCharsPerMinute,
    int DictateCount)
{
    /// <summary>
    /// Returned for non-object bodies. The record is immutable, so one shared instance serves all
    /// callers.
    /// </summary>
    public static readonly UserStats Empty = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Parses a `userStats` object; returns <see cref="Empty"/> when the JSON is not an object.
    /// </summary>
    public static UserStats Parse(string json)
    {
        JsonElement? root = JsonHelp.RootObject(json);
        if (root is not { } o)
            return Empty;

        // Each counter is read from the root object independently of the others.
        return new UserStats(
            TotalDictateSeconds: JsonHelp.Int(o, "totalDictateSeconds"),
            TotalCharsAllTime: JsonHelp.Int(o, "totalCharsAllTime"),
            SecondsSavedAllTime: JsonHelp.Int(o, "secondsSavedAllTime"),
            AverageCharsPerMinute: JsonHelp.Int(o, "averageCharsPerMinute"),
            DictateCount: JsonHelp.Int(o, "dictateCount"));
    }
}
