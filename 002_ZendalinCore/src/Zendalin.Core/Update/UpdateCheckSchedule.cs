using System.Globalization;

namespace Zendalin.Core.Update;

/// <summary>
/// When the silent background update check is allowed to run again.
///
/// 静默更新检查的节流逻辑：两次检查之间至少间隔一段时间。
/// </summary>
/// <remarks>
/// 纯策略与时钟无关：时间一律由调用方传入，便于测试。
/// </remarks>
public static class UpdateCheckSchedule
{
    /// <summary>两次检查之间至少间隔的小时数。</summary>
    public const int MinimumIntervalHours = 6;

    /// <summary>
    /// 判断现在是否允许发起一次新的检查。
    /// </summary>
    /// <param name="now">当前时间（含 UTC 偏移）。</param>
    /// <param name="lastAttemptedAt">
    /// 上一次尝试检查的时间；从未检查过传 <see langword="null"/>。
    /// </param>
    /// <returns>允许检查时为 <see langword="true"/>。</returns>
    /// <remarks>
    /// 用绝对时间差而不是"是不是同一天"判断，避免日历日边界反复触发检查。
    /// 时间若倒退（例如系统时间被调走）则视为已到时间。
    /// </remarks>
    public static bool ShouldCheck(DateTimeOffset now, DateTimeOffset? lastAttemptedAt)
    {
        // With no recorded attempt, a check is always due.
        if (lastAttemptedAt is not DateTimeOffset last) return true;

        var elapsed = now - last;
        if (elapsed < TimeSpan.Zero) return true;

        // The boundary is inclusive. Last attempt at 08:00 and now 13:59 gives 5h59m, so no check;
        // at 14:00 it is exactly 6h and a check runs.
        return elapsed >= TimeSpan.FromHours(MinimumIntervalHours);
    }

    /// <summary>把时间点序列化成可落盘的纯文本。</summary>
    public static string Serialize(DateTimeOffset at)
        => at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// 从 <see cref="Serialize"/> 的文本还原时间；无法解析（含空值与损坏内容）
    /// 一律返回 <see langword="null"/>，由调用方按"从未检查过"处理。
    /// </summary>
    public static DateTimeOffset? Deserialize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // The text is parsed with the invariant culture, matching Serialize, so a user's locale
        // setting cannot change how stored digits are read.
        if (!long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
            return null;

        // A value before the Unix epoch is treated as unusable, the same as unparsable text.
        if (ms < 0) return null;

        try
        {
            // This throws for milliseconds past the largest DateTimeOffset (year 9999). The catch
            // below turns that into null.
            return DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }
        catch (ArgumentOutOfRangeException)
        {
            // 毫秒数不在 DateTimeOffset 可表示范围内：同样视为"不可用记录"。
            return null;
        }
    }
}
