/*
 * Turns daily usage buckets into a heatmap of 7 weekday rows by N week columns, ending at the
 * current week, and gives each cell a shade level from 0 to 4. WeeksFor picks N from the available
 * width, and CellSizeFor then widens cells to fill that width. Rows and MonthLabels each work out
 * the same first Monday from a date and N, so they must get the same N and the same local day for
 * labels to line up with columns. Total sums only the cells that are in the grid.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>
/// 设置页"使用情况" 的热力图数据。<see cref="UsageHeatmap.Rows"/> 把若干周 × 7 天补成网格、把
/// 缺的日期补 0，并给每格定一档颜色深浅（0..4）；<see cref="UsageHeatmap.Total"/> 是窗口内总数（也是"说过了这么多个字"的内容）。
/// </summary>
public static class UsageHeatmap
{
    /// <summary>默认周数（约半年）。</summary>
    public const int Weeks = 26;

    /// <summary>再短就没有"用了多少"的样子了（下限）.</summary>
    public const int MinWeeks = 8;
    /// <summary>再长就不是"最近在没在用"了（上限）.</summary>
    public const int MaxWeeks = 53;

    /// <summary>方格边长。方格边长会跟着窗口宽度放大（<see cref="UsageHeatmap.CellSizeFor"/>）。</summary>
    public const double CellSize = 13;
    /// <summary>
    /// This is the gap between columns, and also between rows in the same layout.
    /// </summary>
    public const double CellSpacing = 3;

    /// <summary>一周 7 行（周一～周日）。</summary>
    public const int DaysPerWeek = 7;

    /// <summary><see cref="UsageHeatmap.MaxWeeks"/> 周能覆盖的天数。</summary>
    public const int DaysSpan = DaysPerWeek * MaxWeeks;

    /// <summary>月份标签之间少于这么多周就丢掉靠前那个。</summary>
    public const int MonthLabelMinGap = 3;

    /// <summary>窗口给热力图的宽度能放下几周 —— 每周一列（格边 <see cref="CellSize"/> 加间距
    /// <see cref="CellSpacing"/>），限在 <see cref="MinWeeks"/>..<see cref="MaxWeeks"/>；宽度无效时用
    /// <see cref="Weeks"/>。</summary>
    public static int WeeksFor(double availableWidth)
    {
        // N columns need 13N + 3(N-1) = 16N - 3 width, so adding one spacing and dividing by 16
        // gives N. For example, width 400 gives 403/16 = 25.19, which becomes 25. Width 60 gives
        // 3, which is clamped up to 8.
        if (double.IsNaN(availableWidth) || availableWidth <= 0) return Weeks;
        return Math.Clamp((int)((availableWidth + CellSpacing) / (CellSize + CellSpacing)), MinWeeks, MaxWeeks);
    }

    /// <summary>格子区宽度能容下多大的格子：<paramref name="weeks"/> 列、列间距 <see cref="CellSpacing"/>
    /// 摊开，不小于名义的 <see cref="CellSize"/>。</summary>
    public static double CellSizeFor(double availableWidth, int weeks)
    {
        if (weeks <= 0 || double.IsNaN(availableWidth) || availableWidth <= 0)
            return CellSize;
        // Whatever remains after the gaps is shared equally among the columns. Width 400 with 25
        // weeks gives (400 - 72)/25 = 13.12. A narrower width never shrinks cells below 13.
        return Math.Max(CellSize, (availableWidth - (weeks - 1) * CellSpacing) / weeks);
    }

    /// <summary>
    /// Date is a yyyy-MM-dd string. Total is that day's count, and Level is the shade from Level.
    /// </summary>
    public sealed record Cell(string Date, int Total, int Level);

    /// <summary>
    /// 7 行（周一起 · 周日止），每行 <paramref name="weeks"/> 格，从最近一周倒推；<see cref="Cell.Level"/> = 该格总字数在窗口内最大日的占比档位：
    /// 0 没字 / 1 ≤1/4 / 2 ≤1/2 / 3 ≤3/4 / 4 >3/4。
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Cell>> Rows(
        IReadOnlyList<DailyUsageBucket> buckets, DateTimeOffset now, int weeks = Weeks)
    {
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        // Lookup is by exact ordinal string, so bucket dates must use the same yyyy-MM-dd form. A
        // later bucket with a repeated date overwrites an earlier one.
        foreach (var bucket in buckets) totals[bucket.Date] = bucket.Total;

        // The current day is taken in local time, so the grid's days follow the machine's time
        // zone.
        DateTime today = now.ToLocalTime().Date;
        // DayOfWeek counts Sunday as 0. Adding 6 and taking mod 7 shifts Monday to 0; Wednesday
        // (3) gives 2, so Monday is two days back.
        int offsetToMonday = ((int)today.DayOfWeek + 6) % 7; // Mon 0 … Sun 6
        DateTime monday = today.AddDays(-offsetToMonday);
        // With the default 26 weeks, the first column starts 175 days before this week's Monday.
        DateTime firstDate = monday.AddDays(-DaysPerWeek * (weeks - 1));

        // 先把整张网格（[day, week]）的总数和日期算出来，再定最大值 → 档位。
        var totalsAt = new int[DaysPerWeek, weeks];
        var datesAt = new string[DaysPerWeek, weeks];
        // The max only covers days inside the window, so buckets outside it do not affect shading.
        // Days later this week have no bucket unless one exists, and count as 0.
        int max = 0;
        for (int week = 0; week < weeks; week++)
        {
            for (int day = 0; day < DaysPerWeek; day++)
            {
                DateTime d = firstDate.AddDays(week * DaysPerWeek + day);
                string date = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                int total = totals.GetValueOrDefault(date);
                totalsAt[day, week] = total;
                datesAt[day, week] = date;
                if (total > max) max = total;
            }
        }

        var result = new List<IReadOnlyList<Cell>>(DaysPerWeek);
        // The grid is stored day by week and read out row by row, so each returned row is one
        // weekday across all weeks.
        for (int day = 0; day < DaysPerWeek; day++)
        {
            var row = new List<Cell>(weeks);
            for (int week = 0; week < weeks; week++)
                row.Add(new Cell(datesAt[day, week], totalsAt[day, week], Level(totalsAt[day, week], max)));
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Summing the cells rather than the buckets means only days in the shown window are counted.
    /// </summary>
    public static int Total(IReadOnlyList<IReadOnlyList<Cell>> rows)
    {
        int total = 0;
        foreach (var row in rows)
            foreach (var cell in row) total += cell.Total;
        return total;
    }

    /// <summary>周数对应的窗口期文案：≤13 周近三个月，≤30 周近半年，再长近一年。</summary>
    public static string WindowLabel(int weeks)
    {
        // For example, 13 weeks gives the three-month label, 26 gives half a year, and 53 gives a
        // year.
        return weeks <= 13
            ? L.T("近三个月")
            : weeks <= 30
            ? L.T("近半年")
            : L.T("近一年");
    }

    /// <summary>热力图标题行的"已同步"标记。</summary>
    public static string SyncedBadge => L.T("已同步");

    /// <summary>月份标签行：`weeks` 列与热力图方格一一对齐（列 0 是窗口的起点）。
    /// 每当某周的周一换了月份，就在那一列放该月的标签；与上一个标签相隔不足
    /// <see cref="MonthLabelMinGap"/> 周时丢掉上一个。</summary>
    public static IReadOnlyDictionary<int, string> MonthLabels(DateTime today, int weeks = Weeks)
    {
        // Unlike Rows, this does not convert to local time. The caller passes the day as it should
        // appear, and only its date part is used.
        int offsetToMonday = ((int)today.DayOfWeek + 6) % 7;
        DateTime monday = today.Date.AddDays(-offsetToMonday);
        DateTime firstDate = monday.AddDays(-DaysPerWeek * (weeks - 1));

        var labels = new Dictionary<int, string>();
        int lastMonth = -1;
        int? lastPickedWeek = null;

        for (int week = 0; week < weeks; week++)
        {
            DateTime weekStart = firstDate.AddDays(week * DaysPerWeek);
            int month = weekStart.Month;
            if (month == lastMonth) continue;
            lastMonth = month;

            // Only the most recent label is checked. If a window starts in late March and April
            // begins two weeks later, the week 0 label is removed because 2 < 3.
            if (lastPickedWeek is int prev && week - prev < MonthLabelMinGap)
                labels.Remove(prev);

            // The format string itself is localized, and M prints the month number.
            labels[week] = weekStart.ToString(L.T("M月"), System.Globalization.CultureInfo.InvariantCulture);
            lastPickedWeek = week;
        }
        return labels;
    }

    public static int Level(int total, int max)
    {
        // A grid with no usage gives max 0, so every cell is level 0 and there is no division by
        // zero.
        if (total <= 0 || max <= 0) return 0;
        double ratio = (double)total / max;
        // With max 400: a total of 100 is ratio 0.25 and gives 1, 101 gives 2, 300 gives 3, and
        // 301 gives 4.
        if (ratio <= 0.25) return 1;
        if (ratio <= 0.50) return 2;
        if (ratio <= 0.75) return 3;
        return 4;
    }
}
