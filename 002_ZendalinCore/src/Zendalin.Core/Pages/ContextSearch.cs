/*
 * Decides whether a search query matches any of several text fields. A blank or null query matches
 * everything; otherwise the trimmed query is looked for as a substring in each non-null field.
 */
using System;
using System.Globalization;
using System.Linq;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>当前资料列表的纯过滤语义。页面只负责持有输入框文本。</summary>
public static class ContextSearch
{
    public static bool Matches(string? query, params string[] fields)
    {
        var needle = query?.Trim() ?? "";
        if (needle.Length == 0) return true;
        // The invariant culture and these options ignore case, accents and full/half width, so
        // "cafe" finds "Café" and "ＣＡＦＥ" whatever the device culture is.
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        return fields.Any(field => field is not null && compare.IndexOf(field, needle,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth) >= 0);
    }

    public static bool Matches(ServerPhrase phrase, string? query)
        => Matches(query, phrase.Name, phrase.Body);

    public static bool Matches(KnowledgeItem item, string? query)
        => Matches(query, item.Title, item.Url, item.FileName, item.ExtractedText);
}
