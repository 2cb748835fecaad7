/*
 * Builds WPF context menus for list rows and finishes them before they open. Item creates a
 * MenuItem with a glyph icon, an optional danger brush and a click handler. Open then gives every
 * MenuItem that has no icon, at any depth, a glyph chosen by substring matches on its header. It
 * next moves top-level items whose header contains L.T of "删除" or "清空" to the end, behind a single
 * separator. All header matches are ordinal and case-sensitive against the strings those L.T calls
 * return.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zendalin.Core.I18n;

namespace Zendalin.App.Controls;

/// <summary>
/// Shared context-menu glyphs and helpers for management lists.
/// </summary>
public static class ActionMenus
{
    public const string More = "\uE712";
    public const string Add = "\uE710";
    public const string Edit = "\uE70F";
    public const string Delete = "\uE74D";
    public const string Copy = "\uE8C8";

    /// <summary>
    /// The family string lists two font families, so WPF falls back to the second for any glyph the
    /// first one lacks.
    /// </summary>
    public static TextBlock Icon(string glyph) =>
        new()
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };

    public static MenuItem Item(string title, string glyph, Action action, bool destructive = false, bool enabled = true)
    {
        var item = new MenuItem { Header = title, Icon = Icon(glyph), IsEnabled = enabled };

        if (destructive)
        {
            // FindResource throws if no resource keyed "DangerBrush" can be found from
            // Application.Current, so destructive items require that resource.
            item.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("DangerBrush");
        }

        // The action is called with no arguments on every click, and the sender and event args are
        // discarded.
        item.Click += (_, _) => action();
        return item;
    }

    public static void Open(ContextMenu menu)
    {
        // When the placement target is a FrameworkElement, the menu is also assigned as its
        // ContextMenu, so it stays attached to that element after this call.
        if (menu.PlacementTarget is FrameworkElement element)
        {
            element.ContextMenu = menu;
        }

        // Both passes run again on every Open. Because of ??=, existing icons are kept, and a
        // repeated footer move yields the same layout without adding extra separators.
        ApplyEnhancements(menu.Items);
        MoveDangerousActionsToFooter(menu.Items);
        menu.IsOpen = true;
    }

    private static bool IsDangerousAction(MenuItem item)
    {
        var header = item.Header?.ToString() ?? "";
        // Only the header's ToString text is checked, so a non-string header matches only if its
        // string form contains one of the keys.
        return header.Contains(L.T("删除"), StringComparison.Ordinal) || header.Contains(L.T("清空"), StringComparison.Ordinal);
    }

    private static void MoveDangerousActionsToFooter(ItemCollection items)
    {
        // ToList takes a snapshot because the loop below removes these items from the same
        // collection. Only top-level items are considered.
        var dangerousActions = items.OfType<MenuItem>().Where(IsDangerousAction).ToList();
        if (dangerousActions.Count == 0)
        {
            return;
        }

        foreach (var item in dangerousActions)
        {
            items.Remove(item);
        }

        // Trailing separators are stripped so the footer gets exactly one. For example, [Edit,
        // Sep, Delete] becomes [Edit, Sep], then [Edit], then [Edit, Sep, Delete] again.
        while (items.Count > 0 && items[^1] is Separator)
        {
            items.RemoveAt(items.Count - 1);
        }

        // If every item was dangerous, no separator is added, so the menu does not start with one.
        if (items.Count > 0)
        {
            items.Add(new Separator());
        }

        // Dangerous items are re-added in their original relative order.
        foreach (var item in dangerousActions)
        {
            items.Add(item);
        }
    }

    private static void ApplyEnhancements(ItemCollection items)
    {
        foreach (var item in items.OfType<MenuItem>())
        {
            var header = item.Header?.ToString() ?? "";
            // Recursing into item.Items also gives icons to submenu entries.
            item.Icon ??= Icon(IconFor(header));
            ApplyEnhancements(item.Items);
        }
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. A header containing both the "删除" key
    /// and the "文件" key gets Delete, and a header matching no key gets the final fallback glyph.
    /// </summary>
    private static string IconFor(string header)
    {
        if (header.Contains(L.T("删除"), StringComparison.Ordinal) || header.Contains(L.T("清空"), StringComparison.Ordinal))
        {
            return Delete;
        }

        if (header.Contains(L.T("编辑"), StringComparison.Ordinal) || header.Contains(L.T("修改"), StringComparison.Ordinal))
        {
            return Edit;
        }

        if (header.Contains(L.T("保存音频"), StringComparison.Ordinal))
        {
            return "\uE74E"; // save
        }

        if (header.Contains(L.T("导出"), StringComparison.Ordinal))
        {
            return "\uEDE1"; // export
        }

        if (header.Contains(L.T("复制"), StringComparison.Ordinal))
        {
            return Copy;
        }

        if (header.Contains(L.T("重新抓取"), StringComparison.Ordinal))
        {
            return "\uE72C"; // refresh
        }

        if (header.Contains(L.T("网页"), StringComparison.Ordinal))
        {
            return "\uE774"; // web
        }

        if (header.Contains(L.T("文件"), StringComparison.Ordinal))
        {
            return "\uE8A5"; // file
        }

        if (header.Contains(L.T("笔记"), StringComparison.Ordinal))
        {
            return "\uE70B"; // note
        }

        return "\uE823";
    }
}
