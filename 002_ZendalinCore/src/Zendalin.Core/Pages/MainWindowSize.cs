/*
 * Derives the default and minimum main-window size for each axis from the screen's work area: the
 * preferred size, capped at 82% of the work area, and kept at or above the minimum when that still
 * fits.
 */
using System;

namespace Zendalin.Core.Pages;

/// <summary>
/// 主窗口**默认与最小**尺寸（DIP），按所在屏幕的可用工作区收缩。
/// </summary>
public static class MainWindowSize
{
    /// <summary>首选宽度。</summary>
    public const double PreferredWidth = 1280;
    /// <summary>首选高度。</summary>
    public const double PreferredHeight = 800;
    /// <summary>最小宽度。</summary>
    public const double MinWidth = 900;
    /// <summary>最小高度。</summary>
    public const double MinHeight = 560;
    /// <summary>窗口最多占工作区的比例。</summary>
    public const double MaxWorkAreaFraction = 0.82;

    /// <summary>按可用工作区（DIP）算出窗口宽高；工作区无效时用首选值。</summary>
    public static (double Width, double Height) For(double workAreaWidth, double workAreaHeight) =>
        (Fit(workAreaWidth, PreferredWidth, MinWidth), Fit(workAreaHeight, PreferredHeight, MinHeight));

    private static double Fit(double workArea, double preferred, double floor)
    {
        // A NaN or non-positive work area falls back to the preferred size.
        if (double.IsNaN(workArea) || workArea <= 0) return preferred;
        var cap = Math.Min(preferred, workArea * MaxWorkAreaFraction);
        // On small screens the floor yields, e.g. a 1000-wide work area gives 820, not 900, while
        // a 1920-wide one gives min(1280, 1574.4) = 1280.
        return cap >= floor ? cap : Math.Min(floor, workArea * MaxWorkAreaFraction);
    }
}
