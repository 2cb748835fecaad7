/*
 * Turns a stream of level readings, optionally with per-band spectrum values, into smoothed
 * heights for a row of bars. Push adds up elapsed time, splits it into whole 20 ms steps and, for
 * each step, interpolates between the previous and current readings before calling Step. Step
 * tracks a noise floor and a decaying peak, turns the level into a 0–1 loudness, shapes it per bar
 * from the flattened spectrum or from distance to the centre, and eases each bar toward its
 * target. State carries across calls until Reset, which the constructor also runs.
 */
namespace Zendalin.Core.Overlay;

/// <summary>
/// 声谱胶囊波形条:按电平与平滑频谱逐 20ms 步推进各条高度;纯核心,可用假时钟驱动。
/// 有频谱时按频段归一并两端收窄,无频谱时按距中心线性衰减;重置 = 静止基线 <see cref="RestLevel"/>。
/// </summary>
public sealed class VoiceSpectrumWaveform
{
    /// 列数:= <see cref="WaveformBars.Count"/>。
    public const int BarCount = 13;
    public const double StepSeconds = 0.02;
    public const double ChimeLeadSeconds = 0.18;
    public const double ChimeTailSeconds = 0.05;
    /// <summary>
    /// Caps the time owed, so one Push runs at most 0.4 / 0.02 = 20 steps.
    /// </summary>
    public const double MaxCatchUpSeconds = 0.4;
    /// <summary>
    /// LevelFromDecibels maps -28 dB to (-28 + 56) / 56 = 0.5, and anything at or below -56 dB to
    /// 0.
    /// </summary>
    public const double DecibelFloor = -56;
    /// <summary>
    /// The floor closes 25% of the gap per step when the level drops but only 0.4% when it rises,
    /// so it settles on quiet input and lags behind loud input.
    /// </summary>
    public const double FloorFallRate = 0.25;
    public const double FloorRiseRate = 0.004;
    public const double FloorCeiling = 0.6;
    public const double SignalMargin = 0.02;
    public const double MinRange = 0.22;
    public const double PeakFallRate = 0.003;
    public const double Expansion = 1.6;
    public const double BandRange = 0.4;
    public const double BandFloor = 0.25;
    public const double BandMemorySeconds = 1.5;
    public const double BandMemoryGate = 0.05;
    public const double FlatFalloff = 0.3;
    public const double EdgeTaper = 0.45;
    /// <summary>
    /// Bars close 72% of the gap per step when rising and 20% when falling.
    /// </summary>
    public const double AttackRate = 0.72;
    public const double ReleaseRate = 0.20;
    /// <summary>
    /// Lowest target any bar is driven to, and the value Reset fills in.
    /// </summary>
    public const double RestLevel = 0.07;
    public const double WarmingOpacity = 0.45;
    public const double ReadyStaggerSeconds = 0.025;
    public const double ReadyFadeSeconds = 0.2;
    public const double OpenGrowFromScale = 0.5;
    public const double RevealSeconds = 0;
    public const string CapsuleTranslate = "#3375FF";
    public const string CapsuleAsk = "#855CFF";
    public const string CapsuleRefine = "#FF9E33";

    /// <summary>
    /// Push returns this same array, so a caller holding it sees later updates.
    /// </summary>
    private readonly double[] _bars;
    /// <summary>
    /// Null until the first Step, which seeds it with that step's level.
    /// </summary>
    private double? _floor;
    private double _peak;
    /// <summary>
    /// Long-term per-band average, rebuilt from the current bands whenever the band count changes.
    /// </summary>
    private double[]? _bandMemory;
    /// <summary>
    /// Work buffers reused across steps and reallocated only when the band count changes.
    /// </summary>
    private double[] _flattenedBands = [];
    private double[] _interpolatedBands = [];

    public VoiceSpectrumWaveform(int barCount = BarCount)
    {
        // A count of 0 or below still gives one bar.
        _bars = new double[Math.Max(1, barCount)];
        Reset();
    }

