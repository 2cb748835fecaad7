/*
 * Shared bar height limits, plus per-bar opacities whose count follows the spectrum waveform's bar
 * count.
 */
namespace Zendalin.Core.Overlay;

/// 波形条的公共尺寸与逐条不透明度。
public static class WaveformBars
{
    public const double MaxHeight = 28;
    public const double MinHeight = 3;

    public static int Count => VoiceSpectrumWaveform.BarCount;

    /// 中间最亮(0.98),向两端线性减到 0.80。
    public static IReadOnlyList<double> Opacities()
    {
        double center = (Count - 1) / 2.0;
        // With 13 bars, bar 0 gets 0.98 - 0.18 = 0.80.
        return [.. Enumerable.Range(0, Count).Select(i => 0.98 - Math.Abs(i - center) / Math.Max(center, 1) * 0.18)];
    }
}
