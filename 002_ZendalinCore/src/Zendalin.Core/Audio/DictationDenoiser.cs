/*
 * Reduces steady background noise in PCM16 dictation sampled at SampleRate. DenoiseIfNoisyPcm16
 * decodes the bytes, and DenoiseIfNoisy asks ShouldDenoise whether the clip's length and loudness
 * range qualify; only then does it run Denoise, so audio that is too short, too long, silent or
 * already clean comes back as null. Denoise makes three passes over padded float samples: smoothed
 * power spectra every 256 samples, a per-bin low-percentile noise floor around every fifth of
 * those frames, and a 128-hop pass that scales each bin by a smoothed Wiener-style gain and
 * overlap-adds the result. Every pass shares the table-driven in-place Fft.
 */
namespace Zendalin.Core.Audio;

public static class DictationDenoiser
{
    /// <summary>
    /// FloorDb is the lowest gain any bin can get (-18 dB, about 0.126). GateRangeDb is the
    /// loudness range below which a clip counts as noisy.
    /// </summary>
    public sealed record Options(double FloorDb = -18, double GateRangeDb = 20);

    public const int Frame = 512;
    public const int Hop = 128;
    public const int NoiseHop = 256;
    /// <summary>
    /// Bins is Frame / 2 + 1 because the spectrum of a real frame is mirrored, so bins 0 through
    /// 256 hold all of it.
    /// </summary>
    public const int Bins = 257;
    public const double SampleRate = 16000;
    private const double NoiseSmoothingSeconds = 0.024;
    private const double FloorPercentile = 0.2;
    private const double FloorBias = 1.3;
    private const double FloorWindowSeconds = 1.5;
    private const int FloorDecimation = 5;
    private const int FloorStride = 2;
    private const double GainSmoothing = 0.94;
    /// <summary>
    /// At 16 kHz, MinSamples is 0.3 s and MaxSamples is 60 s; ShouldDenoise treats both bounds as
    /// inclusive.
    /// </summary>
    public const int MinSamples = 4800;
    /// <summary>
    /// ActiveRms decides which 20 ms windows count toward the loudness range. The 95th-percentile
    /// window must reach SilentRms, or the clip is treated as silent.
    /// </summary>
    private const double SilentRms = 1e-4;
    private const double ActiveRms = 3e-5;
    public const int MaxSamples = 960000;

    private static readonly double[] forwardCos;
    private static readonly double[] forwardSin;
    private static readonly int[] reversedBits;
    private static readonly double[] window;

    static DictationDenoiser()
    {
        // Only the first half turn is stored, because Fft indexes these tables with n * (Frame /
        // size), which stays below 256.
        forwardCos = new double[NoiseHop];
        forwardSin = new double[NoiseHop];

        for (int n = 0; n < NoiseHop; n++)
        {
            forwardCos[n] = Math.Cos(2 * Math.PI * n / Frame);
            forwardSin[n] = Math.Sin(2 * Math.PI * n / Frame);
        }

        // Frame is 512, so each index is reversed over 9 bits; for example, 1 becomes 256.
        int bits = (int)Math.Round(Math.Log2(Frame));
        reversedBits = new int[Frame];
        for (int n = 0; n < Frame; n++)
        {
            int reversed = 0;
            for (int bit = 0; bit < bits; bit++)
                reversed |= ((n >> bit) & 1) << bits - 1 - bit;
            reversedBits[n] = reversed;
        }

        window = new double[Frame];
        // This is a square-root periodic Hann window. It is applied at both analysis and
        // synthesis, so their product is a Hann window.
        for (int n = 0; n < Frame; n++) window[n] = Math.Sqrt(.5 - .5 * Math.Cos(2 * Math.PI * n / Frame));
    }

