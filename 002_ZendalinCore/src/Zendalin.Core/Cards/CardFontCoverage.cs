/*
 * Decides whether a font can draw a piece of card text, using a glyph lookup delegate supplied by
 * the caller. Covers walks the text one code point at a time and asks IsSkipped whether to ignore
 * each one; it queries the delegate only for the rest. IsSkipped works through a fixed filter
 * chain that ends in a static range table. All members are static and keep no state.
 */
using System.Globalization;
using System.Text;

namespace Zendalin.Core.Cards;

/// <summary>
/// 卡图装图用的“码点‑字体覆盖”判断——隔离成无依赖的纯逻辑。
/// 字形可用性由调用方注入；空白、不可打印字符、组合要素与常见符号/emoji
/// 不参与判断，其余码点只要有一个没有字形就算不覆盖。
/// </summary>
public static class CardFontCoverage
{
    /// <summary>text 里每个应被字体覆盖的码点都有字形且字体可用时返回 true。
    /// 空白/不可打印字符（含 ASCII 空格、换行及控制字符）跳过；变体选择子与
    /// 组合键圆圈是组合符层面而非基字本身可缺字形的问题，一并跳过。
    /// 任何一个码点没字形即 false——调用方据此跳过这一段装图。</summary>
    public static bool Covers(string text, Func<int, bool> hasGlyph)
    {
        // EnumerateRunes joins surrogate pairs, so U+1F600 arrives as the single value 0x1F600,
        // and ill-formed UTF-16 arrives as U+FFFD.
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsSkipped(rune.Value))
                continue;
            // The first missing glyph returns at once, so the delegate is not called for any later
            // code point.
            if (!hasGlyph(rune.Value))
                return false;
        }
        // Empty text, or text made only of skipped code points, counts as covered.
        return true;
    }

    /// <summary>白名单：无效码点、空白/不可打印带（Control、Format）+
    /// 组合要素（变体选择子、组合键圆圈）+ 常见符号/emoji。</summary>
    public static bool IsSkipped(int codePoint)
    {
        // Checked before constructing the Rune, because that constructor throws for surrogates,
        // negative values and values above 0x10FFFF.
        if (!Rune.IsValid(codePoint))
            return true;

        var rune = new Rune(codePoint);
        if (Rune.IsWhiteSpace(rune))
            return true;

        // 空白/不可打印带：排版用布局字符，不属于“字体有没有字形”的问题；
        // 兜底白名单（Format/Control 是 IsWhiteSpace 明示之外的安全网）。
        var category = Rune.GetUnicodeCategory(rune);
        if (category is UnicodeCategory.Format or UnicodeCategory.Control)
            return true;

        // 变体选择子、组合键圆圈——组合字符层面的可缺字形问题，
        // 归入同一类不可打印处理，不误判成字体问题。
        bool combining =
            codePoint is >= 0xFE00 and <= 0xFE0F   // VS1–VS16 变体选择子
                      or >= 0xE0100 and <= 0xE01EF // VS17–VS256
                      or 0x20E3;                   // 组合键圆圈
        if (combining)
            return true;

        // For example, U+2764 falls in 0x2600–0x27BF and is skipped, while 'A' is not in the table
        // and goes to the caller's delegate.
        return IsEmojiPresentation(codePoint);
    }

    /// <summary>保守的符号/emoji 集合：这些码点常由彩色/非文本字体提供，
    /// 不以卡图字体是否含有字形来判断。</summary>
    private static bool IsEmojiPresentation(int codePoint) =>
        codePoint is 0x203C
            or 0x2049
            or 0x2122
            or 0x2139
            or >= 0x2194 and <= 0x2199
            or >= 0x21A9 and <= 0x21AA
            or >= 0x231A and <= 0x231B
            or 0x2328
            or 0x23CF
            or >= 0x23E9 and <= 0x23F3
            or >= 0x23F8 and <= 0x23FA
            or 0x24C2
            or >= 0x25AA and <= 0x25AB
            or 0x25B6
            or 0x25C0
            or >= 0x25FB and <= 0x25FE
            or >= 0x2600 and <= 0x27BF
            or >= 0x2934 and <= 0x2935
            or >= 0x2B05 and <= 0x2B07
            or >= 0x2B1B and <= 0x2B1C
            or 0x2B50
            or 0x2B55
            or 0x3030
            or 0x303D
            or 0x3297
            or 0x3299
            or >= 0x1F000 and <= 0x1F6FF
            or >= 0x1F7E0 and <= 0x1F7FF
            or >= 0x1F900 and <= 0x1F9FF
            or >= 0x1FA70 and <= 0x1FAFF;
}
