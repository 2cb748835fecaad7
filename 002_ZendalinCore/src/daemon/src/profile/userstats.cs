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
    public static readonly UserStats Empty = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Parses a `userStats` object; returns <see cref="Empty"/> when the JSON is not an object.
    /// </summary>
    public static UserStats Parse(string json)
    {
        JsonElement? root = mo_wire.JsonHelpers.TryObject(json);
        if (root is not { } o)
            return Empty;

        return new UserStats(
            TotalDictateSeconds: mo_wire.JsonHelpers.Int32(o, "totalDictateSeconds"),
            TotalCharsAllTime: mo_wire.JsonHelpers.Int32(o, "totalCharsAllTime"),
            SecondsSavedAllTime: mo_wire.JsonHelpers.Int32(o, "secondsSavedAllTime"),
            AverageCharsPerMinute: mo_wire.JsonHelpers.Int32(o, "averageCharsPerMinute"),
            DictateCount: mo_wire.JsonHelpers.Int32(o, "dictateCount"));
    }
}