    public static double LoudnessRangeDb(short[] pcm)
    {
        // Windows are 320 samples (20 ms) long. A shorter tail is dropped, and fewer than 320
        // samples gives 0.
        int windows = pcm.Length / 320;
        if (windows == 0) return 0;
        double[] rms = new double[windows];
        for (int i = 0; i < windows; i++)
        {
            double sum = 0;
            int start = i * 320;
            for (int j = 0; j < 320; j++)
            {
                double value = pcm[start + j];
                sum += value * value;
            }
            rms[i] = Math.Sqrt(sum / 320) / 32768.0;
        }

        // Near-silent windows are excluded so that pauses do not widen the range. If no window
        // reaches ActiveRms, the range is infinite, which fails the gate.
        double[] active = Array.FindAll(rms, value => value >= ActiveRms);
        if (active.Length == 0) return double.PositiveInfinity;
        Array.Sort(active);
        // Indexes are floored and clamped; e.g. 20 active windows put p10 at index 2 and p95 at
        // index 19.
        double p10 = active[(int)Math.Min(active.Length - 1, Math.Floor(.10 * active.Length))];
        double p95 = active[(int)Math.Min(active.Length - 1, Math.Floor(.95 * active.Length))];
        // A small range means the quiet parts sit close to the loud ones, which is the case
        // treated as noisy. The 1e-7 terms keep the ratio finite.
        return p95 < SilentRms ? double.PositiveInfinity : 20 * Math.Log10((p95 + 1e-7) / (p10 + 1e-7));
    }

    public static bool ShouldDenoise(short[] pcm, Options? options = null)
    {
        if (pcm.Length < MinSamples || pcm.Length > MaxSamples) return false;
        options ??= new Options();
        // A silent clip yields infinity, which is never below the gate, so silent audio is not
        // denoised.
        return LoudnessRangeDb(pcm) < options.GateRangeDb;
    }

    public static short[]? DenoiseIfNoisy(short[] pcm, Options? options = null) =>
        ShouldDenoise(pcm, options) ? Denoise(pcm, options) : null;

    /// <summary>
    /// PCM16 LE bytes in and out. Returns null when the audio is not eligible — too short,
    /// too long, or already clean — so the caller can encode the original unchanged.
    /// </summary>
    public static byte[]? DenoiseIfNoisyPcm16(byte[] pcm, Options? options = null)
    {
        // The decoded-sample ceiling applies to bytes too.
        if (pcm.Length / 2 > MaxSamples) return null;

        // An odd trailing byte is dropped, and the cast to short keeps the sign of the high byte.
        short[] samples = new short[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)((pcm[i * 2] & 0xff) | (pcm[i * 2 + 1] << 8));

        short[]? denoised = DenoiseIfNoisy(samples, options);
        if (denoised is null) return null;

        // The output has the same sample count as the input and is written back little-endian.
        byte[] output = new byte[denoised.Length * 2];
        for (int i = 0; i < denoised.Length; i++)
        {
            output[i * 2] = (byte)(denoised[i] & 0xff);
            output[i * 2 + 1] = (byte)((denoised[i] >> 8) & 0xff);
        }
        return output;
    }

