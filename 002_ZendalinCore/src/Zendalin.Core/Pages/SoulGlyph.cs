/*
 * Maps the value in a soul's emoji slot to what should be drawn. A value starting with "sf:" names
 * a symbol that is looked up to an icon-font character, and any other non-empty value is shown
 * unchanged as an emoji. The lookup table is built once from LegacyGlyphs, and then every Library
 * entry is written over it. Library is also the editor's pick list, and each option's Value is the
 * prefixed form that Resolve accepts back. Unknown symbols, null and empty values all end up at
 * FallbackGlyph.
 */
using System;
using System.Collections.Generic;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>
/// 灵魂 emoji 槽位的 <c>"sf:"</c> 值 ↔ 图标字型里的字符。
/// 查不到的符号一律回退到 <see cref="FallbackGlyph"/>(面具)。
/// </summary>
public static class SoulGlyph
{
    /// <summary>灵魂 emoji 槽位的 <c>"sf:"</c> 前缀</summary>
    public const string SFPrefix = "sf:";
    /// <summary>查无时的回退符号</summary>
    public const string FallbackSymbol = "theatermasks";
    /// <summary>
    /// Resolves through the "sf:" branch to the theatermasks Library entry, whose glyph string
    /// equals FallbackGlyph, so it draws the same as an empty slot.
    /// </summary>
    public const string FallbackValue = SFPrefix + FallbackSymbol;
    /// <summary>新建自定义灵魂默认的图符(<see cref="Library"/> 里的「星光」)</summary>
    public const string NewCustomSoulDefault = SFPrefix + "sparkles";
    /// <summary>回退图符字符(与 <see cref="FallbackSymbol"/> 的字符相同)</summary>
    public const string FallbackGlyph = "\uE771";

    /// <summary>图库的分组</summary>
    public static IReadOnlyList<string> Groups { get; } = ["tone", "role", "expression"];

    /// <summary>灵魂编辑器可选的图符库</summary>
    public static IReadOnlyList<SoulIconOption> Library { get; } =
    [
        new("sparkles", "星光", "tone", "\uEA38"),
        new("heart", "温暖", "tone", "\uEB51"),
        new("sun.max", "阳光", "tone", "\uE706"),
        new("flame", "热情", "tone", "\uECAD"),
        new("leaf", "自然", "tone", "\uE8BE"),
        new("moon.stars", "诗意", "tone", "\uE708"),
        new("bolt", "干脆", "tone", "\uE945"),
        new("snowflake", "冷静", "tone", "\uE9CA"),
        new("cloud", "温柔", "tone", "\uE753"),
        new("face.smiling", "开心", "tone", "\uE76E"),
        new("hands.clap", "鼓励", "tone", "\uE8E1"),
        new("crown", "霸气", "tone", "\uECA7"),
        new("theatermasks", "角色", "role", "\uE771"),
        new("briefcase", "职场", "role", "\uE821"),
        new("building.2", "公司", "role", "\uEC07"),
        new("graduationcap", "学术", "role", "\uE7BE"),
        new("book", "文学", "role", "\uE736"),
        new("newspaper", "新闻", "role", "\uF000"),
        new("megaphone", "营销", "role", "\uE789"),
        new("cart", "电商", "role", "\uE7BF"),
        new("chart.line.uptrend.xyaxis", "数据", "role", "\uEAFC"),
        new("chevron.left.forwardslash.chevron.right", "代码", "role", "\uE943"),
        new("stethoscope", "医疗", "role", "\uE95E"),
        new("building.columns", "法律", "role", "\uE825"),
        new("paintpalette", "创作", "role", "\uE790"),
        new("music.note", "音乐", "role", "\uEC4F"),
        new("gamecontroller", "游戏", "role", "\uE7FC"),
        new("cup.and.saucer", "轻松", "role", "\uEC32"),
        new("quote.bubble", "原话", "expression", "\uE90A"),
        new("bubble.left.and.bubble.right", "聊天", "expression", "\uE8F2"),
        new("text.alignleft", "简洁", "expression", "\uE8E4"),
        new("list.bullet", "条理", "expression", "\uE8FD"),
        new("checkmark.seal", "严谨", "expression", "\uE930"),
        new("scissors", "精简", "expression", "\uE8C6"),
        new("wand.and.stars", "润色", "expression", "\uEC87"),
        new("lightbulb", "创意", "expression", "\uEA80"),
        new("brain.head.profile", "思考", "expression", "\uEA91"),
        new("globe.asia.australia", "多语言", "expression", "\uE909"),
        new("gift", "祝福", "expression", "\uF133"),
        new("pawprint", "可爱", "expression", "\uEBE8"),
    ];

