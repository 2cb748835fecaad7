/*
 * Validates a rename by trimming and requiring 1 to 120 chars, then returns a copy that differs
 * only in Title; invalid input yields null, not the unchanged item.
 */
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>知识条目改名：只改标题，不触碰 url / prose / fileName / index。</summary>
public static class KnowledgeTitleEdit
{
    /// <summary>去首尾空白后的合法名字；空白或超过 120 字符时返回 null。</summary>
    public static string? ValidTitle(string raw)
    {
        var t = raw.Trim();
        return t.Length is <= 0 or > 120 ? null : t;
    }

    /// <summary>名字合法时返回改名后的整条；否则返回 null。</summary>
    public static KnowledgeItem? Apply(KnowledgeItem item, string raw) =>
        ValidTitle(raw) is { } t ? item with { Title = t } : null;
}
