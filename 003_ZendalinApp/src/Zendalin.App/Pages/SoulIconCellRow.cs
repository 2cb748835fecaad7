/*
 * Wraps one core icon cell as an immutable, bindable row for the picker grid. The value, glyph
 * text, resolved font family and accessible name are copied once at construction. Instances come
 * only from From, which the editor dialog uses to build the grid's items.
 */
using System.Windows.Media;

namespace Zendalin.App.Pages;

/// <summary>
/// 图标选择浮层一格的绑定容器。图标候选由核心层
/// <see cref="Zendalin.Core.Pages.SoulEditorState.IconCells"/> 发出;这里只把
/// 字形 + 字体族投影给模板渲染为可点击格。
/// </summary>
public sealed class SoulIconCellRow {
    private readonly string _value;
    private readonly string _glyphText;
    private readonly System.Windows.Media.FontFamily _glyphFont;
    private readonly string _accessibleName;

    private SoulIconCellRow(Zendalin.Core.Pages.SoulIconCell cell) {
        _value = cell.Value;
        _glyphText = cell.Glyph.Text;
        _glyphFont = FontHelpers.FontFor(cell.Glyph);
        _accessibleName = cell.AccessibleName;
    }

    /// <summary>备选图标字符串本身。</summary>
    public string Value => _value;
    public string GlyphText => _glyphText;
    public FontFamily GlyphFont => _glyphFont;
    public string AccessibleName => _accessibleName;

    public static SoulIconCellRow From(Zendalin.Core.Pages.SoulIconCell cell) => new(cell);
}
