/*
 * Positions and draws an expanding ring effect centred on a capsule point. Layout fits a panel of
 * at most 640×380 inside a work area and reports the capsule centre relative to that panel. The
 * caller then passes the panel size and that origin to Render. Render clears a caller-owned
 * 4-byte-per-pixel buffer and draws a ring whose radius grows with age. It colours the ring from
 * up to four hex strings through ParseColor and Mix, and returns false when the frame is known to
 * be empty so the caller can skip it.
 */
using System.Globalization;

namespace Zendalin.Core.Overlay;

public static class SurfaceWave
{
    public const double MaxWidth = 640;
    public const double MaxHeight = 380;
    public const double CapsuleLift = 96;

    public readonly record struct Area(double Left, double Top, double Width, double Height);
    public readonly record struct Placement(Area Panel, double OriginX, double OriginY);

    /// <summary>
    /// Returns null when the work area has no room in either axis. Example: work area
    /// (0,0,1920,1080) and capsule centre (960,1000) give width 640, height 380, left 640 and top
    /// min(716, 700) = 700, so the origin inside the panel is (320, 300).
    /// </summary>
    public static Placement? Layout(Area workArea, double capsuleCenterX, double capsuleCenterY)
    {
        var width = Math.Min(MaxWidth, workArea.Width);
        var height = Math.Min(MaxHeight, workArea.Height);
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        // Centres the panel horizontally on the capsule, then clamps it so it stays within the
        // work area's left and right edges.
        var left = Math.Min(Math.Max(capsuleCenterX - width / 2, workArea.Left), workArea.Left + workArea.Width - width);
        // The panel's bottom sits CapsuleLift below the capsule centre, and the same clamp keeps
        // the panel within the work area's top and bottom.
        var top = Math.Min(Math.Max(capsuleCenterY + CapsuleLift - height, workArea.Top), workArea.Top + workArea.Height - height);
        return new Placement(new Area(left, top, width, height), capsuleCenterX - left, capsuleCenterY - top);
    }

