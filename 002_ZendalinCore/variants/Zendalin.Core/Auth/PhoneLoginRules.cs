/*
 * Pure helpers for the login screen. PhoneButtonLast picks the button order from the region code.
 * ShowsNonMainlandHint decides from raw input whether to show the "not supported in this version"
 * hint. It strips separators, waits out partial mainland prefixes, removes a complete one, and
 * judges the rest against the mainland mobile shape.
 */
using System.Text.RegularExpressions;

namespace Zendalin.Core.Auth;

/// <summary>
/// 手机号/验证码登录：手机号优先 + 默认地区 =
/// 中国大陆，地区字段为后续多国预留但本版不启用。把「按钮顺序」「海外号码提示何时出」
/// 抽成可测的纯函数，UI 侧只做数据绑定。
/// </summary>
public static class PhoneLoginRules
{
    /// <summary>本版唯一地区：中国大陆（默认值，UI 正文明示）。</summary>
    public const string MainlandRegion = "CN";

    /// <summary>中国大陆的国际拨号前缀。</summary>
    public const string DialCode = "+86";

    /// <summary>
    /// Removes whitespace, parentheses and hyphens but keeps '+', so foreign prefixes reach the
    /// checks below.
    /// </summary>
    private static readonly Regex Sep = new(@"[\s()-]", RegexOptions.Compiled);
    // 输入里的 "86" 只有接着大陆 11 位（1[3-9]）才算拨号前缀；裸 "86" 开头的本
    // 地格式号（861292…，86 是固定市话区号）绝不能被剥掉。
    private static readonly Regex DialPrefix = new(@"^86(?=1[3-9])", RegexOptions.Compiled);

    /// <summary>非中国大陆地区时手机号按钮排在后面；大陆地区手机号按钮为主。</summary>
    public static bool PhoneButtonLast(string region) =>
        !string.Equals(region, MainlandRegion, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 是否显示下方提示（海外号码输入约束）：**返回 true 即「本版不支持」**。
    /// 空输入、未补全的拨号前缀与尚未输满的大陆手机号（1[3-9] 开头、不超过 11 位）不出提示；
    /// 大陆拨号前缀（+86 / 0086 / 紧接 1[3-9] 的 86）先剥掉再判定；其他国际前缀、
    /// 混入非数字、非 1[3-9] 开头或超过 11 位的输入出提示。
    /// </summary>
    public static bool ShowsNonMainlandHint(string? raw)
    {
        var digits = Sep.Replace(raw ?? "", "");
        if (digits.Length == 0) return false;
        // 输入「已到 +86 前缀」（"+" / "+8" / "+86" / "0" / "00" / "008" / "0086",
        // 去分隔符后）：既不报非支持，等前缀补全再判定 —— 否则刚打 "+" 的瞬间就亮
        // 「本版不支持」。混入非数字的输入不受此豁免。
        if (DialCode.StartsWith(digits, StringComparison.Ordinal) ||
            "0086".StartsWith(digits, StringComparison.Ordinal))
            return false;
        // "+86 139 1234" becomes "1391234", seven digits starting with 13, so no hint. "+1 555"
        // falls through to the '+' branch and shows the hint.
        if (digits.StartsWith(DialCode, StringComparison.Ordinal))
            digits = digits[3..];
        else if (digits.StartsWith("0086", StringComparison.Ordinal))
            digits = digits[4..];
        else if (DialPrefix.IsMatch(digits))
            digits = digits[2..];
        else if (digits.StartsWith('+') || digits.StartsWith("00", StringComparison.Ordinal))
            return true; // 其他国家前缀 → 海外
        if (!digits.All(static c => c is >= '0' and <= '9')) return true;
        if (digits.Length == 0) return false;
        if (digits[0] != '1') return true;
        if (digits.Length >= 2 && digits[1] is < '3' or > '9') return true;
        // Here only excess length triggers the hint: "13912345678" (11 digits) gives false, and 12
        // digits give true.
        return digits.Length > 11;
    }
}
