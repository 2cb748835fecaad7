/*
 * Builds a read-only display model for one shortcut row from an action, its title texts and a list
 * of key combinations, where each combination is a list of keycap strings. The constructor fixes
 * the groups, hint, gap and badge once. Placeholder, field tip and field name are recomputed on
 * every read from IsCapturing and IsEmpty. Each combination is wrapped in a ShortcutKeyGroup whose
 * separator is visible for every group except the first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zendalin.Core.Input;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 单个快捷键行的展示模型。处理所有编辑态计算：
/// 未设置占位、输入框提示（单击设置 / 更改）、顶部区块首行的组件间距，以及框体提示。
/// WPF 视图仅绑定属性。
/// </summary>
public sealed class ShortcutRow
{
    private readonly IReadOnlyList<IReadOnlyList<string>> _groups;

    public ShortcutRow(HotkeyAction action, string title, string subtitle, IReadOnlyList<IReadOnlyList<string>> groups,
        bool capturing, string? hint, bool locked = false, bool isFirst = false)
    {
        _groups = groups;
        Action = action;
        Title = title;
        Subtitle = subtitle;
        var ordered = new List<ShortcutKeyGroup>();
        // The index test keeps the separator off the first group only: for [[Ctrl,K],[Alt,K]] the
        // first group's separator is collapsed and the second's is visible.
        ordered.AddRange(groups.Select((b, i) => new ShortcutKeyGroup(b, i > 0)));
        Groups = [.. ordered];
        IsEmpty = groups.Count == 0;
        IsCapturing = capturing;
        // A null hint becomes an empty string for binding, and visibility is taken from the
        // original value, so both null and "" hide the hint.
        Hint = hint ?? "";
        HintVisibility = VisibilityHelpers.ToVisibility(!string.IsNullOrEmpty(hint));
        // 顶部区块的首行省略组件间距
        GapVisibility = isFirst ? Visibility.Collapsed : Visibility.Visible;
        Badge = "Pro";
        // The badge text is fixed, so only the locked flag decides whether it is shown.
        BadgeVisibility = VisibilityHelpers.ToVisibility(locked);
    }

    public HotkeyAction Action { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public IReadOnlyList<ShortcutKeyGroup> Groups { get; }
    /// <summary>此动作当前无组合键 — 框体显示占位提示而非按键提示。</summary>
    public bool IsEmpty { get; }
    /// <summary>当前捕获此动作 — 框体始终显示提示，激活描边。</summary>
    public bool IsCapturing { get; }
    /// <summary>捕获中显示「按下组合键」，无组合键时显示「未设置」。</summary>
    public string Placeholder => IsCapturing ? L.T("按下组合键") : (IsEmpty ? L.T("未设置") : "");
    public Visibility PlaceholderVisibility => VisibilityHelpers.ToVisibility(IsCapturing || IsEmpty);
    /// <summary>单击空的输入框 — 「设置快捷键」；已设置 — 「更改快捷键」；捕获中 — 捕获提示。</summary>
    public string FieldTip => IsCapturing ? SettingsPageState.ShortcutCapturingHint
                                          : (IsEmpty ? L.T("设置快捷键") : L.T("更改快捷键"));
    /// <summary>
    /// Reads the raw key lists rather than Groups: Title "Open" with [[Ctrl,K],[Alt,Shift,K]] gives
    /// "Open: Ctrl+K / Alt+Shift+K".
    /// </summary>
    public string FieldName => Title + ": " + (IsEmpty ? L.T("未设置") : string.Join(" / ", _groups.Select(b => string.Join("+", b))));
    public string Hint { get; }
    public Visibility HintVisibility { get; }
    /// <summary>顶部区块首行的间距占位符。</summary>
    public Visibility GapVisibility { get; }
    public string Badge { get; }
    public Visibility BadgeVisibility { get; }
}

/// <summary>
/// 一组键帽。separated 组的前面带有分隔符（第一组除外）。
/// </summary>
public sealed class ShortcutKeyGroup
{
    public ShortcutKeyGroup(IReadOnlyList<string> keycaps, bool separated)
    {
        Keycaps = keycaps;
        SeparatorVisibility = separated ? Visibility.Visible : Visibility.Collapsed;
    }

    public IReadOnlyList<string> Keycaps { get; }
    public Visibility SeparatorVisibility { get; }
}
