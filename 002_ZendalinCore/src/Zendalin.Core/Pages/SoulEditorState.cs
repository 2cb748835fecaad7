using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages
{
    /// <summary>
    /// UI-state carrier for the soul editor.
    /// Immutable record; every property is a pure function of
    /// (initial soul, current edit fields) so unit tests can exercise the
    /// validation + serialization logic without a UI host.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Form contract:</b> the editor's inputs are
    /// <c>displayName</c> / <c>prompt</c> (soul meta) plus an <c>emoji</c> slot.
    /// The emoji slot does double duty: it normally holds one font glyph
    /// the user picked from the icon grid, but falls back to
    /// free-text emoji entry (max 2 characters) for any value the grid does
    /// not cover. <see cref="LastIcon"/> remembers the most recent grid choice
    /// so clearing the emoji input falls back to the user's last pick.
    /// </para>
    /// <para>
    /// <b>Length counting:</b> the 30-char limit on <c>displayName</c> and the
    /// 500-char limit on <c>prompt</c> use <see cref="TextCount.Utf16Length"/>
    /// of the trimmed inputs.
    /// </para>
    /// <para>
    /// <b>Whitespace:</b> <see cref="Build"/> persists the trimmed
    /// display name and prompt (<see cref="TrimmedDisplayName"/> /
    /// <see cref="TrimmedPromptText"/>).
    /// </para>
    /// </remarks>
    public sealed record SoulEditorState(
        Soul? Initial,
        string DisplayName,
        string Emoji,
        string PromptText)
    {
        /// <summary>
        /// Default font-glyph token used when no icon has been picked
        /// (create flow, empty emoji on save, and the fallback memory for
        /// free-text emoji souls).
        /// </summary>
        public const string DefaultIcon = "sf:sparkles";

        /// <summary>Save button label shown in the editor header.</summary>
        public static string SaveButtonTitle => L.T("保存");

        /// <summary>Cancel button label shown in the editor header.</summary>
        public static string CancelButtonTitle => L.T("取消");

        /// <summary>"基本" section card header.</summary>
        public static string BasicSectionHeader => L.T("基本");

        /// <summary>Display-name input placeholder — shows only when the buffer is empty.</summary>
        public static string NamePlaceholder => L.T("名字 (例:工作我)");

        /// <summary>"图标" section card header.</summary>
        public static string IconSectionHeader => L.T("图标");

        /// <summary>"选择图标" AccessibleName on the compact icon button at the left of the emoji input.</summary>
        public static string IconPickerAccessibleName => L.T("选择图标");

        /// <summary>Emoji input placeholder ("填一个 emoji") shown inline in the right slot when no free-text emoji is stored.</summary>
        public static string EmojiInputPlaceholder => L.T("填一个 emoji");

        /// <summary>"Prompt 文本" section card header.</summary>
        public static string PromptSectionHeader => L.T("Prompt 文本");

        /// <summary>Prompt input placeholder — shows only when the buffer is empty.</summary>
        public static string PromptPlaceholder => L.T("例如:我说话简短直接,不爱用 emoji,回答时尽量给可执行的步骤");

        /// <summary>
        /// The last icon the user picked from the icon grid. Starts as
        /// <see cref="DefaultIcon"/>; <see cref="ForEdit"/> seeds it from the
        /// soul's emoji when that is a font-glyph token. Updated by
        /// <see cref="WithIcon"/> and used by <see cref="WithEmojiInput"/>
        /// as the fallback for empty input.
        /// </summary>
        public string LastIcon { get; init; } = DefaultIcon;

        /// <summary>
        /// Create a fresh state for the "ADD" flow: empty fields, the
        /// <see cref="DefaultIcon"/> as emoji and as <see cref="LastIcon"/>.
        /// </summary>
        public static SoulEditorState ForCreate() =>
            new(Initial: null, DisplayName: "", Emoji: DefaultIcon, PromptText: "");

        /// <summary>
        /// Hydrate a state from an existing <see cref="Soul"/> for the
        /// "EDIT" flow.
        ///
        /// <para>
        /// For font glyphs (starts with <c>sf:</c>): seeds
        /// <c>LastIcon = soul.Emoji</c> so the grid memory reflects the
        /// soul's current glyph.
        /// </para>
        ///
        /// <para>
        /// For anything else (free-text emoji): LastIcon falls back to
        /// <see cref="DefaultIcon"/> while <c>Emoji</c> retains the
        /// free-text value so the input slot round-trips unchanged
        /// on Save when the user doesn't open the picker.
        /// </para>
        /// </summary>
        public static SoulEditorState ForEdit(Soul soul)
        {
            // Normalize an empty `Emoji` to the `theatermasks` font-glyph
            // placeholder so the emoji is always either a font-glyph token
            // (`sf:*`) or a non-empty free-text emoji.
            string hydratedEmoji = soul.Emoji.Length == 0 ? "sf:theatermasks" : soul.Emoji;
            // LastIcon is an init-only property rather than a positional parameter, so it has to
            // be set through a with-expression. It is derived from hydratedEmoji, not soul.Emoji,
            // so a soul with an empty emoji seeds LastIcon with "sf:theatermasks".
            return new SoulEditorState(
                Initial: soul,
                DisplayName: soul.DisplayName,
                Emoji: hydratedEmoji,
                PromptText: soul.PromptText) with
                {
                    LastIcon = IsFontGlyphToken(hydratedEmoji) ? hydratedEmoji : DefaultIcon,
                };
        }

        /// <summary>
        /// True for any string starting with the "sf:" prefix. Used by
        /// <see cref="ForEdit"/> to decide whether to seed
        /// <c>LastIcon</c> from the soul's <c>Emoji</c> (font glyph) or to
        /// fall back to <see cref="DefaultIcon"/> (free-text emoji).
        /// </summary>
        private static bool IsFontGlyphToken(string s) =>
            s.StartsWith("sf:", StringComparison.Ordinal);

        /// <summary>
        /// Resolved glyph for the LEFT-slot icon button, computed from the
        /// live <see cref="Emoji"/> buffer.
        /// </summary>
        public SoulGlyphResult IconButtonGlyph => SoulGlyph.Resolve(Emoji);

        /// <summary>
        /// True when the current <see cref="Emoji"/> buffer holds a
        /// non-empty free-text emoji (no <c>sf:</c> prefix), i.e. not a
        /// font-glyph token from the grid.
        /// </summary>
        public bool IsEmojiSelected => Emoji.Length > 0 && !IsFontGlyphToken(Emoji);

        /// <summary>
        /// Free-text content of the right-hand emoji input. Returns the
        /// buffer verbatim when the user has typed a non-glyph
        /// emoji (no <c>sf:</c> prefix); returns <c>""</c> whenever the
        /// buffer holds a font-glyph token, so the TextBox shows its
        /// placeholder hint instead.
        /// </summary>
        public string EmojiInputText => IsEmojiSelected ? Emoji : "";

        /// <summary>
        /// True when the emoji input should show its placeholder
        /// hint — i.e. <see cref="EmojiInputText"/> is empty (which is
        /// also the case for font-glyph tokens).
        /// </summary>
        public bool ShowEmojiInputPlaceholder => EmojiInputText.Length == 0;

        /// <summary>Clamps free-text emoji input to its last 2 grapheme clusters.</summary>
        public static string ClampEmoji(string input)
        {
            // Input with at most two clusters is returned unchanged. LastCharacters would return
            // it verbatim too, so this only skips building its list of start offsets.
            if (TextCount.Characters(input) <= 2) return input;
            // LastCharacters gets the trimmed text and keeps its tail, so earlier characters are
            // dropped rather than later ones.
            return TextCount.LastCharacters(input, 2);
        }

        /// <summary>
        /// Apply a free-text emoji input from the user. Trims whitespace, then
        /// empty input falls back to <see cref="LastIcon"/>; meaningful input
        /// keeps the user's keystroke verbatim except for the 2-character clamp.
        /// </summary>
        /// <remarks>
        /// Does NOT reset <see cref="LastIcon"/>: the last grid pick wins on
        /// empty input, so the memory must be sticky across emoji-input edits.
        /// </remarks>
        public SoulEditorState WithEmojiInput(string input)
        {
            // Trim must run before the clamp. Otherwise trailing spaces would use up the 2-cluster
            // budget, e.g. "😀 " would be kept as two clusters including the space.
            string trimmed = TextCount.TrimWhitespaceAndNewlines(input);
            // The clamp keeps the last two clusters, so a third typed emoji pushes out the oldest
            // one. For non-empty input it never returns empty.
            string clamped = ClampEmoji(trimmed);
            // Only empty or whitespace-only input falls back to LastIcon. Any other input is
            // stored as typed, even if it happens to start with "sf:".
            return this with { Emoji = clamped.Length > 0 ? clamped : LastIcon };
        }


        /// <summary>True when an existing soul is being edited (as opposed to created).</summary>
        public bool IsEditing => Initial is not null;

        /// <summary>The "编辑灵魂" vs "新建灵魂" title text used by the editor header.</summary>
        public string Title => IsEditing ? L.T("编辑灵魂") : L.T("新建灵魂");

        /// <summary>Display-name input with whitespace/newlines trimmed.</summary>
        public string TrimmedDisplayName => TextCount.TrimWhitespaceAndNewlines(DisplayName);

        /// <summary>Prompt input with whitespace/newlines trimmed.</summary>
        public string TrimmedPromptText => TextCount.TrimWhitespaceAndNewlines(PromptText);

        /// <summary>
        /// True when the display-name input should show its placeholder hint —
        /// the user hasn't typed anything yet.
        /// </summary>
        public bool ShowNamePlaceholder => DisplayName.Length == 0;

        /// <summary>True when the prompt input should show its placeholder hint.</summary>
        public bool ShowPromptPlaceholder => PromptText.Length == 0;

        /// <summary>
        /// The grid's cells, driven from <c>SoulGlyph.Library</c>. Each cell
        /// carries the option's glyph, its title translated via <c>L.T()</c>,
        /// and is marked selected when its value matches <see cref="Emoji"/>.
        /// </summary>
        public IReadOnlyList<SoulIconCell> IconCells
        {
            get
            {
                // A new list is built on every read, so the cells always reflect the current
                // Emoji. Two reads never return the same instance.
                List<SoulIconCell> cells = new();
                // Each cell's IsSelected is computed independently. With duplicate library values,
                // several cells could be marked selected while SelectedIconIndex reports only the
                // first.
                cells.AddRange(SoulGlyph.Library.Select(b => new SoulIconCell(
                    Value: b.Value,
                    Glyph: new SoulGlyphResult(b.Glyph, IsIconFont: true),
                    AccessibleName: L.T(b.Label),
                    IsSelected: b.Value == Emoji)));
                // The list is exposed as IReadOnlyList, so callers can iterate it but are not
                // meant to add cells.
                return cells;
            }
        }

        /// <summary>
        /// Zero-based index of the grid cell whose value matches
        /// <see cref="Emoji"/>.
        /// <para>
        /// Returns <c>-1</c> when the editor holds a free-text
        /// emoji (no grid cell value matches), so the popover shows no
        /// selection.
        /// </para>
        /// </summary>
        public int SelectedIconIndex
        {
            get
            {
                // This is a linear scan of the library, repeated on every read of the property.
                for (int i = 0; i < SoulGlyph.Library.Count; i++)
                {
                    // This uses ordinal string equality, the same test IconCells uses for
                    // IsSelected. If the library held duplicate values, only the first index would
                    // be returned. An "sf:" token absent from the library also yields -1.
                    if (SoulGlyph.Library[i].Value == Emoji) return i;
                }
                // -1 covers both free-text emoji and any value not in the library, so callers must
                // treat it as "no selection" rather than as an index.
                return -1;
            }
        }

        /// <summary>
        /// Apply an icon value picked from the icon grid.
        /// Updates BOTH the displayed glyph (<see cref="Emoji"/>) and the
        /// fallback memory (<see cref="LastIcon"/>).
        /// </summary>
        public SoulEditorState WithIcon(string value) =>
            this with { Emoji = value, LastIcon = value };

        /// <summary>UTF-16 length of the trimmed display name.</summary>
        public int DisplayNameCount => TextCount.Utf16Length(TrimmedDisplayName);

        /// <summary>"20 / 30" style counter line. Always rendered (zero on fresh forms).</summary>
        public string DisplayNameCounterText => $"{DisplayNameCount} / {30}";

        /// <summary>True when the trimmed display name crosses the character cap.</summary>
        public bool IsDisplayNameOverLimit => DisplayNameCount > 30;

        /// <summary>UTF-16 length of the trimmed prompt.</summary>
        public int PromptCount => TextCount.Utf16Length(TrimmedPromptText);

        /// <summary>"500 / 500" style counter line. Always rendered (zero on fresh forms).</summary>
        public string PromptCounterText => $"{PromptCount} / {500}";

        /// <summary>True when the trimmed prompt crosses the character cap.</summary>
        public bool IsPromptOverLimit => PromptCount > 500;

        /// <summary>
        /// True when the editor's Save action is enabled. Requires non-whitespace
        /// name + prompt inputs and neither input exceeding its length cap.
        /// </summary>
        public bool CanSave =>
            TrimmedDisplayName.Length > 0 &&
            TrimmedPromptText.Length > 0 &&
            !IsDisplayNameOverLimit &&
            !IsPromptOverLimit;

        /// <summary>
        /// Mints a fresh id for a new soul:
        /// <c>custom-&lt;uppercased guid&gt;</c>.
        /// </summary>
        public static string NewCustomSoulId(Guid id) =>
            "custom-" + id.ToString("D").ToUpperInvariant();

        /// <summary>
        /// Materializes a <see cref="Soul"/> from the current edit state
        /// using <see cref="NewCustomSoulId"/> for fresh souls and keeping
        /// the existing id when editing. Caller must check
        /// <see cref="CanSave"/> first.
        /// </summary>
        public Soul Build(Guid newId)
        {
            // When editing, newId is ignored and the soul keeps its existing id. A new id is
            // minted only in the create flow.
            string id = Initial is null
                ? NewCustomSoulId(newId)
                : Initial.Id;
            // Name and prompt are stored trimmed, while the emoji is stored untrimmed, as
            // WithEmojiInput left it. An empty emoji, which ForCreate, ForEdit and WithEmojiInput
            // never produce themselves, is replaced with DefaultIcon. No length or emptiness check
            // happens here, so an over-limit or blank name is persisted unless the caller checked
            // CanSave first.
            return new Soul(
                id,
                TrimmedDisplayName,
                Emoji.Length == 0 ? DefaultIcon : Emoji,
                TrimmedPromptText,
                false,
                null);
        }
    }

    /// <summary>
    /// One cell in the 图标 grid: a font-glyph token + its resolved
    /// <see cref="SoulGlyphResult"/> + localized accessible name + a
    /// "currently selected" flag. Returned by
    /// <see cref="SoulEditorState.IconCells"/> so the popup panel can
    /// iterate a single collection.
    /// </summary>
    public sealed record SoulIconCell(
        string Value,
        SoulGlyphResult Glyph,
        string AccessibleName,
        bool IsSelected);

    /// <summary>
    /// Text counting and trimming helpers. <see cref="Characters"/>,
    /// <see cref="LastCharacters"/> and <see cref="FirstCharacters"/> work on
    /// extended grapheme clusters, so a ZWJ-joined family emoji like
    /// <c>👨‍👩‍👧‍👦</c> counts as ONE character even though it spans
    /// several UTF-16 units.
    /// </summary>
    public static class TextCount
    {
        /// <summary>
        /// This covers horizontal whitespace only. It deliberately omits \n, \r, \v, \f, U+0085,
        /// U+2028 and U+2029, so TrimWhitespace leaves line breaks at the ends in place.
        /// </summary>
        private static readonly char[] TrimChars =
        {
            '\t', ' ', '\u00A0', '\u1680', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004',
            '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200A', '\u202F', '\u205F', '\u3000',
        };

        /// <summary>
        /// Extended-grapheme-cluster count of a UTF-16 string.
        /// Returns <c>0</c> on empty input.
        /// </summary>
        public static int Characters(string s)
        {
            // Empty input returns 0 without creating an enumerator.
            if (s.Length == 0) return 0;
            int n = 0;
            // Clusters are delimited by StringInfo. A surrogate pair or a base character with
            // combining marks counts as one, even though string.Length counts several.
            TextElementEnumerator en = StringInfo.GetTextElementEnumerator(s);
            while (en.MoveNext()) n++;
            // Counting grapheme clusters here differs from Utf16Length, which the display-name and
            // prompt limits use.
            return n;
        }

        /// <summary>
        /// UTF-16 length of a string (= .NET <c>string.Length</c>).
        /// </summary>
        public static int Utf16Length(string s) => s.Length;

        /// <summary>
        /// Trim leading + trailing Unicode whitespace and line breaks from
        /// <paramref name="s"/> (<c>string.Trim()</c>).
        /// </summary>
        public static string TrimWhitespaceAndNewlines(string s) => s.Trim();

        /// <summary>
        /// Trim leading + trailing horizontal whitespace from
        /// <paramref name="s"/>, leaving line breaks in place.
        /// Uses <c>TrimChars</c> (U+0009 / U+0020 / U+00A0 / U+1680 /
        /// U+2000–U+200A / U+202F / U+205F / U+3000).
        /// </summary>
        public static string TrimWhitespace(string s) => s.Trim(TrimChars);

        /// <summary>
        /// Return the final <paramref name="count"/> grapheme clusters of
        /// <paramref name="s"/>, so truncation never cuts a ZWJ joiner /
        /// variation selector mid-cluster. Returns <paramref name="s"/>
        /// verbatim when it has &lt;= <paramref name="count"/> clusters.
        /// </summary>
        public static string LastCharacters(string s, int count)
        {
            // A non-positive count yields an empty string even for non-empty input.
            if (count <= 0) return "";
            // Empty input is returned as-is for any positive count.
            if (s.Length == 0) return s;
            List<int> starts = new();
            TextElementEnumerator en =
                StringInfo.GetTextElementEnumerator(s);
            while (en.MoveNext()) starts.Add(en.ElementIndex);
            // With no more clusters than requested, the whole string is returned without slicing.
            if (starts.Count <= count) return s;
            // starts[i] is the UTF-16 offset where cluster i begins, so slicing from starts[Count
            // - count] keeps exactly the last count clusters. For example, "ab👍" has starts 0, 1,
            // 2 and count 2 gives starts[1], i.e. "b👍". The check above guarantees Count > count,
            // so the index is at least 1.
            return s[starts[starts.Count - count]..];
        }

        /// <summary>
        /// Return the first <paramref name="count"/> grapheme clusters of
        /// <paramref name="s"/>, the forward dual of
        /// <see cref="LastCharacters"/>. Returns <paramref name="s"/> verbatim
        /// when it has &lt;= <paramref name="count"/> clusters, so a ZWJ joiner /
        /// variation selector is never cut mid-cluster.
        /// </summary>
        public static string FirstCharacters(string s, int count)
        {
            // A non-positive count yields an empty string, mirroring LastCharacters.
            if (count <= 0) return "";
            // Empty input is returned as-is for any positive count.
            if (s.Length == 0) return s;
            TextElementEnumerator en = StringInfo.GetTextElementEnumerator(s);
            int n = 0;
            while (en.MoveNext())
            {
                // n counts clusters seen so far. The loop stops as soon as the count-th cluster is
                // reached, so the rest of the string is never enumerated.
                n++;
                if (n == count)
                {
                    // The end offset is the start of the count-th cluster plus its UTF-16 length.
                    // For example, "a👍b" with count 2 has clusters at 0, 1 (length 2) and 3, so
                    // end = 1 + 2 = 3 and the result is "a👍".
                    int end = en.ElementIndex + en.GetTextElement().Length;
                    // When the count-th cluster is also the last one, end equals s.Length and the
                    // original string is returned without slicing.
                    return end < s.Length ? s[..end] : s;
                }
            }
            // Fewer clusters than requested -> whole string (MoveNext exhausted).
            return s;
        }
    }

    /// <summary>
    /// Tray menu item model.
    ///
    /// <para>
    /// The <see cref="IsSeparator"/> predicate (no <see cref="Command"/>)
    /// is what gates rendering the tray-popup row as a 1px hairline.
    /// </para>
    /// </summary>
    public sealed record TrayMenuItem(
        TrayCommand? Command,
        string Title,
        string Trailing = "")
    {
        /// <summary>
        /// Separator entry — no command and an empty title.
        /// </summary>
        public static TrayMenuItem Separator { get; } = new(default(TrayCommand?), "");

        /// <summary>True when this row is the 1px hairline separator (Command is null).</summary>
        public bool IsSeparator => !Command.HasValue;

        /// <summary>
        /// Locked flag for this row. Starts false; the view overlays
        /// the runtime value onto every row before binding.
        /// </summary>
        public bool IsLocked { get; init; }

        /// <summary>
        /// Plain-language menu label for this action (the <c>Title</c>;
        /// empty for <see cref="Separator"/>).
        /// </summary>
        public string Display => Title;
    }
}
