/*
 * Builds the timing curve for a thinking progress indicator. Make stretches a fixed ten-unit
 * keyframe table by a factor taken from the recording length and task kind. ProgressAt reads
 * progress for an elapsed time, easing each segment with a cubic Bézier. Progress rises quickly to
 * 0.8 after the first scaled unit, then creeps toward 0.99 and never reaches 1.
 * ThinkingProgressClock holds the frame rate and the fixed completion and fade durations.
 */
using System.Linq;
namespace Zendalin.Core.Overlay;

public sealed record ThinkingProgressTiming
{
    public enum TaskKind
    {
        Dictate,
        Ask
    }

    public readonly record struct Keyframe(double Time, double Progress);

    public const double AskTaskScale = 1.8;
    public const double MinScale = 1;
    public const double MaxScale = 8;
    public const double DurationScaleThresholdSeconds = 12;
    public const double DurationScaleDivisorSeconds = 24;
    public const double MaxDurationScale = 7;

    private static readonly Keyframe[] BaseKeyframes =
    [
        new Keyframe(0, 0),
        new Keyframe(1, 0.8),
        new Keyframe(2, 0.9),
        new Keyframe(3, 0.95),
        new Keyframe(4, 0.97),
        new Keyframe(5, 0.98),
        new Keyframe(10, 0.99)
    ];

    public IReadOnlyList<Keyframe> Keyframes { get; }

    private ThinkingProgressTiming(IReadOnlyList<Keyframe> keyframes)
    {
        Keyframes = keyframes;
    }

    /// <summary>
    /// Make always produces seven keyframes, so the fallback of 10 applies only to an empty list.
    /// </summary>
    public double TotalDuration => Keyframes.Count > 0 ? Keyframes[^1].Time : 10;

    public static ThinkingProgressTiming Make(TaskKind taskKind, int? recordingDurationMs)
    {
        var durationScale = DurationScale(recordingDurationMs);
        var taskScale = taskKind == TaskKind.Ask ? AskTaskScale : 1;
        // The product is clamped to 1–8. Example: an Ask task after a 36-second recording gets
        // duration scale 2, times 1.8 = 3.6, so the last keyframe lands at 36.
        var scale = Math.Min(MaxScale, Math.Max(MinScale, durationScale * taskScale));
        IReadOnlyList<Keyframe> scaled = [.. BaseKeyframes.Select(keyframe => new Keyframe(keyframe.Time * scale, keyframe.Progress))];
        return new ThinkingProgressTiming(scaled);
    }

    public double ProgressAt(double elapsed)
    {
        // Non-positive time gives 0, and any time past the last keyframe holds that keyframe's
        // progress.
        if (elapsed <= 0 || Keyframes.Count == 0)
        {
            return 0;
        }

        var final = Keyframes[^1];
        if (elapsed >= final.Time)
        {
            return final.Progress;
        }

        // Scans linearly for the first keyframe at or after elapsed and interpolates from the one
        // before it.
        for (var index = 1; index < Keyframes.Count; index++)
        {
            if (elapsed > Keyframes[index].Time)
            {
                continue;
            }

            var from = Keyframes[index - 1];
            var to = Keyframes[index];
            var span = to.Time - from.Time;
            // Guards against zero-length segments where two keyframes share a time.
            if (span <= 0)
            {
                return to.Progress;
            }

            var localLinear = (elapsed - from.Time) / span;
            var localEased = CubicBezierY(localLinear);
            return from.Progress + (to.Progress - from.Progress) * localEased;
        }

        return final.Progress;
    }

    /// <summary>
    /// Recordings up to 12 s keep scale 1. Beyond that, the scale grows by 1 for every 24 s and
    /// caps at 7, which is reached at 156 s. Null or negative durations count as zero.
    /// </summary>
    public static double DurationScale(int? recordingDurationMs)
    {
        var durationSeconds = Math.Max(0, (recordingDurationMs ?? 0) / 1000.0);
        if (durationSeconds <= DurationScaleThresholdSeconds)
        {
            return 1;
        }

        return Math.Min(
            MaxDurationScale,
            1 + (durationSeconds - DurationScaleThresholdSeconds) / DurationScaleDivisorSeconds);
    }

    private static double CubicBezierY(double time)
    {
        var normalized = Math.Min(Math.Max(time, 0), 1);
        if (normalized <= 0 || normalized >= 1)
        {
            return normalized;
        }

        // Uses the curve with controls (0.42,0) and (0.58,1), the CSS ease-in-out. The input x is
        // first inverted to a curve parameter, then y is evaluated at that parameter.
        return CubicBezier(CubicParameter(normalized), 0, 1);
    }

    /// <summary>
    /// Bisects for the parameter whose x matches the input, which works because x rises steadily
    /// for these controls. If the 1e-6 tolerance is not met sooner, 28 halvings narrow the interval
    /// to about 4e-9.
    /// </summary>
    private static double CubicParameter(double x)
    {
        const double EpsilonX = 1e-6;
        var lower = 0.0;
        var upper = 1.0;
        var guess = x;
        for (var iteration = 0; iteration < 28; iteration++)
        {
            var fitted = CubicBezier(guess, 0.42, 0.58);
            if (Math.Abs(fitted - x) < EpsilonX)
            {
                return guess;
            }

            if (fitted < x)
            {
                lower = guess;
            }
            else
            {
                upper = guess;
            }

            guess = (lower + upper) / 2;
        }

        return guess;
    }

    /// <summary>
    /// Evaluates one axis of a cubic Bézier whose endpoints are 0 and 1.
    /// </summary>
    private static double CubicBezier(double parameter, double control1, double control2)
    {
        var inverse = 1 - parameter;
        return 3 * inverse * inverse * parameter * control1
               + 3 * inverse * parameter * parameter * control2
               + parameter * parameter * parameter;
    }
}

public static class ThinkingProgressClock
{
    /// <summary>
    /// At 60 fps, a frame lasts about 16.7 ms.
    /// </summary>
    public static TimeSpan FrameInterval => TimeSpan.FromSeconds(1.0 / PreferredFramesPerSecond);
    public static TimeSpan CompleteDuration => TimeSpan.FromMilliseconds(200);
    public static TimeSpan FadeDuration => TimeSpan.FromMilliseconds(200);

    public const int PreferredFramesPerSecond = 60;
}
