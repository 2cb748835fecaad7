using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.App.Theme;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 热力图的一行, 绑到 UI 用的视图对象.
/// </summary>
public sealed class HeatmapRowView
{
    private readonly IReadOnlyList<HeatmapCellView> _cells;

    private HeatmapRowView(IReadOnlyList<UsageHeatmap.Cell> cells, double size)
    {
        // Cells are materialised once, and each cell reads the theme at construction, so a theme
        // change needs new row views.
        _cells = [.. cells.Select(c => new HeatmapCellView(c, size))];
    }

    /// <summary>这一行的方块.</summary>
    public IReadOnlyList<HeatmapCellView> Cells => _cells;

    /// <summary>把热力图的每一行映射成视图对象.</summary>
    /// <param name="rows">来自 Core 的热力图行.</param>
    /// <param name="size">方块尺寸 px.</param>
    public static IReadOnlyList<HeatmapRowView> All(IReadOnlyList<IReadOnlyList<UsageHeatmap.Cell>> rows, double size)
    {
        return [.. rows.Select(row => new HeatmapRowView(row, size))];
    }
}

/// <summary>
/// <see cref="UsageHeatmap.Cell"/> 的视图绑定包装, 多暴露两个为绘图就绪的字段.
/// </summary>
/// <param name="cell">领域层拍平的一天, Level/Total/Date 从这里取.</param>
/// <param name="size">方块尺寸 px, 视图统一尺寸 (Size 不变).</param>
public sealed class HeatmapCellView
{
    // 纯状态色, 按 Level 从浅到深.
    private static readonly string[] LightFills = ["#E9E6E3", "#CFE3F7", "#8FC0EC", "#4A93D9", "#0067C0"];
    /// <summary>
    /// Both palettes need the same length, because one clamped level indexes whichever is current.
    /// </summary>
    private static readonly string[] DarkFills  = ["#403D3B", "#1E3A57", "#2A5A8C", "#3C7FC4", "#4C9AFF"];

    internal HeatmapCellView(UsageHeatmap.Cell cell, double size)
    {
        var palette    = ThemeManager.IsDark ? DarkFills : LightFills;
        // Out-of-range levels clamp to the ends: level 7 uses index 4, the darkest, and level -1
        // uses index 0.
        var levelIndex = Math.Clamp(cell.Level, 0, palette.Length - 1);
        Fill    = palette[levelIndex];
        Tooltip = $"{cell.Date} · {HomePageState.FormatChars(cell.Total)}";
        Size    = size;
    }

    /// <summary>方块尺寸 px.</summary>
    public double Size { get; }

    /// <summary>背景色, 由 <see cref="ThemeManager.IsDark"/> + Level 决定.</summary>
    public string Fill { get; }

    /// <summary>Tooltip, 形如 "2026-07-12 · 1,234 字".</summary>
    public string Tooltip { get; }
}
