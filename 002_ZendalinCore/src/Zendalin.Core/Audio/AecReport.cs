/*
 * Measures how much echo cancellation lowered a signal. Rms turns little-endian PCM16 bytes into a
 * level, and Evaluate compares the direct and residual levels to give decibels of suppression,
 * capped at MaxSuppressionDb, and a verdict from the two thresholds.
 */
namespace Zendalin.Core.Audio;

public enum AecVerdict
{
    NotRun,
    Failed,
    Weak,
    Good,
}

/// <summary>
/// How strongly echo cancellation suppressed the directly captured signal.
/// </summary>
public sealed record AecReport(double DirectRms, double ResidualRms, double SuppressionDb, AecVerdict Verdict)
{
    public const double MaxSuppressionDb = 60;
    public const double FailedBelowDb = 10;
    public const double WeakBelowDb = 20;

    /// <summary>RMS of little-endian PCM16 samples, in raw sample units.</summary>
    public static double Rms(byte[] pcm16)
    {
        ArgumentNullException.ThrowIfNull(pcm16);
        // An odd trailing byte is ignored, so empty or one-byte input gives 0.
        int samples = pcm16.Length / 2;
        if (samples == 0) return 0;
        double sum = 0;
        for (int i = 0; i < samples; i++)
        {
            // The cast to short restores the sign, e.g. bytes 0x00, 0xFF give -256.
            short value = (short)((pcm16[i * 2] & 0xff) | (pcm16[i * 2 + 1] << 8));
            sum += (double)value * value;
        }
        return Math.Sqrt(sum / samples);
    }

    public static AecReport Evaluate(double directRms, double residualRms)
    {
        // With no direct signal there is nothing to measure.
        if (directRms <= 0) return new AecReport(directRms, residualRms, 0, AecVerdict.NotRun);

        // A silent residual would divide by zero, so it counts as the full 60 dB. For example,
        // direct 1000 and residual 100 give 20 dB, which is Good because only values below 20 are
        // Weak.
        double suppression = residualRms <= 0
            ? MaxSuppressionDb
            : Math.Min(MaxSuppressionDb, 20 * Math.Log10(directRms / residualRms));
        AecVerdict verdict = suppression < FailedBelowDb
            ? AecVerdict.Failed
            : suppression < WeakBelowDb ? AecVerdict.Weak : AecVerdict.Good;
        return new AecReport(directRms, residualRms, suppression, verdict);
    }
}
