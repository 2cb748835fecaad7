/*
 * Derives the account page's display from server-supplied account fields: plan text, the action
 * button title, a gift-time note, a hero name and each login channel's binding state. Static
 * labels come from L.T. The instance members depend only on the record's fields, so the caller
 * fills in the data and reads the results.
 */
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.I18n;


namespace Zendalin.Core.Pages;

/// "我的"页状态：手机 / 邮箱 / Apple 账号绑定和跳转按钮。
/// 调用方只填 server 端字段，纯展示逻辑在此完结。
public sealed record AccountPageState(
    string? Phone = null,
    string? Email = null,
    bool AppleBound = false,
    string? DisplayName = null,
    string? Tier = null,
    string? PlanKey = null,
    string? PlanSource = null,
    long? ProUntil = null,
    GiftTime? GiftTime = null)
{
    public static string Title =>
        L.T("我的");
    public static string LoginMethodsHeader =>
        L.T("登录方式");
    public static string SignOutTitle =>
        L.T("退出登录");
    public static string SignOutConfirmTitle =>
        L.T("确认退出登录?");
    public static string SignOutConfirmMessage =>
        L.T("历史与录音会保留在本机，其余账号数据会清除，需要重新登录才能使用。");
    public static string DeleteAccountTitle =>
        L.T("注销账号");
    public static string DeleteAccountConfirmText =>
        L.T("注销将永久删除账号内容，并清空 Pro 权益与赠送时长。有效的商店购买可在重新登录后恢复。注销不会停止商店续费，请先到商店取消订阅。此操作不可恢复。");
    public static string DeleteAccountButtonTitle =>
        L.T("永久注销");
    public static string CancelButtonTitle => L.T("取消");
    public static string BothProText =>
        L.T("两个账号都是 Pro，无法自动合并。");

    public string PlanText => IsPro ? "Pro" : L.T("免费");

    /// <summary>
    /// The match is exact, so "Pro", null or any other tier shows as free.
    /// </summary>
    public bool IsPro => Tier == "pro";

    public static string ManageSubscriptionTitle =>
        L.T("订阅管理");

    /// <summary>
    /// Non-Pro users see the upgrade page's title instead of subscription management.
    /// </summary>
    public string PlanActionButtonTitle =>
        IsPro ? ManageSubscriptionTitle : UpgradePageState.Title;

    // 礼品卡时长冻结时显示剩余「N 天」；无冻结时长 / 剩余天数 ≤ 0 → null。
    public string? GiftTimeNote
    {
        get
        {
            var t = GiftTime;
            // The pattern rejects a null GiftTime and any gift time that is not paused.
            if (t is not { Paused: true }) return null;
            var days = t.RemainingDays;
            if (days <= 0) return null;
            return L.T("礼品卡时长 {0} 天，会自动续上", days);
        }
    }

    public string? HeroTitle => DisplayedName(DisplayName, Email, Phone);

    public static string? DisplayedName(string? displayName, string? email, string? phone)
    {
        // Tries the display name, then the email, then the phone. Each is trimmed first, so
        // whitespace-only values are skipped. For example, a display name of "  " with an email
        // set gives the email. FallbackName is used when all three are empty.
        return new[] { displayName, email, phone }
            .Select(s => s is null ? null : TextCount.TrimWhitespaceAndNewlines(s))
            .FirstOrDefault(s => !string.IsNullOrEmpty(s))
            ?? FallbackName;
    }

    public static string FallbackName =>
        L.T("Zendalin 用户");

    /// <summary>
    /// Phone and Email report their raw values, so an empty string still counts as bound. Every
    /// other channel falls to the default arm, which depends only on AppleBound.
    /// </summary>
    public string? BoundValue(LoginChannel channel) => channel switch
    {
        LoginChannel.Phone => Phone,
        LoginChannel.Email => Email,
        _ => AppleBound ? L.T("已绑定") : null,
    };

    public static string ChannelTitle(LoginChannel channel) => channel switch
    {
        LoginChannel.Phone => L.T("手机号"),
        LoginChannel.Email => L.T("邮箱"),
        _ => L.T("Apple 账号"),
    };

    public bool IsBound(LoginChannel channel) => BoundValue(channel) is not null;

    public static string UnboundText =>
        L.T("未绑定");
    public bool ShowBindButton(LoginChannel channel) =>
        channel != LoginChannel.Apple && !IsBound(channel);

    /// <summary>
    /// A new array is built on each access, and its order sets the order in which channels are
    /// listed.
    /// </summary>
    public static IReadOnlyList<LoginChannel> Channels => new[]
    {
        LoginChannel.Phone,
        LoginChannel.Email,
        LoginChannel.Apple,
    };
}
