/*
 * Picks the interface language once and then serves localized strings from it. Apply resolves a
 * language from the user's choice and the system tags, T looks a key up along the current
 * language's fallback chain, expands plural markers and fills in arguments, and Tc and Quoted
 * build on T and on the current language. Language is static state shared by every lookup, so
 * Apply must run before text is fetched; until then lookups use AppLanguages.Source.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zendalin.Core.I18n;

/// <summary>
/// 界面文案的入口。键是简体中文原文（见 <see cref="I18nTable"/> 的约定），
/// 当前语言没有的条目按 <see cref="AppLanguages.FallbackChain"/> 往下找，最后用原文。
/// </summary>
public static class L
{
    /// <summary>
    /// Matches {index|singular|plural}, where neither form may contain a pipe or brace; e.g.
    /// {0|day|days}.
    /// </summary>
    static readonly Regex Plural = new(@"\{(\d+)\|([^|{}]*)\|([^|{}]*)\}");

    /// <summary>
    /// Set once when the class is initialized, so later changes to the UI culture are not seen by
    /// SystemTags.
    /// </summary>
    static readonly string[] startupTags = [CultureInfo.CurrentUICulture.Name];

    /// <summary>当前界面语言。启动时由 <see cref="Apply"/> 定下。</summary>
    public static AppLanguage Language { get; private set; } = AppLanguages.Source;

    /// <summary>可以在设置里选的界面语言。</summary>
    public static IReadOnlyList<AppLanguage> AvailableLanguages => AppLanguages.All;

    /// <summary>当前语言的 IETF 标签，发给服务端。</summary>
    public static string LanguageTag => Language.Tag();

    /// <summary>宿主界面的语言标签，远程配置按它分份。</summary>
    public static string HostLanguageTag => LanguageTag;

    /// <summary>当前语言对应的 Windows 区域名，如 zh-CN。</summary>
    public static string UiCultureName => Language.WindowsCulture();

    /// <summary>系统的界面语言标签，取自启动时的 UI 区域。</summary>
    public static IReadOnlyList<string> SystemTags() => startupTags;

    /// <summary>按用户的选择（<c>null</c> 是跟随系统）和系统语言定下界面语言。</summary>
    public static void Apply(AppLanguage? choice, IEnumerable<string> systemTags) =>
        Language = ResolveCurrent(choice, systemTags,
            AvailableLanguages.Select(AppLanguages.Tag).ToArray(), StringTables.DefaultLanguageCode);

    /// <summary>
    /// 选了可用的语言就用它；否则按系统语言的先后找第一个对得上的可用语言，都对不上用 <paramref name="fallbackTag"/>。
    /// 带文字或地区才定得下来的写法（繁体）先比，默认写法（简体）最后比。
    /// </summary>
    public static AppLanguage ResolveCurrent(AppLanguage? choice, IEnumerable<string> systemTags,
        string[] enabledTags, string fallbackTag)
    {
        // OfType drops tags that name no known language; ordering by IsDefault puts specific specs
        // such as Traditional first, because a default spec also accepts script-less tags of its
        // language and would otherwise claim zh-TW. OrderBy is stable, so the enabled order holds
        // otherwise.
        var enabled = enabledTags.Select(AppLanguages.FromTag).OfType<AppLanguage>()
            .OrderBy(l => l.TargetSpec().IsDefault).ToArray();
        // A chosen language that is not enabled is ignored and resolution falls through to the
        // system tags.
        if (choice is { } chosen && enabled.Contains(chosen))
            return chosen;
        // The outer loop is over system tags, so the user's first system preference wins over
        // later ones whatever the enabled order.
        foreach (var tag in systemTags)
            foreach (var language in enabled)
                if (language.TargetSpec().Matches(tag))
                    return language;
        // If the fallback tag is unknown too, the source language is used, so a language is always
        // returned.
        return AppLanguages.FromTag(fallbackTag) ?? AppLanguages.Source;
    }

    /// <summary>
    /// 取 <paramref name="key"/> 在当前语言里的文案，再代入参数。
    /// 文案里的 <c>{0|day|days}</c> 按第 0 个参数是不是 1 取单数或复数。
    /// </summary>
    public static string T(string key, params object?[] args)
    {
        var text = Lookup(key);
        // Without arguments the text is returned untouched, so literal braces in it are never
        // parsed as format items.
        if (args.Length == 0)
            return text;
        // Plural markers are resolved before string.Format, comparing the argument as invariant
        // text: with 1, or a double 1.0 that prints "1", {0|day|days} gives day; with 2 it gives
        // days. An index past the end of args throws.
        text = Plural.Replace(text, m =>
            Convert.ToString(args[int.Parse(m.Groups[1].Value)], CultureInfo.InvariantCulture) == "1"
                ? m.Groups[2].Value
                : m.Groups[3].Value);
        // The remaining {0}-style items are filled in with the current culture's formatting.
        return string.Format(text, args);
    }

    /// <summary>同一段原文在不同地方要不同译法时，用 <c>原文@@场合</c> 作键。</summary>
    public static string Tc(string key, string context, params object?[] args) => T(key + "@@" + context, args);

    /// <summary>给插进句子的名称加上当前语言的引号。</summary>
    public static string Quoted(string text) =>
        Language.UsesFullWidthPunctuation() ? "「" + text + "」" : "“" + text + "”";

    static string Lookup(string key)
    {
        // Tries the current language first, then each language of its fallback chain in order.
        foreach (var language in (AppLanguage[])[Language, .. Language.FallbackChain()])
        {
            // The source language reads the SimplifiedChinese table directly; any other comes from
            // GetDictionary, and a null table is skipped.
            var table = language == AppLanguages.Source ? StringTables.SimplifiedChinese : StringTables.GetDictionary(language);
            if (table != null && table.TryGetValue(key, out var text))
                return text;
        }
        // A Tc key reaches this point with its @@ context still attached, so a missing entry shows
        // that suffix as well.
        return key;
    }
}