    /// 当前各条高度([0,1])。
    public IReadOnlyList<double> Bars => _bars;

    /// <summary>
    /// 把 dB(-56dB 至 0dB)线性映射到 [0,1] 电平。
    /// </summary>
    public static double LevelFromDecibels(double decibels) =>
        (Math.Clamp(decibels, DecibelFloor, 0) - DecibelFloor) / -DecibelFloor;

    /// <summary>
    /// 线性振幅转电平;振幅以 1e-5 为地板。
    /// </summary>
    public static double LevelFromAmplitude(double amplitude) =>
        LevelFromDecibels(20 * Math.Log10(Math.Max(amplitude, 1e-5)));

    /// <summary>
    /// 推进 <paramref name="elapsed"/> 秒(封顶 <see cref="MaxCatchUpSeconds"/>)。
    /// <paramref name="level"/> = 当前 [0,1] 电平;<paramref name="bands"/> = 当前平滑频谱
    /// (长度 0 = 无频谱)。
    /// </summary>
    public IReadOnlyList<double> Push(double level, IReadOnlyList<double>? bands = null, double elapsed = StepSeconds)
    {
        // NaN or infinite input becomes 0; other values clamp to [0,1].
        level = Normalized(level);
        double[] currentBands = new double[bands?.Count ?? 0];
        for (int i = 0; i < currentBands.Length; i++) currentBands[i] = Normalized(bands![i]);
        _pendingSeconds = Math.Min(_pendingSeconds + Math.Max(elapsed, 0), MaxCatchUpSeconds);
        // Example: 0.005 s pending plus 0.05 elapsed gives 0.055, so 2 steps run and 0.015 carries
        // over; the 1e-9 keeps an exact 0.04 from rounding down to 1 step.
        int steps = (int)(_pendingSeconds / StepSeconds + 1e-9);
        // With under one step pending the bars stay unchanged and these readings are not stored as
        // the last ones.
        if (steps <= 0) return _bars;
        _pendingSeconds -= steps * StepSeconds;
        // 电平与频谱在上次读数与本次读数之间逐步线性插值。
        double previousLevel = _lastLevel ?? level;
        // Earlier bands serve as the start only when the band count matches; otherwise
        // interpolation starts from the current bands.
        double[] previousBands = _lastBands is { Length: > 0 } pb && pb.Length == currentBands.Length
            ? pb : currentBands;
        if (_interpolatedBands.Length != currentBands.Length) _interpolatedBands = new double[currentBands.Length];
        for (int step = 1; step <= steps; step++)
        {
            // The final step lands exactly on the current reading.
            double mix = (double)step / steps;
            for (int i = 0; i < currentBands.Length; i++)
                _interpolatedBands[i] = previousBands[i] + (currentBands[i] - previousBands[i]) * mix;
            Step(previousLevel + (level - previousLevel) * mix, _interpolatedBands);
        }
        _lastLevel = level;
        _lastBands = currentBands.Length == 0 ? null : currentBands;
        return _bars;
    }

