/*
 * Builds read-only display rows for one section of a souls list. Section pairs each soul with its
 * zero-based position and passes both, plus a SoulsPageState, to the constructor. The constructor
 * computes every label, glyph, visibility and move flag once and stores it in a readonly field.
 * Rows therefore do not follow later state changes until Section is called again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Zendalin.App;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// Display row for one soul inside Settings ▸ Souls. Wraps a
/// <see cref="Soul"/> value with the glyph / colour / visibility metadata
/// the row buttons and badges need at render time.
/// </summary>
public sealed class SoulRow
{
    private readonly Soul _source;
    private readonly int _index;
    private readonly bool _isPresetSection;
    private readonly string _displayName;
    private readonly string _subtitle;
    private readonly string _glyphText;
    private readonly FontFamily _glyphFont;
    private readonly Visibility _activeVisibility;
    private readonly Visibility _editVisibility;
    private readonly Visibility _deleteVisibility;
    private readonly Visibility _reorderVisibility;
    private readonly bool _canMoveUp;
    private readonly bool _canMoveDown;

    private SoulRow(Soul soul, int index, SoulsPageState state, bool isPresetSection)
    {
        _source = soul;
        _index = index;
        _isPresetSection = isPresetSection;
        _displayName = SoulsPageState.DisplayName(soul);
        _subtitle = SoulsPageState.Subtitle(soul);
        // Glyph text and font both come from this one resolved result, so the two cannot disagree.
        var resolved = Zendalin.Core.Pages.SoulGlyph.Resolve(soul);
        _glyphText = resolved.Text;
        _glyphFont = FontHelpers.FontFor(resolved);
        _activeVisibility = VisibilityHelpers.ToVisibility(state.IsActive(soul));
        _editVisibility = VisibilityHelpers.ToVisibility(SoulsPageState.ShowEditButton(soul));
        _deleteVisibility = VisibilityHelpers.ToVisibility(state.ShowDeleteButton(soul));
        _reorderVisibility = VisibilityHelpers.ToVisibility(state.ShowReorderButtons);
        // The section list must be the same list given to Section, because index is a position in
        // that list; otherwise the move checks test a different list.
        IReadOnlyList<Soul> section = isPresetSection ? state.Presets : state.CustomSouls;
        _canMoveUp = SoulReorder.CanMoveUp(section, index);
        _canMoveDown = SoulReorder.CanMoveDown(section, index);
    }

    public Soul Source => _source;
    public int Index => _index;
    public bool IsPresetSection => _isPresetSection;
    public string DisplayName => _displayName;
    public string Subtitle => _subtitle;
    public string GlyphText => _glyphText;
    public FontFamily GlyphFont => _glyphFont;
    public Visibility ActiveVisibility => _activeVisibility;
    public Visibility EditVisibility => _editVisibility;
    public Visibility DeleteVisibility => _deleteVisibility;
    public Visibility ReorderVisibility => _reorderVisibility;
    public bool CanMoveUp => _canMoveUp;
    public bool CanMoveDown => _canMoveDown;

    public static IReadOnlyList<SoulRow> Section(
        IReadOnlyList<Soul> souls,
        SoulsPageState state,
        bool isPresetSection)
    {
        var rows = new System.Collections.Generic.List<SoulRow>();
        // Select's indexed overload supplies positions, so three souls produce rows with Index 0,
        // 1 and 2.
        rows.AddRange(souls.Select((soul, index) => new SoulRow(soul, index, state, isPresetSection)));
        // Returns a new collection rather than the working list, so callers cannot add to or
        // remove from it.
        return [.. rows];
    }
}
