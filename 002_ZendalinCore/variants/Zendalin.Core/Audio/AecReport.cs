namespace Zendalin.Core.Audio;

/// <summary>
/// 回声消除（AEC）自测报告：由消除前的麦克能量与消除后的残差能量折算抑制量并给出结论
/// （可测核心，各宿主复用同一口径）。
///
/// <para><b>残留能量折算口径</b>：</para>
/// <code>
/// suppressionDb = min(60, 20·log10(directRms / residualRms))
/// residualRms ≤ 0 → 记 60 dB 封顶；directRms ≤ 0 → NotRun
/// </code>
/// <para>结论：&lt;10 dB → Failed；10-20 dB → Weak；≥20 dB → Passed。</para>
/// </summary>
public sealed record AecReport
{
    /// <summary>上限 / 残留≤0 时的封顶值（dB）。</summary>
    public const double MaxSuppressionDb = 60;

    /// <summary>结论线：抑制量 ≥10 dB 为「已抑制」。</summary>
    public const double FailedBelowDb = 10;

    /// <summary>结论线：抑制量 ≥20 dB 为「充分抑制」；10-20 → weak。</summary>
    public const double WeakBelowDb = 20;

    /// <summary>普通构造：逐项字面量。</summary>
    public AecReport(double DirectRms, double ResidualRms, double SuppressionDb, AecVerdict Verdict)
    {
        this.DirectRms = DirectRms;
        this.ResidualRms = ResidualRms;
        this.SuppressionDb = SuppressionDb;
        this.Verdict = Verdict;
    }

    public double DirectRms { get; init; }

    public double ResidualRms { get; init; }

    public double SuppressionDb { get; init; }

    public AecVerdict Verdict { get; init; }

    /// <summary>能量 = 均方根（RMS，与 VAD/harness 同 proxy）；入参 PCM16 LE mono bytes。
    /// 奇数尾字节丢弃。</summary>
    public static double Rms(byte[] pcm16)
    {
        ArgumentNullException.ThrowIfNull(pcm16);
        // Each sample takes two bytes, so an odd trailing byte is never counted.
        int samples = pcm16.Length / 2;
        if (samples == 0) return 0;
        double sum = 0;
        for (int i = 0; i < samples; i++)
        {
            // The low byte comes first (little-endian), and the short cast restores the sign, so
            // 0xFF,0xFF reads as -1.
            short s = (short)(pcm16[i * 2] | (pcm16[i * 2 + 1] << 8));
            sum += (double)s * s;
        }
        return Math.Sqrt(sum / samples);
    }

    /// <summary>两能量 → 报告。
    /// directRms = AEC 前的麦克能量，residualRms = AEC 后的残差能量；
    /// suppressionDb = 20·log10(directRms / residualRms)，上限 60 dB；残留≤0 记 60 dB 封顶；
    /// directRms≤0 → NotRun。</summary>
    public static AecReport Evaluate(double directRms, double residualRms)
    {
        // With no microphone energy there is no ratio to take, so the report is NotRun with 0 dB.
        if (directRms <= 0)
            return new AecReport(directRms, residualRms, 0, AecVerdict.NotRun);

        // A zero residual would make the log infinite, so it is recorded at the 60 dB cap. For
        // example, 1000 over 100 gives 20·log10(10) = 20 dB.
        double suppression = residualRms <= 0
            ? MaxSuppressionDb
            : Math.Min(MaxSuppressionDb, WeakBelowDb * Math.Log10(directRms / residualRms));
        // Boundaries round upward: exactly 10 dB counts as Weak and exactly 20 dB counts as
        // Passed.
        AecVerdict verdict = suppression < FailedBelowDb ? AecVerdict.Failed
            : suppression < WeakBelowDb ? AecVerdict.Weak : AecVerdict.Passed;
        return new AecReport(directRms, residualRms, suppression, verdict);
    }
}
