using System.Linq;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App;

/// <summary>
/// A row carries the soul itself plus everything the palette needs to draw
/// it: the resolved name, the resolved glyph, the font that glyph lives in,
/// and whether it's the one in use.
///
/// Name -> `SoulsPageState.DisplayName`.
///
/// Glyph -> `SoulGlyph.Resolve`.
/// </summary>
public sealed class SoulPickerRow
{
    private readonly Soul soul;
    private readonly string name;
    private readonly string glyph;
    private readonly string glyphFont;
    private readonly System.Windows.Visibility checkVisibility;

    private SoulPickerRow(Soul soul, bool isActive)
    {
        this.soul = soul;

        name = SoulsPageState.DisplayName(soul);

        SoulGlyphResult resolved = SoulGlyph.Resolve(soul.Emoji ?? "");
        glyph = resolved.Text;

        // An icon-font glyph is a glyph in *this* font; draw it in an emoji
        // font and you get a hollow box.
        glyphFont = resolved.IsIconFont
            ? "Segoe Fluent Icons, Segoe MDL2 Assets"
            : "Segoe UI Emoji";

        checkVisibility = VisibilityHelpers.ToVisibility(isActive);
    }

    /// <summary>The soul itself.</summary>
    public Soul Source => soul;

    public string Name => name;
    public string Glyph => glyph;
    public string GlyphFont => glyphFont;
    public System.Windows.Visibility CheckVisibility => checkVisibility;

    public static System.Collections.Generic.IReadOnlyList<SoulPickerRow> All(
        System.Collections.Generic.IReadOnlyList<Soul> souls,
        SoulsPageState state)
    {
        var rows = new System.Collections.Generic.List<SoulPickerRow>();
        rows.AddRange(souls.Select(soul => new SoulPickerRow(
            soul,
            state.IsActive(soul))));

        return [.. rows];
    }
}
