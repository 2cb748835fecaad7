/*
 * Builds a fixed 360×480 WPF card showing dictation stats, a usage heatmap and a quoted sentence
 * over a soft gradient backdrop, then rasterizes it. BuildShareCard fills a column with the title,
 * the stats panel and a quote mark, and measures it. The poster text then gets whatever height the
 * column and the bottom-docked footer leave free. It finishes by measuring and arranging the root
 * itself, and RenderToBitmap relies on that, so BuildShareCard's result must be passed to it. The
 * only shared state is static and read-only: frozen brushes, font families, the blob table and the
 * digit font, which is resolved once at type initialization.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Zendalin.Core.I18n;
using Zendalin.Core.Insights;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App;

internal static class ShareCardRenderer
{
    /// <summary>
    /// Card size in device-independent units; with RenderScale 3 the bitmap comes out at 1080×1440
    /// pixels.
    /// </summary>
    public const double CardWidth = 360;
    public const double CardHeight = 480;
    /// <summary>
    /// PosterMaxSize caps the height handed to PosterText, Gap is subtracted from the leftover
    /// slot, and Pad is both the content margin on every side and the corner radius of the stats
    /// panel.
    /// </summary>
    private const double PosterMaxSize = 56;
    private const double Gap = 4;
    private const double Pad = 18;
    public const double RenderScale = 3;
    /// <summary>
    /// Heatmap cells sit on an 11.1 pitch (8.7 + 2.4), so 26 columns span 25 × 11.1 + 8.7 = 286.2,
    /// the fixed canvas width used in UsageChart.
    /// </summary>
    private const double CellSize = 8.7;
    private const double CellGap = 2.4;
    private const int HeatmapWeeks = 26;
    /// <summary>
    /// A fixed time plugged into each blob's sine and cosine offsets, so every card gets the same
    /// blob placement.
    /// </summary>
    private const double SimulatedSeconds = 12;

    /// <summary>
    /// SurfaceColor's RGB is also the base of every heatmap fill; UsageFill varies only its alpha.
    /// </summary>
    private static readonly Color SurfaceColor = Color.FromRgb(43, 43, 43);
    private static readonly Brush PrimaryBrush = Frozen(new SolidColorBrush(SurfaceColor));
    private static readonly Brush SecondaryBrush = Frozen(new SolidColorBrush(Color.FromRgb(115, 115, 115)));
    private static readonly Brush BrandBrush = Frozen(new SolidColorBrush(Color.FromRgb(148, 143, 135)));
    private static readonly Brush SeparatorBrush = Frozen(new SolidColorBrush(Color.FromArgb(20, 43, 43, 43)));
    private static readonly Brush RuleBrush = Frozen(new SolidColorBrush(Color.FromArgb(89, 148, 143, 135)));
    private static readonly Brush SurfaceBrush = Frozen(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)));
    /// <summary>
    /// Comma-separated family lists let WPF fall back to later families for glyphs the first one
    /// lacks.
    /// </summary>
    private static readonly FontFamily TitleFamily = new("Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI");
    private static readonly FontFamily BodyFamily = new("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");
    private static readonly (FontFamily Family, FontWeight Weight) DigitFont = ResolveDigitFont();
    /// <summary>
    /// Each row maps in order to GlowBlob: RGB, peak alpha, radius as a fraction of the card, base
    /// X/Y as fractions, X/Y swing amplitudes, X/Y periods in seconds, and phase.
    /// </summary>
    private static readonly GlowBlob[] Blobs =
    [
        new(170, 214, 250, 0.62, 0.62, 0.16, 0.7, 0.07, 0.05, 20, 30, 0),
        new(196, 226, 252, 0.55, 0.7, 0.86, 0.36, 0.06, 0.07, 30, 20, 1.7),
        new(214, 208, 255, 0.34, 0.55, 0.8, 0.92, 0.08, 0.04, 30, 30, 3.1),
        new(255, 255, 255, 0.85, 0.66, 0.3, 0.16, 0.05, 0.05, 20, 20, 4.4),
        new(150, 206, 248, 0.38, 0.36, 0.46, 1.02, 0.1, 0.03, 15, 20, 2.2),
    ];

    /// <summary>
    /// The family name is checked against the resolved glyph typeface's own names, so the rounded
    /// face is used only when that family is really what was found. The face's own weight is
    /// returned. A failed lookup or any exception falls back to Segoe at Bold.
    /// </summary>
    private static (FontFamily Family, FontWeight Weight) ResolveDigitFont()
    {
        try
        {
            var family = new FontFamily("Arial Rounded MT Bold");
            if (new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                    .TryGetGlyphTypeface(out var glyphTypeface) &&
                glyphTypeface.FamilyNames.Values
                    .Concat(glyphTypeface.Win32FamilyNames.Values)
                    .Any(name => string.Equals(name, "Arial Rounded MT Bold", StringComparison.OrdinalIgnoreCase)))
                return (family, glyphTypeface.Weight);
        }
        catch (Exception) { }
        return (new FontFamily("Segoe UI Variable Display, Segoe UI"), FontWeights.Bold);
    }

    /// <summary>
    /// Freezes the object so the shared static brushes can't be changed and can be used from any
    /// thread.
    /// </summary>
    private static T Frozen<T>(T value) where T : System.Windows.Freezable
    {
        value.Freeze();
        return value;
    }

    /// <summary>
    /// The poster slot is worked out before the poster is added. For example, with a 25-unit footer
    /// and a 350-unit column: 480 − 36 − 25 − 350 − 4 = 65, and Math.Min caps it at 56. A negative
    /// slot is passed through unchanged, and PosterText then stops at its minimum font size.
    /// </summary>
    public static FrameworkElement BuildShareCard(ZendalinInsights.Stats stats, string sentence,
        IReadOnlyList<DailyUsageBucket> buckets, DateTimeOffset now, CardFont? cardFont = null)
    {
        var column = new StackPanel();
        var title = Text(L.T("我的 Zendalin"), 24, TitleFamily, FontWeights.Black, 29);
        title.Foreground = PrimaryBrush;
        title.Margin = new Thickness(2, 0, 0, 12);
        column.Children.Add(title);
        column.Children.Add(StatsText(stats, buckets, now));
        // The fixed Height of 20 keeps the 40-point quote glyph from pushing the poster down by a
        // full line height; the glyph may overflow its box.
        column.Children.Add(new TextBlock
        {
            Text = "“",
            FontFamily = new FontFamily("Georgia"),
            FontSize = 40,
            FontWeight = FontWeights.Bold,
            Foreground = PrimaryBrush,
            Height = 20,
            Margin = new Thickness(0, 14, 0, 4),
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            LineHeight = 38,
        });
        var footer = Footer();
        // 324 units: the card width minus Pad on both sides, the same width the DockPanel gives
        // its content.
        var textWidth = CardWidth - Pad * 2;
        footer.Measure(new Size(textWidth, double.PositiveInfinity));
        column.Measure(new Size(textWidth, double.PositiveInfinity));
        var slotHeight = CardHeight - Pad * 2 - footer.DesiredSize.Height - column.DesiredSize.Height - Gap;
        column.Children.Add(PosterText(ZendalinInsights.Poster(sentence), Math.Min(PosterMaxSize, slotHeight), cardFont));
        // Footer comes first so it takes its docked bottom space before LastChildFill gives the
        // column the rest.
        var content = new DockPanel
        {
            Margin = new Thickness(Pad),
            LastChildFill = true,
            Children = { footer, column },
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        // Backdrop and content share one grid cell, the backdrop underneath; ClipToBounds trims
        // blobs that reach past the card.
        var root = new Grid { Width = CardWidth, Height = CardHeight, ClipToBounds = true };
        root.Children.Add(BackdropCanvas(CardWidth, CardHeight));
        root.Children.Add(content);
        // Layout is forced here because the tree is never shown in a window; without it
        // ActualWidth and ActualHeight stay zero and RenderToBitmap would get an empty size.
        root.Measure(new Size(CardWidth, CardHeight));
        root.Arrange(new Rect(0, 0, CardWidth, CardHeight));
        root.UpdateLayout();
        return root;
    }

    /// <summary>
    /// At 96 × 3 = 288 DPI the 360-unit element fills 1080 pixels, and Ceiling keeps fractional
    /// sizes from losing a pixel. Freezing the result lets it be used off the creating thread.
    /// </summary>
    public static BitmapSource RenderToBitmap(FrameworkElement root)
    {
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth * RenderScale),
            (int)Math.Ceiling(root.ActualHeight * RenderScale),
            96 * RenderScale,
            96 * RenderScale,
            PixelFormats.Pbgra32);
        bitmap.Render(root);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Two rows of two stats with hairlines under each, then three streak columns and the heatmap,
    /// all inside a rounded translucent white panel.
    /// </summary>
    private static FrameworkElement StatsText(ZendalinInsights.Stats stats, IReadOnlyList<DailyUsageBucket> buckets, DateTimeOffset now)
    {
        var panel = new StackPanel
        {
            Children =
            {
                StatsRow(
                    StatText(ZendalinInsights.CharsText(stats.Chars), L.T("已听写")),
                    StatText(ZendalinInsights.DurationText(stats.SavedSeconds), L.T("节省时间"))),
                StatsHairline(),
                StatsRow(
                    StatText(L.T("{0} 字/分钟", stats.CharsPerMinute), L.T("平均语速")),
                    StatText(ZendalinInsights.DurationText(stats.DictateSeconds), L.T("听写时间"))),
                StatsHairline(),
            },
        };
        // Three star-sized columns with no widths set, so each streak gets an equal third.
        var streaks = new Grid { Margin = new Thickness(16, 11, 16, 0) };
        for (var i = 0; i < 3; i++)
            streaks.ColumnDefinitions.Add(new ColumnDefinition());
        AddStreak(streaks, 0, stats.Streaks.Active, L.T("活跃天数"));
        AddStreak(streaks, 1, stats.Streaks.Current, L.T("当前连续天数"));
        AddStreak(streaks, 2, stats.Streaks.Longest, L.T("最长连续天数"));
        panel.Children.Add(streaks);
        panel.Children.Add(UsageChart(buckets, now));
        return new Border
        {
            Background = SurfaceBrush,
            CornerRadius = new CornerRadius(Pad),
            Child = panel,
            Margin = new Thickness(0),
        };
    }

    /// <summary>
    /// The two star columns split the width evenly. The Auto middle column holds a 0.5-wide
    /// divider, which stretches to the row height because it has no Height.
    /// </summary>
    private static Grid StatsRow(FrameworkElement first, FrameworkElement second)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(first, 0);
        grid.Children.Add(first);
        var divider = new System.Windows.Shapes.Rectangle { Width = 0.5, Fill = SeparatorBrush };
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);
        Grid.SetColumn(second, 2);
        grid.Children.Add(second);
        return grid;
    }

    // Shrinks the font in half-point steps until the text fits the available height.
    private static TextBlock PosterText(string text, double maxHeight, CardFont? cardFont)
    {
        // The card font is used only when Covers reports true; a null font or one missing glyphs
        // falls back to BodyFamily at SemiBold.
        var font = cardFont?.Covers(text) == true ? cardFont : null;
        // Starts at 18 points. LineHeight is rounded from size × 1.2 + 5, so 18 gives 27 and 13
        // gives 21.
        var fontSize = 18.0;
        while (true)
        {
            var value = new TextBlock
            {
                Text = text,
                FontFamily = font?.Family ?? BodyFamily,
                FontSize = fontSize,
                FontWeight = font?.Weight ?? FontWeights.SemiBold,
                FontStyle = font?.Style ?? FontStyles.Normal,
                FontStretch = font?.Stretch ?? FontStretches.Normal,
                Foreground = PrimaryBrush,
                TextWrapping = TextWrapping.Wrap,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = Math.Round(fontSize * 1.2 + 5),
                Margin = new Thickness(2, 0, 2, 0),
            };
            value.Measure(new Size(CardWidth - Pad * 2, double.PositiveInfinity));
            // Font size 13 is a floor: the block is returned there even if still too tall, so at
            // most 11 sizes are measured (18 down to 13 in 0.5 steps).
            if (value.DesiredSize.Height <= maxHeight || fontSize <= 13) return value;
            fontSize -= 0.5;
        }
    }

    /// <summary>
    /// A 24-point value with 12-point non-digit parts over an 11-point grey label.
    /// </summary>
    private static FrameworkElement StatText(string text, string label) =>
        new StackPanel
        {
            Margin = new Thickness(14, 11, 14, 9),
            Children =
            {
                RequiredText(text, 24, 12),
                Small(label, 11, 3),
            },
        };

    /// <summary>
    /// Places one streak value and label in the given grid column; the value uses 18-point digits
    /// and 10-point text.
    /// </summary>
    private static void AddStreak(Grid grid, int column, int value, string label)
    {
        var stack = new StackPanel
        {
            Children =
            {
                RequiredText(L.T("{0} 天", value), 18, 10),
                Small(label, 10, 2),
            },
        };
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
    }

    /// <summary>
    /// Line height is rounded from size × 1.2 (11 gives 13, 10 gives 12), and text too wide for its
    /// space ends in an ellipsis.
    /// </summary>
    private static TextBlock Small(string text, double size, double topMargin)
    {
        var block = Text(text, size, BodyFamily, FontWeights.Normal, Math.Round(size * 1.2));
        block.Foreground = SecondaryBrush;
        block.Margin = new Thickness(0, topMargin, 0, 0);
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    private sealed record GlowBlob(
        byte Red, byte Green, byte Blue, double Alpha, double Radius,
        double PosX, double PosY, double AmplitudeX, double AmplitudeY, double PeriodX, double PeriodY, double Phase);

    /// <summary>
    /// Digit runs from StatRuns are drawn at the full size in the digit font. Everything else goes
    /// through MixedInlines at the smaller textSize. The Viewbox with DownOnly shrinks the whole
    /// block evenly when it is wider than its column, but never enlarges it.
    /// </summary>
    private static FrameworkElement RequiredText(string text, double size, double textSize)
    {
        var block = new TextBlock
        {
            Foreground = PrimaryBrush,
            FontFamily = DigitFont.Family,
            FontSize = size,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            LineHeight = Math.Round(size * 1.17),
        };
        foreach (var (value, isDigit) in ZendalinInsights.StatRuns(text))
        {
            if (isDigit)
            {
                block.Inlines.Add(new Run(value)
                {
                    FontFamily = DigitFont.Family,
                    FontSize = size,
                    FontWeight = DigitFont.Weight,
                });
            }
            else
            {
                MixedInlines(block.Inlines, value, textSize, BodyFamily, FontWeights.SemiBold);
            }
        }
        return new Viewbox
        {
            Child = block,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    private static FrameworkElement StatsHairline() =>
        new System.Windows.Shapes.Rectangle { Height = 0.5, Fill = SeparatorBrush };

    /// <summary>
    /// Passing NaN, the default, leaves the default line stacking; any other value switches to a
    /// fixed block line height.
    /// </summary>
    private static TextBlock Text(
        string text,
        double size,
        FontFamily family,
        FontWeight weight,
        double lineHeight = double.NaN)
    {
        var textBlock = new TextBlock
        {
            FontFamily = family,
            FontSize = size,
            FontWeight = weight,
        };
        if (!double.IsNaN(lineHeight))
        {
            textBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            textBlock.LineHeight = lineHeight;
        }
        MixedInlines(textBlock.Inlines, text, size, family, weight);
        return textBlock;
    }

    // Digit runs use the rounded digit font; the rest keeps the given family and weight.
    private static void MixedInlines(InlineCollection inlines, string text, double size, FontFamily family, FontWeight weight)
    {
        foreach (var (value, isDigit) in ZendalinInsights.MixedRuns(text))
        {
            inlines.Add(new Run(value)
            {
                FontFamily = isDigit ? DigitFont.Family : family,
                FontWeight = isDigit ? DigitFont.Weight : weight,
                FontSize = size,
            });
        }
    }

    // Usage heatmap: 26 week columns by 7 day rows, future days left out, month labels below.
    private static FrameworkElement UsageChart(IReadOnlyList<DailyUsageBucket> buckets, DateTimeOffset now)
    {
        // Cells are indexed [row][column] and placed at column × 11.1, row × 11.1. The Date
        // strings are compared as zero-padded yyyy-MM-dd text, so ordinal order matches calendar
        // order.
        var rows = UsageHeatmap.Rows(buckets, now, HeatmapWeeks);
        // Today is taken in local time, so the cutoff for future cells follows the machine's time
        // zone.
        var todayKey = now.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        const double width = 286.2;
        // The canvas is 13 units taller than the grid, leaving room for the 8-point month labels
        // placed 4 units below it.
        var gridH = UsageHeatmap.DaysPerWeek * CellSize + (UsageHeatmap.DaysPerWeek - 1) * CellGap;
        var canvas = new Canvas { Width = width, Height = gridH + 13 };
        for (var row = 0; row < rows.Count; row++)
            for (var column = 0; column < rows[row].Count; column++)
            {
                var cell = rows[row][column];
                if (string.CompareOrdinal(cell.Date, todayKey) > 0) continue; // future days don't render
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = CellSize, Height = CellSize,
                    RadiusX = 2.2, RadiusY = 2.2,
                    Fill = UsageFill(cell.Level),
                };
                Canvas.SetLeft(rect, column * (CellSize + CellGap));
                Canvas.SetTop(rect, row * (CellSize + CellGap));
                canvas.Children.Add(rect);
            }

        // Month labels sit at the left edge of the column the month starts in; a label is
        // skipped when the first column starts mid-month or it would crowd the previous one.
        {
            // Month abbreviations ("MMM") are formatted in the culture named by L.UiCultureName.
            var culture = new CultureInfo(L.UiCultureName);
            var previousMonth = -1;
            // Starting at −10 puts column 0 ten columns away from the last label for the gap
            // check.
            var lastLabelColumn = -10;
            // Only row 0 is read to find each column's month; the Count check skips labels
            // entirely when there are no rows.
            for (var column = 0; column < HeatmapWeeks && rows.Count > 0; column++)
            {
                var day = DateTime.ParseExact(rows[0][column].Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // previousMonth is updated before the skip checks, so a month skipped for a
                // partial first column or for crowding is never labeled in a later column. For
                // example, if column 0 falls on day 20, that month gets no label and the next
                // month change is the first candidate.
                if (day.Month == previousMonth) continue;
                previousMonth = day.Month;
                if (column == 0 && day.Day > UsageHeatmap.DaysPerWeek) continue;
                if (column - lastLabelColumn < UsageHeatmap.MonthLabelMinGap) continue;
                lastLabelColumn = column;
                var label = Text(day.ToString("MMM", culture), 8, BodyFamily, FontWeights.Medium);
                label.Foreground = SecondaryBrush;
                Canvas.SetLeft(label, column * (CellSize + CellGap));
                Canvas.SetTop(label, gridH + 4);
                canvas.Children.Add(label);
            }
        }

        return new Border
        {
            Margin = new Thickness(16, 9, 16, 11),
            Child = canvas,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// Alphas round to 15, 56, 97, 158 and 235 out of 255. Levels at or below zero get the faintest
    /// fill and any level above 3 gets the darkest. Each call builds a new frozen brush.
    /// </summary>
    private static Brush UsageFill(int level) => level switch
    {
        <= 0 => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(0.06 * 255), SurfaceColor.R, SurfaceColor.G, SurfaceColor.B))),
        1 => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(0.22 * 255), SurfaceColor.R, SurfaceColor.G, SurfaceColor.B))),
        2 => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(0.38 * 255), SurfaceColor.R, SurfaceColor.G, SurfaceColor.B))),
        3 => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(0.62 * 255), SurfaceColor.R, SurfaceColor.G, SurfaceColor.B))),
        _ => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(0.92 * 255), SurfaceColor.R, SurfaceColor.G, SurfaceColor.B))),
    };

    /// <summary>
    /// A thin rule above a row with the logo docked left and the site text docked right.
    /// LastChildFill is false, so neither stretches and the gap stays between them.
    /// </summary>
    private static FrameworkElement Footer()
    {
        var column = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
        column.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Height = 0.5,
            Fill = RuleBrush,
            Margin = new Thickness(0, 0, 0, 12),
        });
        var row = new DockPanel { LastChildFill = false };
        column.Children.Add(row);
        // The logo is the primary colour shown through the PNG's alpha as an opacity mask, at
        // about 4:1 to match the image's aspect.
        var logo = new System.Windows.Shapes.Rectangle
        {
            Width = 42.0875,
            Height = 10.5,
            Fill = PrimaryBrush,
            Opacity = 0.92,
            OpacityMask = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/sharelogo.png", UriKind.Absolute))),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(logo, Dock.Left);
        row.Children.Add(logo);
        var domain = new TextBlock
        {
            Text = "zendalin.example",
            FontFamily = DigitFont.Family,
            FontWeight = DigitFont.Weight,
            FontSize = 9,
            Foreground = BrandBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(domain, Dock.Right);
        row.Children.Add(domain);
        return column;
    }

    private static FrameworkElement BackdropCanvas(double width, double height)
    {
        var canvas = new Canvas { Width = width, Height = height, ClipToBounds = true };
        // A vertical gradient, tilted slightly from top-left to bottom-right.
        canvas.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0.4, 0),
            EndPoint = new Point(0.6, 1),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(246, 248, 252), 0),
                new GradientStop(Color.FromRgb(238, 242, 248), 0.46),
                new GradientStop(Color.FromRgb(232, 238, 247), 1),
            },
        };
        foreach (var blob in Blobs)
        {
            // For example, the card gives max(360, 480 × 0.75) = 360, so the first blob's 0.62
            // radius makes a 446.4-unit circle.
            var diameter = blob.Radius * Math.Max(width, height * 12.0 / 16.0) * 2;
            var angleX = 2 * Math.PI * SimulatedSeconds / blob.PeriodX + blob.Phase;
            var angleY = 2 * Math.PI * SimulatedSeconds / blob.PeriodY + blob.Phase * 0.83 + 1.3;
            // For the first blob: angleX = 2π × 12/20 = 1.2π, with sine ≈ −0.588, so centerX ≈
            // (0.16 − 0.041) × 360 ≈ 42.8. Then angleY ≈ 0.8π + 1.3 ≈ 3.81, with cosine ≈ −0.783,
            // so centerY ≈ (0.7 − 0.039) × 480 ≈ 317.
            var centerX = (blob.PosX + Math.Sin(angleX) * blob.AmplitudeX) * width;
            var centerY = (blob.PosY + Math.Cos(angleY) * blob.AmplitudeY) * height;
            var circle = new System.Windows.Shapes.Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb((byte)Math.Round(blob.Alpha * 255), blob.Red, blob.Green, blob.Blue), 0),
                        new GradientStop(Color.FromArgb(0, blob.Red, blob.Green, blob.Blue), 1),
                    },
                },
            };
            Canvas.SetLeft(circle, centerX - diameter / 2);
            Canvas.SetTop(circle, centerY - diameter / 2);
            canvas.Children.Add(circle);
        }
        return canvas;
    }
}
