/*
 * Single-method contract that maps a font file path to a family name.
 */
namespace Zendalin.Core.Cards;

/// <summary>读出字体文件的家族名;文件读不了或不是字体时返回 null。</summary>
public interface ICardFontLoader
{
    string? FamilyName(string path);
}
