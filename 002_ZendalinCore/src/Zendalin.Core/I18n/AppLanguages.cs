/*
 * Maps each AppLanguage value to fixed per-language data: a tag and its reverse lookup, a name
 * written in that language, a width factor, a punctuation flag, a Windows culture name, a fallback
 * order and a target spec. The members are independent switches over the same six values. Tag,
 * NativeName, WindowsCulture, TextWidth and UsesFullWidthPunctuation send any unlisted value to
 * the Simplified Chinese answer.
 */
namespace Zendalin.Core.I18n;

public static class AppLanguages
{
    /// <summary>
    /// Source is the one language with an empty fallback chain, and every other chain ends at it.
    /// </summary>
    public const AppLanguage Source = AppLanguage.SimplifiedChinese;

    /// <summary>
    /// Adding a language here also needs an arm in every switch below; otherwise it falls to the
    /// default arms.
    /// </summary>
    public static readonly IReadOnlyList<AppLanguage> All =
    [
        AppLanguage.SimplifiedChinese,
        AppLanguage.TraditionalChinese,
        AppLanguage.English,
        AppLanguage.Japanese,
        AppLanguage.Korean,
        AppLanguage.Vietnamese
    ];

    public static string Tag(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => "zh-Hans",
        AppLanguage.TraditionalChinese => "zh-Hant",
        AppLanguage.English => "en",
        AppLanguage.Japanese => "ja",
        AppLanguage.Korean => "ko",
        AppLanguage.Vietnamese => "vi",
        _ => "zh-Hans"
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "EN" or "en-US" returns null. For the six listed
    /// values it is the inverse of Tag.
    /// </summary>
    public static AppLanguage? FromTag(string tag) => tag switch
    {
        "zh-Hans" => AppLanguage.SimplifiedChinese,
        "zh-Hant" => AppLanguage.TraditionalChinese,
        "en" => AppLanguage.English,
        "ja" => AppLanguage.Japanese,
        "ko" => AppLanguage.Korean,
        "vi" => AppLanguage.Vietnamese,
        _ => null
    };

    public static string NativeName(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => "简体中文",
        AppLanguage.TraditionalChinese => "繁體中文",
        AppLanguage.English => "English",
        AppLanguage.Japanese => "日本語",
        AppLanguage.Korean => "한국어",
        AppLanguage.Vietnamese => "Tiếng Việt",
        _ => "简体中文"
    };

    /// <summary>
    /// Returns 2 for English and Vietnamese and 1 for every other value.
    /// </summary>
    public static int TextWidth(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => 1,
        AppLanguage.TraditionalChinese => 1,
        AppLanguage.English => 2,
        AppLanguage.Japanese => 1,
        AppLanguage.Korean => 1,
        AppLanguage.Vietnamese => 2,
        _ => 1
    };

    public static bool UsesFullWidthPunctuation(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => true,
        AppLanguage.TraditionalChinese => true,
        AppLanguage.English => false,
        AppLanguage.Japanese => true,
        AppLanguage.Korean => false,
        AppLanguage.Vietnamese => false,
        _ => true
    };

    public static string WindowsCulture(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => "zh-CN",
        AppLanguage.TraditionalChinese => "zh-TW",
        AppLanguage.English => "en-US",
        AppLanguage.Japanese => "ja-JP",
        AppLanguage.Korean => "ko-KR",
        AppLanguage.Vietnamese => "vi-VN",
        _ => "zh-CN"
    };

    /// <summary>
    /// The chain excludes the language itself. For example, Japanese tries English and then
    /// Simplified Chinese, while Traditional Chinese goes straight to Simplified Chinese.
    /// </summary>
    public static IReadOnlyList<AppLanguage> FallbackChain(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => [],
        AppLanguage.TraditionalChinese => [AppLanguage.SimplifiedChinese],
        AppLanguage.English => [AppLanguage.SimplifiedChinese],
        AppLanguage.Japanese => [AppLanguage.English, AppLanguage.SimplifiedChinese],
        AppLanguage.Korean => [AppLanguage.English, AppLanguage.SimplifiedChinese],
        AppLanguage.Vietnamese => [AppLanguage.English, AppLanguage.SimplifiedChinese],
        _ => []
    };

    /// <summary>
    /// Both Chinese specs share "zh", "cmn" and "yue". Traditional Chinese differs by "hant", a
    /// "yue" entry and the "tw", "hk" and "mo" entries. Only Simplified Chinese passes true as the
    /// last argument.
    /// </summary>
    internal static TargetLanguageSpec TargetSpec(this AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => new(["zh", "cmn", "yue"], ["hans"], [], [], true),
        AppLanguage.TraditionalChinese => new(["zh", "cmn", "yue"], ["hant"], ["yue"], ["tw", "hk", "mo"], false),
        AppLanguage.English => new(["en"], [], [], [], false),
        AppLanguage.Japanese => new(["ja"], [], [], [], false),
        AppLanguage.Korean => new(["ko"], [], [], [], false),
        AppLanguage.Vietnamese => new(["vi"], [], [], [], false),
        _ => TargetLanguageSpec.Default
    };
}
