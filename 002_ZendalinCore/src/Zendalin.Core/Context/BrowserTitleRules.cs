/*
 * Pulls the page name out of a browser window title, but only when the foreground id is on a fixed
 * browser list. PageTitle strips the longest matching product suffix and any trailing separators.
 */
namespace Zendalin.Core.Context;

/// <summary>
/// 浏览器窗口标题分析。
/// 浏览器窗口标题通常是 “页面标题 – 浏览器”。只有前台是已知浏览器时才尝试提取页面标题；
/// 普通窗口标题永远不被切分，避免把任意应用标题的右侧片段误判成“页面”。
/// </summary>
public static class BrowserTitleRules
{
    private static readonly string[] BrowserIds =
    [
        "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore",
        "360se", "360chrome", "sogouexplorer", "qqbrowser", "ucbrowser", "maxthon",
    ];

    /// <summary>浏览器通常附加的产品后缀，优先匹配更完整的后缀形式。</summary>
    private static readonly string[] ProductSuffixes =
    [
        "Google Chrome", "Microsoft Edge", "Mozilla Firefox", "Opera", "Brave", "Vivaldi",
        "Internet Explorer", "360安全浏览器", "搜狗高速浏览器", "QQ浏览器",
    ];

    private static readonly char[] Separators = ['-', '—', '–', '|'];

    /// <summary>判断前台浏览器 bundle id 是否属于已支持的浏览器。</summary>
    public static bool IsBrowser(string bundleId) =>
        bundleId is not null && BrowserIds.Contains(bundleId.Trim().ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>
    /// 若为浏览器窗口且标题可提取出页面标题，则返回页面标题；否则返回 null。
    /// 例如 Chrome 标题 “GitHub – Google Chrome” 会提取出 “GitHub”。
    /// </summary>
    public static string PageTitle(string bundleId, string windowTitle)
    {
        if (!IsBrowser(bundleId) || string.IsNullOrWhiteSpace(windowTitle))
        {
            return null;
        }

        var title = windowTitle.Trim();
        // Longer suffixes are tried first, and the first match ends the loop.
        foreach (var suffix in ProductSuffixes.OrderByDescending(s => s.Length))
        {
            if (!title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var page = title[..(title.Length - suffix.Length)].TrimEnd();
            // "GitHub – Google Chrome" is cut to "GitHub –", then to "GitHub". Only trailing
            // separators are removed, so "A - B - Opera" gives "A - B".
            page = page.TrimEnd(Separators).TrimEnd();
            // A title that is only the suffix, such as "Google Chrome", gives null rather than an
            // empty page name.
            return string.IsNullOrWhiteSpace(page) ? null : page;
        }

        // 标题本身就是页面名（部分浏览器/窗口形态），直接采用整个标题。
        return title;
    }
}
