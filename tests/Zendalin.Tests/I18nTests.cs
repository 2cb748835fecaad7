/*
 * Checks the strings that L returns after L.Apply selects a language: a context key and its
 * source-language fallback, a plural chosen by the number argument, a language with no table of
 * its own, and the language resolved from system tags.
 */
using Xunit;
using Zendalin.Core.I18n;

namespace Zendalin.Tests;

/// <summary>
/// Every test sets the language through L.Apply and Dispose sets it back to SimplifiedChinese, so
/// the tests run in one non-parallel collection in order not to see each other's language.
/// </summary>
[CollectionDefinition(nameof(I18nTests), DisableParallelization = true)]
public sealed class I18nCollection;

[Collection(nameof(I18nTests))]
public sealed class I18nTests : IDisposable
{
    public void Dispose() => L.Apply(AppLanguage.SimplifiedChinese, []);

    [Fact]
    public void ContextKeyTranslatesAndSourceLanguageDropsTheContext()
    {
        L.Apply(AppLanguage.English, []);
        // Under English the context "句中" gives the English text; under SimplifiedChinese the
        // source text comes back with only the argument filled in.
        Assert.Equal("press Ctrl+Win", L.Tc("按 {0}", "句中", "Ctrl+Win"));
        L.Apply(AppLanguage.SimplifiedChinese, []);
        Assert.Equal("按 Ctrl+Win", L.Tc("按 {0}", "句中", "Ctrl+Win"));
    }

    [Fact]
    public void PluralFormFollowsTheNumberedArgument()
    {
        L.Apply(AppLanguage.English, []);
        // The argument 1 gives "day" and the argument 3 gives "days".
        Assert.Equal("1 day ago", L.T("{0} 天前", 1));
        Assert.Equal("3 days ago", L.T("{0} 天前", 3));
    }

    [Fact]
    public void JapaneseHasNoTableAndFallsBackToEnglish()
    {
        L.Apply(AppLanguage.Japanese, []);
        // Japanese reports the culture name "ja-JP", but its strings come out in English.
        Assert.Equal("ja-JP", L.UiCultureName);
        Assert.Equal("Off", L.Tc("关闭", "开关"));
    }

    [Fact]
    public void SystemTagResolvesByScriptAndRegionElseDefault()
    {
        string[] enabled = [.. L.AvailableLanguages.Select(AppLanguages.Tag)];
        // "zh-HK" gives Traditional Chinese, "fr-FR" is passed over in favour of the "zh-CN" after
        // it, and "fr-FR" alone falls back to the default "en".
        Assert.Equal(AppLanguage.TraditionalChinese, L.ResolveCurrent(null, ["zh-HK"], enabled, "en"));
        Assert.Equal(AppLanguage.SimplifiedChinese, L.ResolveCurrent(null, ["fr-FR", "zh-CN"], enabled, "en"));
        Assert.Equal(AppLanguage.English, L.ResolveCurrent(null, ["fr-FR"], enabled, "en"));
    }
}
