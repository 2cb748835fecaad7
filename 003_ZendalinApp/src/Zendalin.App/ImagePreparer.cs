/*
 * Decodes the first frame of an image file, scales it so its longest side is at most 2000 pixels,
 * flattens any transparency onto white, then encodes JPEG at falling quality until the bytes fit
 * 1,500,000. The flattened bitmap is returned next to the JPEG as its preview. Any exception, a
 * zero-size image, or a result still too large at quality 30 gives null.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zendalin.App;

/// <summary>
/// Shrink an image before we upload it, and keep a flattened preview of it.
///
/// The longest side is capped and the JPEG quality is lowered step by step until
/// the encoded size fits the budget. A JPEG on a transparent background flattens
/// to black, so flatten alpha onto white before the write.
/// </summary>
internal static class ImagePreparer
{
    private const int MaxSide = 2000;
    private const int JpegQualityStart = 75;
    private const int JpegQualityFloor = 30;
    private const int JpegQualityStep = 15;
    private const long WireBudget = 1_500_000;

    internal readonly record struct PreparedImage(byte[] Jpeg, BitmapSource? Thumbnail);

    internal static PreparedImage? CreatePrepared(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);

            var source = decoder.Frames[0];
            var maxSide = Math.Max(source.PixelWidth, source.PixelHeight);
            // Guards the division below against a zero-size frame.
            if (maxSide <= 0) return null;

            BitmapSource resized = source;
            if (maxSide > MaxSide)
            {
                // For example, 4000x3000 gives scale 0.5 and a 2000x1500 result.
                var scale = (double)MaxSide / maxSide;
                resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }

            var thumbnail = Flatten(resized);

            // Tries quality 75, 60, 45 and 30; the floor is inclusive, so 30 is the last attempt.
            for (int quality = JpegQualityStart; quality >= JpegQualityFloor; quality -= JpegQualityStep)
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(thumbnail));

                using var memory = new MemoryStream();
                encoder.Save(memory);
                if (memory.Length <= WireBudget)
                    return new PreparedImage(memory.ToArray(), thumbnail);
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static BitmapSource Flatten(BitmapSource source)
    {
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = bgra.PixelWidth;
        var height = bgra.PixelHeight;
        var stride = width * 4;
        var input = new byte[height * stride];
        bgra.CopyPixels(input, stride, 0);

        var output = new byte[width * height * 3];
        // Bgra32 rows are exactly width*4 bytes, so pixels are packed; each 4-byte input pixel
        // becomes 3 output bytes.
        for (int src = 0, dst = 0; src < input.Length; src += 4, dst += 3)
        {
            var alpha = input[src + 3];
            // Blends onto white: alpha 0 gives 255, alpha 255 keeps the channel unchanged.
            output[dst + 0] = (byte)((input[src + 0] * alpha + 255 * (255 - alpha)) / 255);
            output[dst + 1] = (byte)((input[src + 1] * alpha + 255 * (255 - alpha)) / 255);
            output[dst + 2] = (byte)((input[src + 2] * alpha + 255 * (255 - alpha)) / 255);
        }

        // Bgr24 drops alpha, and Freeze makes the bitmap immutable.
        var flattened = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, output, width * 3);
        flattened.Freeze();
        return flattened;
    }
}
