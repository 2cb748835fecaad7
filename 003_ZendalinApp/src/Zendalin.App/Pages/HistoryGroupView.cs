/*
 * Wraps each HistoryGroup as a bindable view; All maps groups in order, and each group's logs
 * become HistoryRow objects sharing one recordingPath lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 历史页的一个日期组, 把 <see cref="HistoryGroup"/> 包成带 Label + 行集合的视图绑定对象.
/// </summary>
public sealed class HistoryGroupView
{
    private readonly string _label;
    private readonly IReadOnlyList<HistoryRow> _rows;

    private HistoryGroupView(HistoryGroup group, Func<string, string?> recordingPath)
    {
        _label = group.Label;
        // Rows are built per group, so each group's first row hides its top divider.
        _rows = HistoryRow.All(group.Logs, recordingPath);
    }

    /// <summary>组标签 (今天 / 昨天 / 2026-07-12).</summary>
    public string Label => _label;

    /// <summary>这一组的历史行.</summary>
    public IReadOnlyList<HistoryRow> Rows => _rows;

    /// <summary>把一批 <see cref="HistoryGroup"/> 统一映射成视图对象.</summary>
    public static IReadOnlyList<HistoryGroupView> All(IReadOnlyList<HistoryGroup> groups, Func<string, string?> recordingPath)
    {
        // Keeps input order; an empty list yields an empty result.
        return [.. groups.Select(g => new HistoryGroupView(g, recordingPath))];
    }
}
