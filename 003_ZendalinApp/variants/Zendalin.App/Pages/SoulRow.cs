/*
 * Projects each soul of the souls page into a ready-to-bind row, so the view needs no converters.
 * Section pairs each soul with its position and hands both, with the shared page state, to the
 * private constructor. The constructor works out the text, glyph font, button visibilities and
 * move flags once, and nothing changes them afterwards. The move flags are checked against the
 * state's preset or custom list that matches the section flag. So the souls passed in should be
 * that same list in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages
{
    /// <summary>灵魂页一行的展示模型（字体、可见性与能否移动皆在构造时算出）</summary>
    public sealed class SoulRow
    {
        public Soul Source { get; }
        public int Index { get; }
        public bool IsPresetSection { get; }

        public string DisplayName { get; }
        public string Subtitle { get; }
        public string GlyphText { get; }
        public System.Windows.Media.FontFamily GlyphFont { get; }

        public Visibility ActiveVisibility { get; }
        public Visibility EditVisibility { get; }
        public Visibility DeleteVisibility { get; }
        public Visibility ReorderVisibility { get; }
        public bool CanMoveUp { get; }
        public bool CanMoveDown { get; }

        /// <summary>
        /// Every value is computed here from the soul and the current state, so a row reflects the
        /// state at the moment it was built. A state change needs a fresh call to Section to show
        /// up.
        /// </summary>
        private SoulRow(Soul soul, int index, SoulsPageState state, bool isPresetSection)
        {
            Source = soul;
            Index = index;
            IsPresetSection = isPresetSection;

            DisplayName = SoulsPageState.DisplayName(soul);
            Subtitle = SoulsPageState.Subtitle(soul);

            // The glyph gives both the text and the font that draws it, which keeps the two from
            // disagreeing.
            var glyph = SoulGlyph.Resolve(soul);
            GlyphText = glyph.Text;
            GlyphFont = FontHelpers.FontFor(glyph);

            ActiveVisibility = VisibilityHelpers.ToVisibility(state.IsActive(soul));
            EditVisibility = VisibilityHelpers.ToVisibility(SoulsPageState.ShowEditButton(soul));
            DeleteVisibility = VisibilityHelpers.ToVisibility(state.ShowDeleteButton(soul));
            ReorderVisibility = VisibilityHelpers.ToVisibility(state.ShowReorderButtons);

            // The index is the soul's position in the sequence given to Section but is tested
            // against this list. For example, index 0 in the preset section asks whether the first
            // entry of state.Presets can move up.
            var list = isPresetSection ? state.Presets : state.CustomSouls;
            CanMoveUp = SoulReorder.CanMoveUp(list, index);
            CanMoveDown = SoulReorder.CanMoveDown(list, index);
        }

        /// <summary>把一组灵魂投影成行</summary>
        public static IReadOnlyList<SoulRow> Section(
            IReadOnlyList<Soul> souls, SoulsPageState state, bool isPresetSection)
        {
            // The index i comes from Select, so rows are numbered 0, 1, 2… in input order, and an
            // empty input gives an empty list.
            return new ReadOnlyListWrapper<SoulRow>(souls
                .Select((soul, i) => new SoulRow(soul, i, state, isPresetSection))
                .ToList());
        }
    }
}