    /// <summary>
    /// Accepts only '#' followed by six hex digits; null, other lengths or non-hex text fall back
    /// to white. For example, '#FF8000' yields (1, about 0.502, 0).
    /// </summary>
    public static (float R, float G, float B) ParseColor(string? hex)
    {
        var value = 0xFFFFFFu;
        if (hex is { Length: 7 } && hex[0] == '#' && uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, null, out var parsed))
        {
            value = parsed;
        }
        return ((value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
    }

    /// <summary>
    /// Pixel coordinates are divided by scale to reach the same units as width, height and the
    /// origin. Throws when the buffer holds fewer than pixelWidth × pixelHeight × 4 bytes.
    /// </summary>
    public static bool Render(byte[] pixels, int pixelWidth, int pixelHeight, double scale, double width, double height,
        double originX, double originY, float age, VoiceGlowMotion motion, IReadOnlyList<string> colors)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (pixelWidth <= 0 || pixelHeight <= 0 || pixels.Length < pixelWidth * pixelHeight * 4)
        {
            throw new ArgumentException("像素缓冲不够大", nameof(pixels));
        }
        // The buffer is cleared before any early return, so a false result still leaves it fully
        // transparent.
        Array.Clear(pixels, 0, pixelWidth * pixelHeight * 4);
        // Floors the duration so the speed division below never divides by zero.
        var duration = Math.Max(0.01f, motion.Duration);
        var lifecycle = VoiceFlowShader.voiceSurfaceWaveEnvelope(age, duration);
        if (lifecycle <= 0 || motion.Wave <= 0 || scale <= 0)
        {
            return false;
        }
        var palette = new (float R, float G, float B)[4];
        for (var index = 0; index < palette.Length; index++)
        {
            // An empty list gives four whites, and a shorter list repeats its last entry; with two
            // colours, slots 2 and 3 both take the second one.
            palette[index] = ParseColor(colors.Count == 0 ? null : colors[Math.Min(index, colors.Count - 1)]);
        }
        var referenceSize = (float)Math.Min(width, height) * 0.5f;
        // The ring travels 1.8 times half the panel's smaller side over one duration. For a
        // 640×380 panel and a 0.9 s duration, that is 190 × 1.8 / 0.9 = 380 units per second.
        var propagationSpeed = Math.Max(1f, referenceSize) * 1.8f / duration;
        var waveRadius = Math.Max(0f, age) * propagationSpeed;
        var intensity = lifecycle * VoiceFlowShader.voiceSurfaceWaveAttenuation(waveRadius, Math.Max(1f, referenceSize));
        const float waveWidth = 44f;
        var perlinAmplitude = 0.4f * motion.Strength;
        // Pixels more than 44 × 2.6 = 114.4 units from the ring's current radius are skipped
        // without shading.
        var maxAmplitude = waveWidth * 2.6f;
        for (var py = 0; py < pixelHeight; py++)
        {
            // Samples the pixel centre.
            var y = (py + 0.5) / scale;
            var dy = (float)(y - originY);
            for (var px = 0; px < pixelWidth; px++)
            {
                var x = (px + 0.5) / scale;
                var dx = (float)(x - originX);
                var radius = MathF.Sqrt(dx * dx + dy * dy);
                if (MathF.Abs(radius - waveRadius) > maxAmplitude)
                {
                    continue;
                }
                // The distance to the nearest panel side is run through voiceFlowSmooth over 0–12
                // units, and pixels where the result is zero are skipped.
                var inset = (float)Math.Min(Math.Min(x, y), Math.Min(width - x, height - y));
                var edge = VoiceFlowShader.voiceFlowSmooth(0f, 12f, inset);
                if (edge <= 0)
                {
                    continue;
                }
                var weight0 = VoiceFlowShader.voiceSurfaceWaveRing(radius, waveRadius, waveWidth, 0, intensity);
                var weight1 = VoiceFlowShader.voiceSurfaceWaveRing(radius, waveRadius, waveWidth, 1, intensity);
                var weight2 = VoiceFlowShader.voiceSurfaceWaveRing(radius, waveRadius, waveWidth, 2, intensity);
                var weight3 = VoiceFlowShader.voiceSurfaceWaveRing(radius, waveRadius, waveWidth, 3, intensity);
                var weightSum = weight0 + weight1 + weight2 + weight3;
                var alpha = MathF.Min(1, weightSum) * perlinAmplitude;
                var final = MathF.Min(1f, alpha) * edge;
                // Pixels whose alpha would round to zero are left transparent.
                if (final <= 1f / 255f)
                {
                    continue;
                }
                var borderColor = Mix(palette, weight0, weight1, weight2, weight3);
                var directionX = dx / MathF.Max(0.01f, radius);
                var directionY = dy / MathF.Max(0.01f, radius);
                var colorBias = Mix(palette,
                    VoiceFlowShader.voiceSurfaceWaveColorWeight(directionX, directionY, 0),
                    VoiceFlowShader.voiceSurfaceWaveColorWeight(directionX, directionY, 1),
                    VoiceFlowShader.voiceSurfaceWaveColorWeight(directionX, directionY, 2),
                    VoiceFlowShader.voiceSurfaceWaveColorWeight(directionX, directionY, 3));
                // Each channel moves 80% of the way toward the direction-based colour and keeps
                // 20% of the ring-weight colour.
                var r = borderColor.R + (colorBias.R - borderColor.R) * 0.8f;
                var g = borderColor.G + (colorBias.G - borderColor.G) * 0.8f;
                var b = borderColor.B + (colorBias.B - borderColor.B) * 0.8f;
                var offset = (py * pixelWidth + px) * 4;
                // Bytes are written in B, G, R, A order, with each colour channel multiplied by
                // alpha.
                pixels[offset] = Pixel(b * final);
                pixels[offset + 1] = Pixel(g * final);
                pixels[offset + 2] = Pixel(r * final);
                pixels[offset + 3] = Pixel(final);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the weighted average of the four palette entries. The 0.001 floor keeps all-zero
    /// weights from dividing by zero, and in that case the result is black.
    /// </summary>
    private static (float R, float G, float B) Mix((float R, float G, float B)[] palette, float a, float b, float c, float d)
    {
        var total = MathF.Max(a + b + c + d, 0.001f);
        return ((palette[0].R * a + palette[1].R * b + palette[2].R * c + palette[3].R * d) / total,
            (palette[0].G * a + palette[1].G * b + palette[2].G * c + palette[3].G * d) / total,
            (palette[0].B * a + palette[1].B * b + palette[2].B * c + palette[3].B * d) / total);
    }

    /// <summary>
    /// Scales 0–1 to a byte, rounding and clamping out-of-range values.
    /// </summary>
    private static byte Pixel(float value) => (byte)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);
}
