/*
 * Holds the soul picker's fixed texts and its list rules, all derived from a SoulsPageState's
 * Presets and CustomSouls lists.
 */
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>
/// 灵魂选择器的文案与列表规则:空态判断、自定义分组显隐、全部可选灵魂。
/// </summary>
public static class SoulPickerState
{
    public static string Header => L.T("选择有趣的灵魂");
    public static string EmptyText => L.T("暂无灵魂");
    public static string CustomSectionHeader => L.T("自定义灵魂");
    public static string ManageButtonTitle => L.T("自定义灵魂");
    public static string RefreshTooltip => L.T("刷新");
    /// <summary>按登录状态显示「灵魂 / 登录」</summary>
    public static string ButtonTooltip(bool loggedIn) => loggedIn ? L.T("灵魂") : L.T("登录");

    /// <summary>
    /// The empty state shows only when both lists are empty; custom souls alone keep the picker
    /// non-empty.
    /// </summary>
    public static bool ShowEmpty(SoulsPageState state) =>
        state.Presets.Count == 0 && state.CustomSouls.Count == 0;

    public static bool ShowCustomSection(SoulsPageState state) => state.CustomSouls.Count > 0;

    /// <summary>
    /// Presets come first, then custom souls. They are copied into a new array, which does not
    /// follow later changes to the state's lists.
    /// </summary>
    public static IReadOnlyList<Soul> AllSouls(SoulsPageState state) =>
        state.Presets.Concat(state.CustomSouls).ToArray();
}
