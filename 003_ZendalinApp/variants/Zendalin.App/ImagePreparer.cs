using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Zendalin.App;

internal static class ImagePreparer
{
    private const int MaxDimension = 2000;
    private const int MaxJpegQuality = 75;
    private const int MinJpegQuality = 30;
    private const int JpegQualityStep = 15;
    private const long MaxImageBytes = 1500000L;

    /// <summary>
    /// Reads the image at the path, scales it down to at most 2000 px on its longer side, flattens its
    /// alpha over white and encodes it as a JPEG of at most 1.5 MB. Null when the source isn't a
    /// readable bitmap or no quality step fits.
    /// </summary>
    internal static PreparedImage? PrepareUpload(string pngPath)
    {
        try
        {
            using FileStream stream = File.OpenRead(pngPath);
            // OnLoad decodes all pixels before the using block disposes the stream; without it,
            // later reads would hit a closed stream. Only the first frame is used.
            BitmapFrame source = BitmapDecoder.Create(
                                     stream,
                                     BitmapCreateOptions.None,
                                     BitmapCacheOption.OnLoad).Frames[0];

            int size = Math.Max(source.PixelWidth, source.PixelHeight);
            if ( size <= 0 )
            {
                return null;
            }

            BitmapSource sized = source;
            if ( size > MaxDimension )
            {
                // Keeps the aspect ratio. For example, 4000×3000 gives scale 0.5, so the result is
                // 2000×1500.
                double scale = MaxDimension / (double)size;
                sized = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
            }

            // JPEG has no alpha channel, so transparency is blended onto white first.
            BitmapSource opaque = OverWhite(sized);

            // Trim 75 → 30 by 15 until the frame fits.
            for ( int quality = MaxJpegQuality;
                  quality >= MinJpegQuality;
                  quality -= JpegQualityStep )
            {
                // Tries qualities 75, 60, 45 and 30, then gives up.
                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(opaque));

                using MemoryStream output = new MemoryStream();
                encoder.Save(output);
                if ( output.Length <= MaxImageBytes )
                {
                    return new PreparedImage(output.ToArray(), opaque);
                }
            }

            return null;
        }
        catch ( Exception ) { }
        return null;
    }

    private static BitmapSource OverWhite(BitmapSource image)
    {
        FormatConvertedBitmap bgra = new FormatConvertedBitmap(
            image,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0);

        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;

        byte[] pixels = new byte[width * height * 4];
        bgra.CopyPixels(pixels, width * 4, 0);

        byte[] opaque = new byte[width * height * 3];
        int from = 0;
        int to = 0;

        while ( from < pixels.Length )
        {
            byte alpha = pixels[from + 3];
            // Straight-alpha blend over white with truncating division. Alpha 0 gives 255, and
            // alpha 255 keeps the source. A value of 100 at alpha 128 gives 45185/255 = 177. B, G,
            // R order is kept to match Bgr24.
            opaque[to] = (byte)((pixels[from] * alpha + 255 * (255 - alpha)) / 255);
            opaque[to + 1] = (byte)((pixels[from + 1] * alpha + 255 * (255 - alpha)) / 255);
            opaque[to + 2] = (byte)((pixels[from + 2] * alpha + 255 * (255 - alpha)) / 255);

            from += 4;
            to += 3;
        }

        BitmapSource result = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgr24,
            null,
            opaque,
            width * 3);
        // Frozen so the bitmap is immutable and can be read from other threads.
        result.Freeze();
        return result;
    }

    /// <summary>A prepared image: the JPEG to send, and the opaque frame it was encoded from.</summary>
    internal readonly record struct PreparedImage(byte[] Jpeg, BitmapSource Thumbnail);
}
