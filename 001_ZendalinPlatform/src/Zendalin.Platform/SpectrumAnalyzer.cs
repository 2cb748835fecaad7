namespace Zendalin.Platform;

/// <summary>
/// 录音时的频谱波段:取一段 16bit PCM 的最后一窗做 FFT,按对数间隔分成若干频段,
/// 每段给出 0..1 的能量(满幅正弦为 1,-60 dB 及以下为 0)。
/// </summary>
public sealed class SpectrumAnalyzer
{
    private const int FftSize = 512;
    private const double LowestFrequency = 80.0;
    private const double FloorDb = -60.0;

    // 满幅正弦经 Hann 窗后的峰值功率,用来把功率归一到 0 dB。
    private const double FullScalePower = (FftSize / 4.0) * (FftSize / 4.0);

    private readonly double[] _window = new double[FftSize];
    private readonly double[] _re = new double[FftSize];
    private readonly double[] _im = new double[FftSize];
    private readonly int[] _edges;

    public SpectrumAnalyzer(int sampleRate, int bands)
    {
        for (int i = 0; i < FftSize; i++)
        {
            _window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1));
        }

        // 第 b 段覆盖 FFT 下标 [_edges[b], _edges[b + 1]),从 LowestFrequency 到奈奎斯特频率等比划分。
        double nyquist = sampleRate / 2.0;
        _edges = new int[bands + 1];
        for (int b = 0; b <= bands; b++)
        {
            double frequency = LowestFrequency * Math.Pow(nyquist / LowestFrequency, (double)b / bands);
            _edges[b] = Math.Clamp((int)Math.Round(frequency / nyquist * (FftSize / 2)), 1, FftSize / 2);
        }
    }

    public double[] AnalyzePcm16(byte[] buffer, int count)
    {
        int samples = Math.Min(count, buffer.Length) / 2;
        int start = Math.Max(0, samples - FftSize);
        for (int i = 0; i < FftSize; i++)
        {
            int index = start + i;
            double sample = index < samples
                ? unchecked((short)(buffer[2 * index] | (buffer[2 * index + 1] << 8))) / 32768.0
                : 0.0;
            _re[i] = sample * _window[i];
            _im[i] = 0.0;
        }

        Transform(_re, _im);

        var bands = new double[_edges.Length - 1];
        for (int b = 0; b < bands.Length; b++)
        {
            int from = _edges[b];
            int to = Math.Max(_edges[b + 1], from + 1);
            double power = 0.0;
            for (int k = from; k < to; k++)
            {
                power += _re[k] * _re[k] + _im[k] * _im[k];
            }
            double db = 10.0 * Math.Log10(power / (to - from) / FullScalePower + 1e-12);
            bands[b] = Math.Clamp(1.0 - db / FloorDb, 0.0, 1.0);
        }
        return bands;
    }

    /// <summary>原地基 2 FFT。</summary>
    private static void Transform(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int length = 2; length <= n; length <<= 1)
        {
            double angle = -2 * Math.PI / length;
            for (int i = 0; i < n; i += length)
            {
                for (int k = 0; k < length / 2; k++)
                {
                    double wr = Math.Cos(angle * k);
                    double wi = Math.Sin(angle * k);
                    int a = i + k;
                    int c = a + length / 2;
                    double tr = re[c] * wr - im[c] * wi;
                    double ti = re[c] * wi + im[c] * wr;
                    re[c] = re[a] - tr;
                    im[c] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }
    }
}
