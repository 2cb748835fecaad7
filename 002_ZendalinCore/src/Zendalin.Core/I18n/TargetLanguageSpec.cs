/*
 * Decides whether a system language tag such as zh-Hant-TW belongs to one interface language by
 * comparing its lowercased subtags against the record's lists.
 */
namespace Zendalin.Core.I18n;

/// <summary>
/// 系统语言标签怎样对上一个界面语言：主语言要在 <paramref name="Languages"/> 里；
/// 有 <paramref name="Scripts"/> 时，标签里的文字要对上，没写文字就看主语言（<paramref name="ScriptLanguages"/>，如 yue）
/// 或地区（<paramref name="ScriptRegions"/>，如 tw）定，都定不下来时看 <paramref name="IsDefault"/>。
/// </summary>
internal sealed record TargetLanguageSpec(
    string[] Languages, string[] Scripts, string[] ScriptLanguages, string[] ScriptRegions, bool IsDefault)
{
    /// <summary>
    /// Default never matches, since its language list is empty.
    /// </summary>
    public static TargetLanguageSpec Default { get; } = new([], [], [], [], false);

    public bool Matches(string tag)
    {
        // Splits on both - and _, so zh_TW and zh-TW compare alike; the lists must hold lowercase
        // entries.
        var parts = tag.ToLowerInvariant().Split('-', '_');
        if (!Languages.Contains(parts[0]))
            return false;
        if (Scripts.Length == 0)
            return true;
        // A four-letter subtag is taken as the script and settles the match alone: zh-Hans-TW
        // matches only a spec whose Scripts include hans.
        if (parts.Skip(1).FirstOrDefault(p => p.Length == 4) is { } script)
            return Scripts.Contains(script);
        return ScriptLanguages.Contains(parts[0]) || parts.Skip(1).Any(ScriptRegions.Contains) || IsDefault;
    }
}
