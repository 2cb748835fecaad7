using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>
/// 图符库里的一个条目:符号名、显示名、分组,以及它在图标字型里的字符。
/// </summary>
public sealed record SoulIconOption(string Symbol, string Label, string Group, string Glyph)
{
    /// <summary>存进灵魂 emoji 槽位的值(带 <c>"sf:"</c> 前缀)</summary>
    public string Value => SoulGlyph.SFPrefix + Symbol;
}
