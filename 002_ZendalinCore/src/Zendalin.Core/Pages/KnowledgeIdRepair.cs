using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>老 Windows 条目的 id 为 32 位 hex（GUID 无连字符）；修复时换成调用方给的新 id，其余字段原样保留。
/// </summary>
public static class KnowledgeIdRepair
{
    /// <summary>该条 id 是否为老 Windows 格式（32 位 hex），须重建。</summary>
    public static bool NeedsRepair(KnowledgeItem item) =>
        string.Equals(item.Source, KnowledgeDraft.Source, StringComparison.Ordinal)
        && item.Id is { Length: 32 } id
        && id.All(Uri.IsHexDigit);

    /// <summary>整份 items 中是否有须修复的条目。</summary>
    public static bool AnyNeedRepair(IReadOnlyList<KnowledgeItem> items) => items.Any(NeedsRepair);

    /// <summary>
    /// 逐个重建：须修复的条目换上 <paramref name="newId"/> 生成的 id，其他字段原样落回。
    /// 返回新的 items 与被替换掉的旧 id。
    /// </summary>
    public static (IReadOnlyList<KnowledgeItem> Items, IReadOnlyList<string> Repaired) Repair(
        IReadOnlyList<KnowledgeItem> items, Func<string> newId)
    {
        // Checked up front, so a null newId throws even when nothing needs repair.
        ArgumentNullException.ThrowIfNull(newId);
        var result = new List<KnowledgeItem>(items.Count);
        var ids = new List<string>();
        foreach (var it in items)
        {
            if (!NeedsRepair(it))
            {
                result.Add(it);
                continue;
            }
            // Old ids are collected in item order, before replacement.
            ids.Add(it.Id);
            // newId runs once per repaired item; a 32 hex digit result would still match
            // NeedsRepair.
            result.Add(it with { Id = newId() });
        }
        return (result, ids);
    }
}