    public static short[] Denoise(short[] pcm, Options? options = null)
    {
        int count = pcm.Length;
        // A shorter clip is returned as the same array, not as a copy.
        if (count < MinSamples) return pcm;
        options ??= new Options();
        double floor = Math.Pow(10, options.FloorDb / 20);
        var previousGain = new double[Bins];
        var previousObserved = new double[Bins];
        // Starting every bin at gain 1 and ratio 1 makes the first frame's estimate at least 0.94,
        // so its gain is at least about 0.48.
        Array.Fill(previousGain, 1);
        Array.Fill(previousObserved, 1);

        // A full Frame of zeros on each side gives the first and last samples complete window
        // overlap. Samples are scaled to [-1, 1).
        var padded = new float[count + 2 * Frame];
        for (int n = 0; n < count; n++) padded[Frame + n] = (float)(pcm[n] / 32768.0);

        // For example, 4800 samples give a padded length of 5824, so noiseFrames = 1 + 5312 / 256
        // = 21.
        int noiseFrames = 1 + (padded.Length - Frame) / NoiseHop;
        var maskingNoise = new float[noiseFrames * Bins];
        var real = new double[Frame];
        var imaginary = new double[Frame];
        // The per-frame factor is exp(-256 / 384), about 0.51, which is a 24 ms time constant at
        // 256-sample steps.
        double noiseMemory = Math.Exp(-NoiseHop / (NoiseSmoothingSeconds * SampleRate));
        for (int frame = 0; frame < noiseFrames; frame++)
        {
            int start = frame * NoiseHop;
            for (int n = 0; n < Frame; n++)
            {
                real[n] = padded[start + n] * window[n];
                imaginary[n] = 0;
            }
            Fft(real, imaginary, false);

            int noiseOffset = frame * Bins;
            for (int bin = 0; bin < Bins; bin++)
            {
                double current = real[bin] * real[bin] + imaginary[bin] * imaginary[bin];
                // The first frame seeds the smoothing. Each later frame blends with the previous
                // frame's value for the same bin.
                maskingNoise[noiseOffset + bin] = frame == 0
                    ? (float)current
                    : (float)(noiseMemory * maskingNoise[noiseOffset - Bins + bin] + (1 - noiseMemory) * current);
            }
        }

        // Noise floor: a low percentile of every other smoothed frame around each decimated centre.
        int halfWindow = (int)Math.Round(FloorWindowSeconds * SampleRate / NoiseHop, MidpointRounding.AwayFromZero);
        // halfWindow is round(93.75) = 94 frames, about 1.5 s on each side. One floor estimate is
        // kept per 5 noise frames, rounding up, so 21 frames give 5.
        int floorFrames = (noiseFrames + FloorDecimation - 1) / FloorDecimation;
        var floorEstimate = new float[floorFrames * Bins];
        // A full window visits 188 / 2 + 1 = 95 frames, so rank is at most 19 and 96 slots
        // suffice.
        var smallest = new float[(2 * halfWindow + 1) / FloorStride + 2];
        for (int floorFrame = 0; floorFrame < floorFrames; floorFrame++)
        {
            // The centre sits mid-block (offset 2) and is clamped for the last block. The window
            // is clipped at both ends.
            int center = Math.Min(noiseFrames - 1, floorFrame * FloorDecimation + FloorDecimation / 2);
            int first = Math.Max(0, center - halfWindow);
            int last = Math.Min(noiseFrames - 1, center + halfWindow);
            int samples = (last - first) / FloorStride + 1;
            // This picks the 20th percentile of the visited frames. For example, with 21 noise
            // frames, floorFrame 0 spans frames 0 to 20 and visits 11 of them, so rank is 2 and
            // the third smallest value is used.
            int rank = Math.Min(samples - 1, (int)Math.Floor(FloorPercentile * samples));
            for (int bin = 0; bin < Bins; bin++)
            {
                int kept = 0;
                for (int frame = first; frame <= last; frame += FloorStride)
                {
                    float value = maskingNoise[frame * Bins + bin];
                    int slot;
                    // smallest[0..rank] holds, in ascending order, the rank + 1 smallest values
                    // seen so far. A new value is appended while there is room; after that, it
                    // replaces the current largest only if it is smaller.
                    if (kept <= rank) slot = kept++;
                    else if (value < smallest[rank]) slot = rank;
                    else continue;

                    // Larger entries shift up one slot to keep the order sorted.
                    for (; slot > 0 && smallest[slot - 1] > value; slot--) smallest[slot] = smallest[slot - 1];
                    smallest[slot] = value;
                }
                // Adding 1e-14 keeps the later division from being by zero in an all-zero stretch.
                floorEstimate[floorFrame * Bins + bin] = (float)(smallest[rank] * FloorBias + 1e-14);
            }
        }

        var denoised = new float[padded.Length];
        // The hop is 128 of 512, a 75% overlap; e.g. 5824 padded samples give 1 + 5312 / 128 = 42
        // frames.
        int frames = 1 + (padded.Length - Frame) / Hop;
        for (int frame = 0; frame < frames; frame++)
        {
            int start = frame * Hop;
            for (int n = 0; n < Frame; n++)
            {
                real[n] = padded[start + n] * window[n];
                imaginary[n] = 0;
            }
            Fft(real, imaginary, false);

            // Maps this frame to the noise frame containing its start and then to that frame's
            // floor block, clamped at the end.
            int noiseFrame = Math.Min(noiseFrames - 1, start / NoiseHop);
            int floorFrame = Math.Min(floorFrames - 1, noiseFrame / FloorDecimation);
            int floorOffset = floorFrame * Bins;
            for (int bin = 0; bin < Bins; bin++)
            {
                // This is the frame's power relative to the noise floor, where 1 means it sits at
                // the floor.
                double observed = (real[bin] * real[bin] + imaginary[bin] * imaginary[bin]) / floorEstimate[floorOffset + bin];
                // The estimate takes 94% from last frame's cleaned level (gain squared times its
                // ratio) and 6% from this frame's excess over the floor.
                double posteriorSignalToNoise = GainSmoothing * previousGain[bin] * previousGain[bin] * previousObserved[bin]
                    + (1 - GainSmoothing) * Math.Max(observed - 1, 0);
                // The gain is SNR / (1 + SNR), never below floor; e.g. SNR 3 gives 0.75 and SNR 0
                // gives about 0.126.
                double gain = Math.Max(posteriorSignalToNoise / (1 + posteriorSignalToNoise), floor);
                previousGain[bin] = gain;
                previousObserved[bin] = observed;

                real[bin] *= gain;
                imaginary[bin] *= gain;
                // Mirrored bins get the same gain so the spectrum stays conjugate-symmetric and
                // the inverse comes out real. Bins 0 and 256 have no separate mirror.
                if (bin > 0 && bin < NoiseHop)
                {
                    real[Frame - bin] *= gain;
                    imaginary[Frame - bin] *= gain;
                }
            }
            Fft(real, imaginary, true);
            // The synthesis window is applied before overlap-add, and the imaginary part is
            // dropped.
            for (int n = 0; n < Frame; n++) denoised[start + n] = (float)(denoised[start + n] + real[n] * window[n]);
        }

        var output = new short[count];
        for (int n = 0; n < count; n++)
        {
            // The squared windows at 75% overlap sum to 2, hence the halving. This also skips the
            // leading Frame of padding, rounds half up and clamps to the short range.
            double rounded = Math.Floor(denoised[Frame + n] / 2.0 * 32768 + .5);
            output[n] = rounded > 32767 ? (short)32767 : rounded < short.MinValue ? short.MinValue : (short)rounded;
        }
        return output;
    }

