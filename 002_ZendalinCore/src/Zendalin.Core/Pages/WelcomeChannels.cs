/*
 * Orders the welcome page login channels by region and holds the welcome and sign-in copy.
 * WelcomeChannels only reorders the same two channels, and WelcomeCopy gives fixed placeholders
 * plus localized texts read through L.T on each access.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>
/// 欢迎页给出的登录方式按地区排。两种都给：
/// <see cref="Auth.PhoneLoginRules.PhoneButtonLast"/> 成立的地区邮箱在前，其余手机号在前。
///
/// region 只用来排序，**不做别的用途**。
/// </summary>
public static class WelcomeChannels
{
    /// <summary>共用的排序与「两个都给」项</summary>
    public static readonly IReadOnlyList<LoginChannel> Offered = [LoginChannel.Phone, LoginChannel.Email];

    /// <summary>
    /// A null region is passed on to PhoneButtonLast unchanged. When that check is false, the
    /// shared Offered list itself is returned, not a copy.
    /// </summary>
    public static IReadOnlyList<LoginChannel> OfferedFor(string? region)
        => Auth.PhoneLoginRules.PhoneButtonLast(region)
            ? [LoginChannel.Email, LoginChannel.Phone]
            : Offered;
}

/// <summary>
/// 欢迎页的共用文案。
///</summary>
public static class WelcomeCopy
{
    /// <summary>手机号栏的占位示例。</summary>
    public const string PhonePlaceholder = "138 0000 0000";
    /// <summary>国际区号下拉的默认项。</summary>
    public const string DialCode = "+86";
    /// <summary>
    /// The placeholder constants are not localized, unlike the properties below.
    /// </summary>
    public const string EmailPlaceholder = "you@example.com";

    public static string Title => L.T("欢迎使用 Zendalin");
    public static string Tagline => L.T("呢喃之声，文字之美。");
    public static string PhoneButton => L.T("使用手机号继续");
    public static string EmailButton => L.T("使用电子邮箱继续");
    /// <summary>
    /// 条款脚标按**片段**拼：前缀 + <see cref="TermsLinkText"/> + <see cref="TermsJoiner"/> +
    /// <see cref="PrivacyLinkText"/>，两段链接文案分别指向 <see cref="TermsUrl"/> 与 <see cref="PrivacyUrl"/>。
    /// </summary>
    public static string TermsPrefix => L.T("登录即表示已阅读并同意 ");
    public static string TermsLinkText => L.T("服务条款");
    public static string TermsJoiner => L.T(" 和 ");
    public static string PrivacyLinkText => L.T("隐私政策");
    /// <summary>
    /// The link targets come from WebsiteLinks and are not passed through L.T.
    /// </summary>
    public static string TermsUrl => WebsiteLinks.Terms;
    public static string PrivacyUrl => WebsiteLinks.Privacy;

    public static string PhoneStepTitle => L.T("用手机号登录");
    public static string PhoneStepHint => L.T("输入手机号，我们会发一个 6 位验证码给你。");
    public static string NonMainlandHint => L.T("暂只支持中国大陆手机号，可以改用邮箱登录。");
    public static string ChangePhone => L.T("换个手机号");

    public static string EmailStepTitle => L.T("用邮箱登录");
    public static string EmailStepHint => L.T("输入邮箱，我们会发一个 6 位验证码给你。");
    public static string ChangeEmail => L.T("换个邮箱");

    public static string CodeStepTitle => L.T("输入验证码");
    /// <summary>
    /// The identifier is filled into the {0} slot of the localized template.
    /// </summary>
    public static string CodeSentTo(string identifier) => L.T("验证码已发送到 {0}", identifier);
    public static string Resend(int cooldownSeconds)
        => cooldownSeconds <= 0 ? L.T("重新获取") : L.T("重新获取 ({0}s)", cooldownSeconds);
}