    /// <summary>只用于渲染旧值、不出现在图库里的符号</summary>
    private static readonly Dictionary<string, string> LegacyGlyphs = new(StringComparer.Ordinal)
    {
        ["text.bubble"] = "\uE8BD",
        ["bubble.left"] = "\uE8BD",
        ["bolt.fill"] = "\uE945",
        ["heart.fill"] = "\uEB52",
        ["briefcase.fill"] = "\uE821",
        ["leaf.fill"] = "\uE8BE",
        ["star.fill"] = "\uE735",
        ["books.vertical"] = "\uE8F1",
        ["star"] = "\uE734",
        ["drop"] = "\uEB42",
        ["hand.wave"] = "\uE927",
        ["airplane"] = "\uE709",
        ["camera"] = "\uE722",
        ["house"] = "\uE80F",
        ["tree"] = "\uEC0A",
        ["fish"] = "\uED56",
        ["bicycle"] = "\uED57",
        ["heart.text.square"] = "\uEB52",
        ["figure.walk"] = "\uE805",
    };

    /// <summary>图符名 -> 字符:旧符号加上图库里的全部条目</summary>
    private static readonly IReadOnlyDictionary<string, string> ResolutionTable = BuildResolutionTable();

    /// <summary>
    /// Called from the ResolutionTable initializer. Static initializers run in textual order, so
    /// Library and LegacyGlyphs, declared above, are already set; moving ResolutionTable above them
    /// would hand this method null.
    /// </summary>
    private static Dictionary<string, string> BuildResolutionTable()
    {
        // The legacy entries are copied with ordinal comparison, so lookups are case-sensitive:
        // "Heart" does not match "heart" and falls back.
        var table = new Dictionary<string, string>(LegacyGlyphs, StringComparer.Ordinal);
        // The indexer is used instead of Add, so a Library symbol that also appears in
        // LegacyGlyphs replaces the legacy glyph instead of throwing.
        foreach (var option in Library)
            table[option.Symbol] = option.Glyph;
        // Exposed only through the private read-only field; IsMapped, GlyphFor and Resolve only
        // read it.
        return table;
    }

    /// <summary>只用于渲染旧值的符号名</summary>
    public static IReadOnlyCollection<string> LegacyRenderOnlySymbols => LegacyGlyphs.Keys;

    /// <summary>解析表是否认得这个符号名</summary>
    public static bool IsMapped(string symbol) => ResolutionTable.ContainsKey(symbol);

    /// <summary>图符名 -> 字符。查不到返回 <see cref="FallbackGlyph"/>。</summary>
    public static string GlyphFor(string symbol) =>
        ResolutionTable.TryGetValue(symbol, out var glyph) ? glyph : FallbackGlyph;

    /// <summary>
    /// 灵魂 emoji 槽位的值 -> 渲染形态:<c>"sf:"</c> 开头按解析表渲染成图符字符
    /// (<see cref="SoulGlyphResult.IsIconFont"/> = <c>true</c>),否则原样当 emoji 渲染;
    /// <c>null</c>/空返回回退图符。
    /// </summary>
    public static SoulGlyphResult Resolve(Soul soul) => Resolve(soul.Emoji);

    /// <inheritdoc cref="Resolve(Soul)"/>
    public static SoulGlyphResult Resolve(string? emoji)
    {
        // Null and empty both give the fallback with IsIconFont true, so the UI draws it in the
        // icon font instead of showing blank text. A whitespace-only value is not empty and goes
        // to the emoji branch.
        if (string.IsNullOrEmpty(emoji)) return new(FallbackGlyph, IsIconFont: true);
        // Ordinal prefix match, so "SF:heart" is drawn as literal text. "sf:heart" slices to
        // "heart" and gets its Library glyph, while "sf:unknown" and a bare "sf:" (empty symbol)
        // both get FallbackGlyph.
        if (emoji.StartsWith(SFPrefix, StringComparison.Ordinal))
            return new(GlyphFor(emoji[SFPrefix.Length..]), IsIconFont: true);
        // Anything without the prefix, such as an actual emoji character, is passed through
        // unchanged with IsIconFont false.
        return new(emoji, IsIconFont: false);
    }
}
