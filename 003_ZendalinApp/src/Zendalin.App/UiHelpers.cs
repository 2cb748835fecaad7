using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zendalin.App.Theme;
using Zendalin.Core.Pages;

namespace Zendalin.App;

/// <summary>
/// Shared XAML visibility toggling for the pages.
/// </summary>
internal static class VisibilityHelpers
{
    public static Visibility ToVisibility(this bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Shows exactly one of four content stacks for <paramref name="kind"/>.</summary>
    public static void SetListVisibility(ListContentKind kind,
        UIElement loading, UIElement error, UIElement empty, UIElement items)
    {
        loading.Visibility = ToVisibility(kind == ListContentKind.Loading);
        error.Visibility = ToVisibility(kind == ListContentKind.Error);
        empty.Visibility = ToVisibility(kind == ListContentKind.Empty);
        items.Visibility = ToVisibility(kind == ListContentKind.Items);
    }

    public static void SetHomeCardVisibility(HomeCardKind kind, UIElement loading, UIElement error, UIElement ready)
    {
        loading.Visibility = ToVisibility(kind == HomeCardKind.Loading);
        error.Visibility = ToVisibility(kind == HomeCardKind.Error);
        ready.Visibility = ToVisibility(kind == HomeCardKind.Ready);
    }
}

/// <summary>
/// Semantic-brush paint helpers.
/// </summary>
internal static class BrushHelpers
{
    /// <summary>Paints a text block with the danger brush when <paramref name="warn"/> is set, else the muted brush.</summary>
    public static void ApplyTextTone (TextBlock text, bool warn)
    {
        text.SetResourceReference (TextBlock.ForegroundProperty, warn ? "DangerBrush" : "MutedTextBrush");
    }

    /// <summary>
    /// Accent-borders a control when <paramref name="active"/> is set; the padding absorbs the
    /// border width change so the content does not shift.
    /// </summary>
    public static void ApplyControlTone (Control control, bool active)
    {
        control.SetResourceReference (Control.BorderBrushProperty, active ? "AccentBrush" : "CardBorderBrush");
        control.SetResourceReference (Control.BackgroundProperty, "CardBrush");
        var thickness = active ? 2 : 1;
        var delta = control.BorderThickness.Left - thickness;
        if (delta == 0)
        {
            return;
        }
        var padding = control.Padding;
        control.Padding = new Thickness (padding.Left + delta, padding.Top + delta, padding.Right + delta, padding.Bottom + delta);
        control.BorderThickness = new Thickness (thickness);
    }

    /// <summary>Secondary-text brush from the application resources.</summary>
    public static Brush Secondary => FindBrush ("MutedTextBrush");

    public static Brush Accent => FindBrush ("AccentBrush");

    public static Brush FileAccent => ThemeManager.IsDark ? DarkFileAccent : LightFileAccent;

    /// <summary>The foreground brush for a row's source kind.</summary>
    public static Brush BrushFor (KnowledgeAccent accent) => accent switch
    {
        KnowledgeAccent.Url => Accent,
        KnowledgeAccent.Text => Secondary,
        _ => FileAccent,
    };

    private static Brush FindBrush (string key)
        => (Brush)Application.Current.FindResource (key);

    /// <summary>A frozen, shareable solid brush.</summary>
    private static Brush Frozen (byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush (Color.FromRgb (r, g, b));
        brush.Freeze ();
        return brush;
    }

    private static readonly Brush LightFileAccent = Frozen (0xC7, 0x77, 0x00);

    private static readonly Brush DarkFileAccent = Frozen (0xF5, 0xA6, 0x23);
}

/// <summary>SoulGlyph → font family policy.</summary>
internal static class FontHelpers
{
    /// <summary>Segoe Fluent Icons with Segoe MDL2 Assets fallback for stock system symbols.</summary>
    public static readonly System.Windows.Media.FontFamily IconFont = new ("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly System.Windows.Media.FontFamily EmojiFont = new ("Segoe UI Emoji");

    public static System.Windows.Media.FontFamily FontFor(SoulGlyphResult glyph) => glyph.IsIconFont ? IconFont : EmojiFont;
}

/// <summary>
/// Pro teaser UI elements.
/// </summary>
internal static class PageElementFactory
{
    /// <summary>The small "Pro" badge shown next to a teaser button's label.</summary>
    public static Border CreateProBadge()
    {
        var label = new TextBlock
        {
            Text = "Pro",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
        };
        label.SetResourceReference (TextBlock.ForegroundProperty, "InverseTextBrush");
        var badge = new Border
        {
            CornerRadius = new CornerRadius (8),
            Padding = new Thickness (6, 1, 6, 1),
            Margin = new Thickness (6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        };
        badge.SetResourceReference (Border.BackgroundProperty, "PrimaryTextBrush");
        return badge;
    }

    /// <summary>A button's content with the "Pro" badge appended to its text.</summary>
    public static UIElement CreateLabeledRow(string title)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add (new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add (CreateProBadge());
        return row;
    }
}

/// <summary>
/// Applies a row's visibility, text and tone in one call.
/// </summary>
internal static class RowStateHelpers
{
    /// <summary>Shows or hides <paramref name="section"/>, sets the copy text and its warning tone.</summary>
    public static void ApplyRowState (System.Windows.Controls.TextBlock section, System.Windows.Controls.TextBlock copy,
        bool revealed, string lockText, bool locked)
    {
        section.Visibility = VisibilityHelpers.ToVisibility (revealed);
        copy.Text = lockText;
        BrushHelpers.ApplyTextTone (copy, locked);
    }
}
