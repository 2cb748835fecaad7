using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Zendalin.Core.Cards;

namespace Zendalin.App;

/// <summary>
/// The downloaded card font, opened for WPF: the family to draw with and the face it resolves to.
/// </summary>
internal sealed class CardFont
{
    private readonly GlyphTypeface glyphs;

    public CardFont(FontFamily family, GlyphTypeface glyphs)
    {
        Family = family;
        this.glyphs = glyphs;
    }

    public FontFamily Family { get; }

    public FontStyle Style => glyphs.Style;

    public FontWeight Weight => glyphs.Weight;

    public FontStretch Stretch => glyphs.Stretch;

    /// <summary>True when the font has a glyph for every visible character of <paramref name="text"/>.</summary>
    public bool Covers(string text)
    {
        // Works in runes, not chars, so a character outside the Basic Multilingual Plane is looked
        // up by its full code point. Whitespace and control characters never need a glyph, so an
        // empty or blank string counts as covered.
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)) continue;
            if (!glyphs.CharacterToGlyphMap.ContainsKey(rune.Value)) return false;
        }
        return true;
    }
}

/// <summary>
/// Reads a font file the way WPF will: the family name it answers to, or null when WPF cannot open it.
/// </summary>
internal sealed class CardFontLoader : ICardFontLoader
{
    public string? FamilyName(string path)
    {
        try
        {
            var glyphs = new GlyphTypeface(new Uri(path));
            var names = glyphs.FamilyNames;
            // Prefers the en-us family name, then any listed name, and gives null when the font
            // lists none.
            return names.TryGetValue(CultureInfo.GetCultureInfo("en-us"), out var name) ? name : names.Values.FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UriFormatException or ArgumentException or NotSupportedException
                                      or FileFormatException or UnauthorizedAccessException)
        {
            // Only these failures mean WPF cannot read the file; any other exception propagates.
            return null;
        }
    }
}

internal static class CardFontFactory
{
    /// <summary>Marks a font failure with this install, so a newer install tries the font again.</summary>
    public static string InstallStamp() => VersionInfo.Display;

    /// <summary>The font the store has settled on, or null while it keeps the default.</summary>
    public static CardFont? Default(CardFontStore store)
    {
        if (store.Current is not { } current) return null;
        var path = Path.Combine(store.Directory, current.FileName);
        try
        {
            // Opening the face first means an unreadable file gives null before a family is built.
            var glyphs = new GlyphTypeface(new Uri(path));
            var family = new FontFamily(new Uri(store.Directory + Path.DirectorySeparatorChar), "./" + current.FileName + "#" + current.FamilyName);
            return new CardFont(family, glyphs);
        }
        catch (Exception e) when (e is IOException or UriFormatException or ArgumentException or NotSupportedException
                                      or FileFormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
