namespace Zendalin.Core.Ask;

/// <summary>
/// One capturable window, reduced to the facts the capture's choice depends on — so
/// that choice can be exercised without a desktop
/// (<see cref="ScreenCaptureRules.Choose"/> decides over data).
/// </summary>
/// <param name="Id">The window handle; opaque to the decision, identity only.</param>
/// <param name="Width">Bounds width in pixels.</param>
/// <param name="Height">Bounds height in pixels.</param>
/// <param name="IsOwnProcess">
/// Whether the window belongs to this process — the translation panel, the overlay, the
/// picker.
/// </param>
/// <param name="IsForeground">
/// Whether this window is the one the user is asking about.
/// </param>
public sealed record CaptureWindow(
    long Id, int Width, int Height, bool IsOwnProcess, bool IsForeground);

/// <summary>
/// The application-window capture rules: which window a question is about, and how
/// large the capture may be.
/// </summary>
public static class ScreenCaptureRules
{
    /// <summary>
    /// The smallest width a window may have to be captured; requiring both sides keeps a
    /// sliver from being chosen.
    /// </summary>
    public const int MinWidth = 200;

    /// <summary>The smallest height a window may have to be captured.</summary>
    public const int MinHeight = 150;

    /// <summary>The JPEG quality a capture is encoded at.</summary>
    public const int JpegQuality = 65;

    /// <summary>The longest side a capture is scaled to fit.</summary>
    public const int MaxDimension = 1400;

    /// <summary>
    /// The first window marked as foreground, provided it is not one of this process's
    /// own windows and is at least <see cref="MinWidth"/> × <see cref="MinHeight"/>.
    /// </summary>
    /// <returns>
    /// That window, or null when there isn't one — then the caller must not name a
    /// window at all rather than guess one.
    /// </returns>
    public static CaptureWindow? Choose(IReadOnlyList<CaptureWindow> windows)
    {
        // Only the first window marked foreground is ever considered; any later one marked
        // foreground is not reached.
        foreach (var window in windows)
        {
            if (!window.IsForeground)
            {
                continue;
            }

            // The foreground window is the only candidate: an own window there means
            // no capture, never a skip to the next one.
            if (window.IsOwnProcess)
            {
                return null;
            }

            // A foreground window below the minimum, e.g. 199 × 600, yields no capture; a larger
            // background window is never chosen instead.
            return window.Width < MinWidth || window.Height < MinHeight ? null : window;
        }

        // An empty list, or one with no foreground window, also yields null.
        return null;
    }

    /// <summary>
    /// Dimensions to scale a captured window to so its longest side is at most
    /// <see cref="MaxDimension"/>, aspect preserved — or the size unchanged when it
    /// already fits.
    /// </summary>
    public static (int Width, int Height) ScaledSize(int width, int height)
    {
        // A zero or negative side gives (0, 0) rather than a ratio computed from it.
        if (width <= 0 || height <= 0)
        {
            return (0, 0);
        }

        var longest = Math.Max(width, height);
        // A longest side of exactly 1400 is kept as it is.
        if (longest <= MaxDimension)
        {
            return (width, height);
        }

        // The ratio is applied as a multiplier to both sides.
        var ratio = MaxDimension / (double)longest;
        // 2800 × 1000 gives ratio 0.5 and 1400 × 500; 7000 × 2 gives 0.4 for the short side, which
        // would round to 0 and is held at 1.
        return (Round(width * ratio), Round(height * ratio));
    }

    /// <summary>
    /// At least one, so a very thin window never scales to a zero-sized side.
    /// </summary>
    private static int Round(double value) => Math.Max(1, (int)Math.Round(value));
}
