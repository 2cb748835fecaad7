using System;
using System.Linq;
using System.Windows;

namespace Zendalin.App;

/// <summary>
///     Shared numbers and the curve math that reads them: a scale/offset/blend
///     profile across an extent, and threshold-based scale weights.
/// </summary>
internal static class CurveMath
{
    public const double BaseWidth = 9.0;
    public const double HighThreshold = 0.8;
    public const double LowThreshold = 0.6;
    public const double ExpansionFactor = 5.0;
    public const double SmallEpsilon = 0.05;
    public const double Margin = 0.15;
    public const double DefaultSize = 16.0;
    public const double MinScale = 0.3;
    public const int FrameCount = 60;
    public const double StrokeWidth = 6.0;
    public const double LargeSize = 24.0;
    public const double InnerPadding = 6.0;
    public const double ScaleLimit = 0.68;
    public const double MaxRatio = 1.5;
    public const double Tolerance = 0.35;
    public const double DefaultDamping = 0.38;
    public const double ClampFloor = 0.3;
    public const double EdgeBlend = 0.45;
    public const double MaxNormalizedOffset = 1.15;

    /// <summary>
    ///     Scale, offset and blend for a point at <paramref name="position"/>
    ///     across <paramref name="extent"/>. Null when the point lies too far
    ///     past either edge.
    /// </summary>
    public static (double, double, double)? ComputeProfile(double position, double extent, double damping = DefaultDamping)
    {
        // A non-positive damping or extent gives the identity profile (1, 0, 1).
        if (damping <= 0.0 || extent <= 0.0)
        {
            return (1.0, 0.0, 1.0);
        }

        double half = extent / 2.0;
        double offset = position - half;
        double normalized = offset / half;
        // Null past 1.15 half-extents from the centre. For extent 100, that is a position below
        // -7.5 or above 107.5.
        if (Math.Abs(normalized) > MaxNormalizedOffset)
        {
            return null;
        }

        // Example: extent 100, position 75, damping 0.38 gives normalized 0.5, scale 0.905, offset
        // about -0.79 and blend about 0.957.
        double scale = Math.Max(ClampFloor, 1.0 - damping * normalized * normalized);
        return (
            scale,
            -damping * offset * offset * offset / (3.0 * half * half),
            1.0 - EdgeBlend * (1.0 - scale));
    }

    /// <summary>Weights derived from <paramref name="value"/> against the low threshold.</summary>
    public static (double, double, double) ComputeScaleWeights(double value)
    {
        // Example: value 0.3 gives (0.5, 2.5, 1). At 0.6 or above it gives (1, 0, 1), and at 0 or
        // below it gives (0, 5, 0).
        double weight = value >= LowThreshold ? 1.0 : Math.Max(0.0, value / LowThreshold);
        return (
            weight,
            ExpansionFactor * (1.0 - weight),
            value <= 0.0 ? 0.0 : Math.Min(1.0, weight / 0.5));
    }

    /// <summary>
    /// Always 0.8.
    /// </summary>
    public static readonly double DefaultRatio = Math.Max(0.8, 0.75);
}
