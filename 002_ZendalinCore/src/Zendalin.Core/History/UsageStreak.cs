/*
 * Turns per-day usage buckets into the number of active days, the current streak and the longest
 * streak. From keeps only buckets whose total is above zero and whose date parses, converts each
 * to a day number, and passes the list to Compute.
 */
namespace Zendalin.Core.History;

using Zendalin.Core.Profile;

/// <summary>
/// 连续使用天数（streak）——「你已经连续用了这么久」。
/// </summary>
/// <remarks>
/// <para>纯计算，无状态：输入是按本地日期聚合的每日使用桶。</para>
/// <para><b>粒度是本地日历日</b>：桶只有日期、没有时间，streak 走的就是本地「一天」。
/// 一天里用了好几次也只算这一天活跃（桶是按日聚合的）。</para>
/// <para>断了以后这里如实返回 0，怎么呈现是显示侧的事。</para>
/// </remarks>
public sealed record UsageStreak(int ActiveDays, int CurrentStreak, int LongestStreak)
{
    /// <summary>
    /// 从活跃天数（<c>DateOnly.DayNumber</c>）算出 streak，<c>today</c> 同样用 <c>DateOnly.DayNumber</c>。
    /// <c>CurrentStreak</c>：从 <c>today</c> 往回数连续的活跃天数 —— 今天还没用就从昨天开始数，
    /// 这样「昨天用了、今天还没用」不会一早上就显示断了。
    /// </summary>
    public static UsageStreak Compute(IEnumerable<int> activeDayNumbers, int today)
    {
        // Days after today are dropped, and the set removes duplicates, so ActiveDays counts
        // distinct days up to today.
        var days = activeDayNumbers.Where(d => d <= today).ToHashSet();

        var longest = 0;
        var run = 0;
        int? prev = null;
        foreach (var day in days.Order())
        {
            // Example: sorted days 10, 11, 13 give runs of 1, 2, 1, so the longest streak is 2.
            run = prev == day - 1 ? run + 1 : 1;
            if (run > longest) longest = run;
            prev = day;
        }

        var current = 0;
        // Example: today is 20 and days 18 and 19 are active: counting starts at 19 and gives 2.
        // If neither today nor yesterday is active, the loop never runs and the streak is 0.
        var start = days.Contains(today) ? today : today - 1;
        for (var d = start; days.Contains(d); d--)
        {
            current++;
        }

        return new UsageStreak(days.Count, current, longest);
    }

    /// <summary>
    /// 从每日使用桶算出 streak —— 只数有使用的那天（Total&gt;0）。<c>today</c> 必须是调用方的本地日历日。
    /// </summary>
    public static UsageStreak From(IEnumerable<DailyUsageBucket> buckets, DateOnly today)
    {
        var days = new List<int>();
        foreach (var b in buckets)
        {
            if (b.Total <= 0) continue;
            // A date that is not exactly yyyy-MM-dd fails TryParseExact, and that bucket is
            // skipped without an error.
            if (DateOnly.TryParseExact(b.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
            {
                days.Add(d.DayNumber);
            }
        }
        return Compute(days, today.DayNumber);
    }
}