    private static void Fft(double[] real, double[] imaginary, bool inverse)
    {
        for (int n = 0; n < Frame; n++)
        {
            int reversed = reversedBits[n];
            // Bit-reversal reordering swaps each pair once, from its smaller index.
            if (reversed <= n) continue;
            (real[n], real[reversed]) = (real[reversed], real[n]);
            (imaginary[n], imaginary[reversed]) = (imaginary[reversed], imaginary[n]);
        }

        // Radix-2 butterflies run with the span doubling from 2 to Frame. Both arrays are
        // overwritten in place and must hold at least Frame values.
        for (int size = 2; size <= Frame; size <<= 1)
        {
            int half = size >> 1;
            // step strides the twiddle table. For example, size 2 has step 256 and only n = 0, so
            // the butterfly is a plain sum and difference.
            int step = Frame / size;
            for (int start = 0; start < Frame; start += size)
            {
                for (int n = 0; n < half; n++)
                {
                    double cosine = forwardCos[n * step];
                    // The forward transform rotates by e^(-i theta) and the inverse by e^(+i
                    // theta).
                    double sine = inverse ? forwardSin[n * step] : -forwardSin[n * step];
                    int even = start + n;
                    int odd = even + half;
                    double rotatedReal = real[odd] * cosine - imaginary[odd] * sine;
                    double rotatedImaginary = real[odd] * sine + imaginary[odd] * cosine;
                    real[odd] = real[even] - rotatedReal;
                    imaginary[odd] = imaginary[even] - rotatedImaginary;
                    real[even] += rotatedReal;
                    imaginary[even] += rotatedImaginary;
                }
            }
        }

        // Only the inverse divides by Frame, so a forward pass followed by an inverse pass returns
        // the input.
        if (!inverse) return;
        for (int n = 0; n < Frame; n++)
        {
            real[n] /= Frame;
            imaginary[n] /= Frame;
        }
    }
}
