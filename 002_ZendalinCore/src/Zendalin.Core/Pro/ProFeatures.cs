/*
 * Builds the list of Pro benefit lines for the settings page. A non-empty server list is used
 * unchanged. Otherwise List puts a localized quota line first and then adds the localized Defaults
 * entries.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pro;

/// <summary>
/// Pro 权益里的功能清单。
///
/// 这份清单是客户端常量，设置页 Pro 区读这里渲染；服务端下发了功能集时以下发的为准，
/// 消费方只经 <see cref="ProFeatures.List"/> 拿渲染列表。
/// </summary>
public static class ProFeatures
{
    /// <summary>服务端没有下发功能集时的默认条目（渲染时再本地化）。</summary>
    public static IReadOnlyList<string> Defaults { get; } =
        [
            "更快的语音听写整理速度",
            "跨设备云同步",
            "超长语音听写",
            "无限量的智能纠错，智能联想",
            "高需求期间优先访问",
            "常用语最大使用量",
            "知识库最大使用量",
            "记忆最大使用量",
            "技能最大使用量",
            "全能写作助手",
            "杂乱的边说边想，变成条理清晰的文字",
            "标点、分段、列表、多语言混排自动规范",
            "个性化写作风格和语气",
            "每个应用不同的语气",
            "智能联想，拼音打错也能猜对",
            "任何问题，技能指令",
            "语音说话就可以编辑",
            "帮忙回复 3 个候选",
            "自动感知时间、位置与日程",
            "翻译、总结、改写、扩写",
            "语气灵魂，定制你的专属风格（最大用量）",
            "个人词典，人名术语永不写错",
            "常用语：说出名称，整段插入（最大用量）",
            "我的记忆，记住你的背景与偏好（最大用量）",
            "个人知识库：网页、文档、截图随手引用（最大用量）",
        ];

    /// <summary>
    /// 设置页 Pro 区渲染清单：服务端下发了非空功能集就直接用；
    /// 否则为一行额度说明 + 本地化后的 <see cref="Defaults"/>。
    /// 倍数 = <paramref name="proDaily"/> / max(1, <paramref name="freeDaily"/>)，至少为 1。
    /// <paramref name="unlimited"/> 为 true 时额度行显示"字数不限"。
    /// </summary>
    public static IReadOnlyList<string> List(
        int proDaily,
        int freeDaily,
        bool unlimited = false,
        IReadOnlyList<string>? remote = null)
    {
        // Remote entries are returned as they are, with no localization. An empty list is treated
        // the same as none.
        if (remote is { Count: > 0 })
            return remote;

        // The multiple uses integer division with both ends clamped. For example, proDaily 100000
        // and freeDaily 3000 give 33. freeDaily 0 divides by 1, and proDaily below freeDaily still
        // shows 1. The daily amount is formatted with group separators in the current culture.
        var quota = unlimited
            ? L.T("字数不限")
            : L.T(
                "每日 {0} 字额度，{1} 倍于免费用户",
                proDaily.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                Math.Max(1, proDaily / Math.Max(1, freeDaily)));
        // Defaults hold source-language keys, and each one goes through L.T at render time.
        return [quota, .. Defaults.Select(item => L.T(item))];
    }
}
