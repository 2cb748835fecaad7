/*
 * Holds which shell navigation entry is selected as an immutable record, and supplies the fixed
 * grouping, titles and glyphs of all entries. The static lists set the order of the primary,
 * secondary and bottom-bar groups and say which entries are children. Parent reads the child lists
 * so that a selected child screen also highlights its parent. Select returns a new state and
 * leaves this one unchanged.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

public sealed record ShellState(ShellItem Selected = ShellItem.Home)
{
    /// <summary>
    /// The order of this array is the display order of the primary group.
    /// </summary>
    private static readonly IReadOnlyList<ShellItem> primaryItemsValue = new[]
    {
        ShellItem.Home,
        ShellItem.History,
        ShellItem.Context,
        ShellItem.Account,
    };

    private static readonly IReadOnlyList<ShellItem> secondaryItemsValue = new[]
    {
        ShellItem.Invites,
    };

    private static readonly IReadOnlyList<ShellItem> bottomBarItemsValue = new[]
    {
        ShellItem.Notifications,
        ShellItem.Settings,
    };

    private static readonly IReadOnlyList<ShellItem> settingsChildrenValue = new[]
    {
        ShellItem.Diagnostics,
    };

    /// <summary>
    /// Parent checks membership in this list and the settings list only; the personalization list
    /// is not consulted, so an entry added only there gets no parent.
    /// </summary>
    private static readonly IReadOnlyList<ShellItem> accountChildrenValue = new[]
    {
        ShellItem.Souls,
        ShellItem.Skills,
        ShellItem.Profile,
    };

    private static readonly IReadOnlyList<ShellItem> personalizationItemsValue = new[]
    {
        ShellItem.Souls,
        ShellItem.Skills,
    };

    public static IReadOnlyList<ShellItem> PrimaryItems => primaryItemsValue;

    public static IReadOnlyList<ShellItem> SecondaryItems => secondaryItemsValue;

    public static IReadOnlyList<ShellItem> BottomBarItems => bottomBarItemsValue;

    public static IReadOnlyList<ShellItem> SettingsChildren => settingsChildrenValue;

    public static IReadOnlyList<ShellItem> AccountChildren => accountChildrenValue;

    /// <summary>「个性化」的下级条目（灵魂 → 技能）。</summary>
    public static IReadOnlyList<ShellItem> PersonalizationItems => personalizationItemsValue;

    /// <summary>二级界面的父级（导航高亮归属）；灵魂/技能/个人资料的父级是「我的」，诊断的父级是「设置」。</summary>
    public static ShellItem? Parent(ShellItem item) =>
        AccountChildren.Contains(item) ? ShellItem.Account
        : SettingsChildren.Contains(item) ? ShellItem.Settings
        : null;

    /// <summary>
    /// The default arm covers Diagnostics and any value not listed, so a new enum member gets that
    /// title until its own arm is added.
    /// </summary>
    public static string Title(ShellItem item) => item switch
    {
        ShellItem.Home => L.T("首页"),
        ShellItem.History => L.T("历史"),
        ShellItem.Context => L.T("资料"),
        ShellItem.Account => L.T("我的"),
        ShellItem.Skills => L.T("我的技能"),
        ShellItem.Souls => L.T("我的灵魂"),
        ShellItem.Profile => L.T("个人资料"),
        ShellItem.Invites => L.T("邀请好友"),
        ShellItem.Notifications => L.T("通知公告"),
        ShellItem.Settings => L.T("设置"),
        _ => L.T("诊断"),
    };

    /// <summary>
    /// As in Title, the default arm supplies the glyph for Diagnostics and for any unlisted value.
    /// </summary>
    public static string Glyph(ShellItem item) => item switch
    {
        ShellItem.Home => "\uE80F",
        ShellItem.History => "\uE81C",
        ShellItem.Context => "\uE8F1",
        ShellItem.Account => "\uE77B",
        ShellItem.Skills => "\uE8FD",
        ShellItem.Souls => "\uE771",
        ShellItem.Profile => "\uE779",
        ShellItem.Invites => "\uE8FA",
        ShellItem.Notifications => "\uEA8F",
        ShellItem.Settings => "\uE713",
        _ => "\uE9D9",
    };

    public bool IsSelected(ShellItem item) => Selected == item;

    /// <summary>
    /// Example: with Selected = Skills, Parent gives Account, so both Skills and Account are
    /// highlighted; for a top-level selection Parent is null and only the item itself matches.
    /// </summary>
    public bool IsNavHighlighted(ShellItem item) => Selected == item || Parent(Selected) == item;

    public ShellState Select(ShellItem item) => this with { Selected = item };
}
