namespace Zendalin.Core.Pages
{
    using System.Collections.Generic;
    using System.Linq;
    using Zendalin.Core.I18n;

/// <summary>
/// The Account page: a pure projection of the local session state plus the
/// locally-cached entitlement fields (tier, plan, <see cref="PlanSource"/>, gift time).
/// Google bind stays dormant behind <see cref="GoogleSignInEnabled"/> and depends on
/// <see cref="CurrentMethod"/>; Apple never shows a bind button.
/// </summary>
    public sealed record AccountPageState(
        string Phone = null,
        string Email = null,
        bool AppleBound = false,
        string DisplayName = null,
        string Tier = null,
        string PlanKey = null,
        string PlanSource = null,
        long? ProUntil = null,
        GiftTime GiftTime = null,
        bool GoogleBound = false,
        LoginMethod? CurrentMethod = null,
        bool GoogleSignInEnabled = false)
    {
        public static string Title => L.T("我的");
        public static string LoginMethodsHeader => L.T("登录方式");
        public static string SignOutTitle => L.T("退出登录");
        public static string SignOutConfirmTitle => L.T("确认退出登录?");
        public static string SignOutConfirmMessage =>
            L.T("历史与录音会保留在本机，其余账号数据会清除，需要重新登录才能使用。");
        public static string DeleteAccountTitle => L.T("注销账号");
        public static string DeleteAccountConfirmText =>
            L.T("注销将永久删除账号内容，并清空 Pro 权益与赠送时长。有效的商店购买可在重新登录后恢复。注销不会停止商店续费，请先到商店取消订阅。此操作不可恢复。");
        public static string DeleteAccountButtonTitle => L.T("永久注销");

/// <summary>Dismissal action shared by the confirm alerts.</summary>
        public static string CancelButtonTitle => L.T("取消");

/// <summary>
/// Shown when both accounts are Pro and cannot be merged automatically.
/// </summary>
        public static string BothProText => L.T("两个账号都是 Pro，无法自动合并。");

/// <summary>
/// Plan label and action derived from the raw cached tier:
/// Pro shows 订阅管理, free shows the upgrade title.
/// </summary>
        public string PlanText => IsPro ? "Pro" : L.T("免费");
        /// <summary>
        /// Exact, case-sensitive comparison with the cached tier, so null, empty, or any other
        /// spelling such as "Pro" is treated as free.
        /// </summary>
        public bool IsPro => Tier == "pro";
        public static string ManageSubscriptionTitle => L.T("订阅管理");
        public string PlanActionButtonTitle =>
            IsPro ? ManageSubscriptionTitle : UpgradePageState.Title;

/// <summary>
/// Note for paused gift time with remaining days; null when there is no gift
/// time, it is not paused, or no days remain (section hidden).
/// </summary>
        public string GiftTimeNote
        {
            get
            {
                // All three conditions must hold: paused, a known day count, and more than zero
                // days. A count of 0 or below hides the note just as a missing gift does.
                if (GiftTime is { Paused: true } gift && gift.RemainingDays is { } days && days > 0)
                {
                    return L.T("礼品卡时长 {0} 天，会自动续上", days);
                }

                return null;
            }
        }

/// <summary>
/// heroTitle — first non-blank of name/email/phone or fallback.
/// </summary>
        public string HeroTitle => DisplayedName(DisplayName, Email, Phone);

/// <summary>
/// Trims whitespace and newlines on each candidate; the first non-empty wins, else fallback.
/// </summary>
        public static string DisplayedName(string displayName, string email, string phone) =>
            new[] { displayName, email, phone }
                .Select(candidate => candidate is null ? null : TextCount.TrimWhitespaceAndNewlines(candidate))
                .FirstOrDefault(candidate => !string.IsNullOrEmpty(candidate)) ?? FallbackName;

        /// <summary>
        /// Used only when name, email and phone are all null or blank after trimming. A name of "
        /// " falls through to the email.
        /// </summary>
        public static string FallbackName => L.T("Zendalin 用户");

/// <summary>
/// Bound value per channel. Google: 已连接·当前登录 when
/// CurrentMethod == Google, 已绑定 when bound but not current, null when unbound.
/// </summary>
        public string BoundValue(LoginChannel channel) => channel switch
        {
            LoginChannel.Phone => Phone,
            LoginChannel.Email => Email,
            LoginChannel.Google =>
                CurrentMethod == LoginMethod.Google ? L.T("已连接 · 当前登录")
                    : GoogleBound ? L.T("已绑定") : null,
            _ => AppleBound ? L.T("已绑定") : null,
        };

/// <summary>
/// channelTitle — 手机号/邮箱/Apple 账号/Google 账号.
/// </summary>
        public static string ChannelTitle(LoginChannel channel) => channel switch
        {
            LoginChannel.Phone => L.T("手机号"),
            LoginChannel.Email => L.T("邮箱"),
            LoginChannel.Google => L.T("Google 账号"),
            _ => L.T("Apple 账号"),
        };

/// <summary>
/// True when <see cref="BoundValue"/> is non-null.
/// </summary>
        public bool IsBound(LoginChannel channel) => BoundValue(channel) != null;

/// <summary>
/// 未绑定.
/// </summary>
        public static string UnboundText => L.T("未绑定");

/// <summary>
/// Apple: no bind button ever; Google: the bind button shows
/// only under the phone login method and only while Google is enabled and
/// unbound; phone/email: when unbound.
/// </summary>
        public bool ShowBindButton(LoginChannel channel) => channel switch
        {
            LoginChannel.Apple => false,
            LoginChannel.Google =>
                CurrentMethod == LoginMethod.Phone && GoogleSignInEnabled && !GoogleBound,
            _ => !IsBound(channel),
        };

/// <summary>
/// channels = [.phone, .email, .apple].
/// </summary>
        public static IReadOnlyList<LoginChannel> Channels =>
            new[] { LoginChannel.Phone, LoginChannel.Email, LoginChannel.Apple };

/// <summary>
/// Method rows by current login method: phone → the default channels plus Google
/// when Google is enabled or already bound; Google → Google then phone;
/// otherwise the default channels.
/// </summary>
        public IReadOnlyList<LoginChannel> VisibleChannels
        {
            get
            {
                if (CurrentMethod is { } method)
                {
                    switch (method)
                    {
                        // A bound Google account stays listed even after Google sign-in is
                        // disabled. For example, Phone with enabled=false and bound=true gives
                        // Phone, Email, Apple, Google. With neither flag set, this falls through
                        // to the default channels.
                        case LoginMethod.Phone when GoogleSignInEnabled || GoogleBound:
                            return Channels.Concat(new[] { LoginChannel.Google }).ToList();
                        case LoginMethod.Google:
                            // A Google login lists only these two rows in this order, so the Email
                            // and Apple rows are hidden.
                            return new[] { LoginChannel.Google, LoginChannel.Phone };
                    }
                }

                // Email, Apple, or no current method all land here, so Google never appears for
                // them.
                return Channels;
            }
        }
    }
}