    /// 单步更新:跟踪地板与峰值包络,得出有效响度,再按频谱形状驱动各条。
    private void Step(double level, double[] bands)
    {
        double floor = _floor ?? level;
        double floorRate = level < floor ? FloorFallRate : FloorRiseRate;
        floor = Math.Min(FloorCeiling, floor + (level - floor) * floorRate);
        _floor = floor;
        _peak = Math.Max(level, _peak - PeakFallRate);
        double range = Math.Max(_peak - floor, MinRange);
        // Example: floor 0.3, peak 0.4, level 0.4 gives (0.4 - 0.3 - 0.02) / 0.22 ≈ 0.364, raised
        // to 1.6 ≈ 0.198; the 0.22 minimum range keeps small swings from reaching full height.
        double amount = Math.Pow(Math.Min(1, Math.Max(0, (level - floor - SignalMargin) / range)), Expansion);

        double[] shaped = bands;
        if (shaped.Length > 0)
        {
            // 频段记忆只在有声时缓慢跟随,用来去掉长期的频谱倾斜。
            if (_bandMemory == null || _bandMemory.Length != bands.Length) _bandMemory = (double[])bands.Clone();
            double[] memory = _bandMemory;
            // Memory moves only while amount exceeds 0.05, closing 0.02 / 1.5 ≈ 1.3% of the gap
            // per step.
            if (amount > BandMemoryGate)
            {
                double alpha = StepSeconds / BandMemorySeconds;
                for (int i = 0; i < bands.Length; i++) memory[i] += (bands[i] - memory[i]) * alpha;
            }
            double mean = 0;
            foreach (double value in memory) mean += value;
            mean /= memory.Length;
            if (_flattenedBands.Length != bands.Length) _flattenedBands = new double[bands.Length];
            // Subtracting each band's memory and adding the memory mean removes lasting per-band
            // offsets while keeping the overall level.
            for (int i = 0; i < bands.Length; i++) _flattenedBands[i] = bands[i] - memory[i] + mean;
            shaped = _flattenedBands;
        }
        double highest = double.NegativeInfinity;
        foreach (double value in shaped) highest = Math.Max(highest, value);
        double center = (_bars.Length - 1) / 2.0;
        for (int i = 0; i < _bars.Length; i++)
        {
            // Distance is 0 at the centre and 1 at either end; with one bar it stays 0.
            double distance = center > 0 ? Math.Abs(i - center) / center : 0;
            double shape;
            if (shaped.Length == 0)
            {
                // Without spectrum the shape falls linearly from 1 at the centre to 0.7 at the
                // ends.
                shape = 1 - FlatFalloff * distance;
            }
            else
            {
                // A bar's band value runs from 1 at the loudest shaped band down to 0 at 0.4 below
                // it; the 0.25 floor then applies, and the quadratic taper scales the ends to
                // 0.55.
                double band = Math.Min(1, Math.Max(0, 1 - (highest - BandAt(shaped, i)) / BandRange));
                shape = (BandFloor + (1 - BandFloor) * band) * (1 - EdgeTaper * distance * distance);
            }
            double target = Math.Max(RestLevel, amount * shape);
            // Example: target 0.5 from a bar at 0.07 rises by 0.72 × 0.43 ≈ 0.31 to about 0.38 in
            // one step.
            double response = target > _bars[i] ? AttackRate : ReleaseRate;
            _bars[i] += (target - _bars[i]) * response;
        }
    }

    /// <summary>把频段数据按位置线性插值到第 <paramref name="barIndex"/> 条。</summary>
    private double BandAt(double[] bands, int barIndex)
    {
        // One band fills every bar; a single bar reads the first band.
        if (bands.Length == 1 || _bars.Length == 1) return bands[0];
        // Example with 13 bars and 5 bands: bar 3 maps to 3 × 4 / 12 = 1.0, returning band 1
        // alone; bar 4 maps to 1.333, mixing bands 1 and 2 at 2:1.
        double source = (double)barIndex * (bands.Length - 1) / (_bars.Length - 1);
        int left = (int)source, right = Math.Min(left + 1, bands.Length - 1);
        double weight = source - left;
        return bands[left] * (1 - weight) + bands[right] * weight;
    }

    /// <summary>
    /// Time left over from earlier Push calls that has not yet made a whole step.
    /// </summary>
    private double _pendingSeconds;
    /// <summary>
    /// Readings from the last Push that ran at least one step, used as the start of the next
    /// interpolation.
    /// </summary>
    private double? _lastLevel;
    private double[]? _lastBands;

    private static double Normalized(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>
    /// 清零重置:各条回到静止基线,清空包络、插值与频段记忆。
    /// </summary>
    public void Reset()
    {
        Array.Fill(_bars, RestLevel);
        _floor = null;
        _peak = 0;
        _lastLevel = null;
        _lastBands = null;
        _pendingSeconds = 0;
        _bandMemory = null;
    }
}
