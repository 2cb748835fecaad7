namespace Zendalin.Core.Audio;

/// <summary>
/// Pure duck arithmetic, so the policy can be unit tested without a Windows
/// audio session.
/// </summary>
public static class AudioDuckPolicy
{
    /// <summary>Duck to 20% of the current level.</summary>
    public const float DuckFraction = 0.2f;

    /// <summary>
    /// At or below this a session is already quiet enough and is left alone;
    /// a ducked level never goes below it.
    /// </summary>
    public const float MinAudibleVolume = 0.05f;

    /// <summary>Restore only if the level was not externally changed during the duck.</summary>
    public const float RestoreTolerance = 0.02f;

    /// <summary>
    /// The value to apply when ducking, or null when the current level should
    /// be left alone.
    /// </summary>
    public static float? DuckedVolume(float current)
    {
        // NaN, infinity and already quiet levels return null, so nothing is changed.
        if (!float.IsFinite(current) || current <= MinAudibleVolume) return null;
        // For example, 0.8 ducks to 0.16, while 0.1 would give 0.02 and is raised to 0.05.
        return MathF.Max(current * DuckFraction, MinAudibleVolume);
    }

    /// <summary>
    /// If the level moved by more than 0.02 during the duck, that level is kept.
    /// </summary>
    public static bool ShouldRestore(float current, float ducked)
        => float.IsFinite(current) && MathF.Abs(current - ducked) <= RestoreTolerance;
}
