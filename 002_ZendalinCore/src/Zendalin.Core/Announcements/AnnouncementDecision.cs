using Zendalin.Core.Update;

namespace Zendalin.Core.Announcements;

/// <summary>Popup 决策的输入快照（由调用方从存储/时钟组装）。纯数据 = 可用单测穷举。</summary>
public sealed record AnnouncementPopupInput(
    DateTimeOffset Now,
    string AppVersion,
    string? LastWhatsNewSeenVersion,
    bool OnboardingCompleted,
    bool Blocked,                           // 更新强制阻断
    bool SessionPopped,                     // 本次进程是否已弹过一次
    DateTimeOffset? GlobalLastPopAt,
    double MinIntervalHours,                // 安全网节流窗
    IReadOnlyList<Announcement> Items,
    IReadOnlyDictionary<string, AnnouncementLocalRecord> Local,
    Func<Announcement, bool>? ImagesReady = null); // null = 不卡

/// <summary>弹窗决策结果：要弹的条目 Id（可为 null）+ 是否抑制旧版 What's New。</summary>
public readonly record struct AnnouncementPopupDecision(string? PopId, bool SuppressLegacyWhatsNew);

/// <summary>Inbox 结果：按发布时间降序的条目 + 未读数（设置入口红点）。</summary>
public sealed record AnnouncementInboxResult(IReadOnlyList<Announcement> Items, int UnreadCount);

/// <summary>
/// 公告弹窗决策引擎。全部方法为纯函数：同一输入恒同输出，
/// 无 IO、无时钟读取——单测可穷举。
/// </summary>
public static class AnnouncementDecision
{
    /// <summary>弹窗调度：满足一切条件 → (该条的 PopId, race)；否则 (null, race)。</summary>
    public static AnnouncementPopupDecision PickPopup(AnnouncementPopupInput input)
    {
        string? current = UpdateCheck.ParseVersion(input.AppVersion); // 当前版缺失(null)视作无竞争
        // race is true when any item, active or not, has an Upgrade trigger for exactly the
        // current version.
        bool race = current is not null && input.Items.Any(i =>
            i.Trigger.Type == AnnouncementTriggerType.Upgrade &&
            UpdateCheck.ParseVersion(i.Trigger.Version) is { } target &&
            UpdateCheck.Compare(target, current) == 0);

        // race is computed before this return, so a blocked or already-popped session still
        // suppresses the legacy What's New.
        if (input.Blocked || input.SessionPopped)
            return new AnnouncementPopupDecision(null, race);

        var eligible = input.Items
            .Where(c => EligibleForPopup(c, input, current))
            .ToList();
        if (eligible.Count == 0)
            return new AnnouncementPopupDecision(null, race);

        // 升级触发优先 → 优先级 ↓ → PublishedAt ↓ → Id Ordinal ↑（确定性 tie-break）
        var best = eligible
            .OrderByDescending(i => i.Trigger.Type == AnnouncementTriggerType.Upgrade)
            .ThenByDescending(i => i.Priority)
            .ThenByDescending(i => i.PublishedAt ?? DateTimeOffset.MinValue)
            .ThenBy(i => i.Id, StringComparer.Ordinal)
            .First();
        // Undated items rank after dated ones of equal priority, since a null PublishedAt sorts as
        // MinValue.
        return new AnnouncementPopupDecision(best.Id, race);
    }

    // 逐条件判定
    private static bool EligibleForPopup(
        Announcement c, AnnouncementPopupInput input, string? current)
    {
        if (!c.Active || !c.Popup) return false;
        if (input.ImagesReady is { } imagesReady && !imagesReady(c)) return false; // 条件 2：图未就绪
        var local = input.Local.TryGetValue(c.Id, out var l) ? l : null;
        // Done, shown count and last-shown time come from the item merged with its local record,
        // which may be missing.
        var eff = AnnouncementEffectiveState.Of(c, local);
        if (eff.Done) return false;                                                // 条件 3
        // A MaxShows of zero or less means no cap.
        if (c.Frequency.MaxShows > 0 && eff.ShownCount >= c.Frequency.MaxShows)
            return false;                                                          // 条件 4
        if (!IntervalElapsed(eff.LastShownAt, input.Now, c.Frequency.MinIntervalHours))
            return false;                                                          // 条件 5
        // Upgrade triggers skip the global throttle; only other triggers wait out MinIntervalHours
        // after GlobalLastPopAt.
        return c.Trigger.Type == AnnouncementTriggerType.Upgrade
            ? UpgradeEligible(c.Trigger.Version, current, input)                   // 条件 6
            : IntervalElapsed(input.GlobalLastPopAt, input.Now, input.MinIntervalHours); // 条件 7（非升级触发）
    }

    /// <summary>条件 6：target &lt;= current，且旧版 What's New 已读标记早于 target。</summary>
    private static bool UpgradeEligible(string? targetVersion, string? current, AnnouncementPopupInput input)
    {
        if (current is not null)
        {
            string? target = UpdateCheck.ParseVersion(targetVersion);
            if (target is not null)
            {
                if (UpdateCheck.Compare(current, target) < 0) return false; // 目标版高于当前版 → 不弹
                string? seen = UpdateCheck.ParseVersion(input.LastWhatsNewSeenVersion);
                // Example: with target 2.3.0, a seen version of 2.2.0 pops, and a seen version of
                // 2.3.0 does not.
                return seen is null
                    ? input.OnboardingCompleted                              // 标记缺失：取引导是否完成
                    : UpdateCheck.Compare(seen, target) < 0;
            }
        }
        return false;                                                          // 当前版缺失 / 目标版缺失或乱码 → 不弹
    }

    /// <summary>IntervalElapsed(lastAt,now) = gap&lt;0 || gap&gt;=max(0,interval)h（时钟回拨放行）。</summary>
    internal static bool IntervalElapsed(DateTimeOffset? lastAt, DateTimeOffset now, double minIntervalHours)
    {
        if (lastAt is null) return true;
        TimeSpan gap = now - lastAt.Value;
        // Example: with a 2 h interval and lastAt 10:00, now 11:30 gives false, 12:00 gives true,
        // and 09:00 (clock set back) gives true. A negative interval counts as 0.
        return gap < TimeSpan.Zero || gap >= TimeSpan.FromHours(Math.Max(0, minIntervalHours));
    }

    /// <summary>首页卡片：首张 Active 且 Home、图已就绪、未完成的条目 Id。</summary>
    public static string? PickHomeCard(
        IReadOnlyList<Announcement> items,
        IReadOnlyDictionary<string, AnnouncementLocalRecord> local,
        Func<Announcement, bool>? imagesReady = null) =>
        items
            .Where(i => i.Active && i.Home)
            .Where(i => imagesReady is null || imagesReady(i))
            .Where(i =>
            {
                // The home card ignores Popup, trigger and frequency, and upgrade items get no
                // precedence here.
                var l = local.TryGetValue(i.Id, out var rec) ? rec : null;
                return !AnnouncementEffectiveState.Of(i, l).Done;
            })
            .OrderByDescending(i => i.Priority)
            .ThenByDescending(i => i.PublishedAt ?? DateTimeOffset.MinValue)
            .ThenBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => i.Id)
            .FirstOrDefault();

    /// <summary>Inbox：仅 Inbox 条目；按 PublishedAt ↓ → Id Ordinal ↑；UnreadCount=未读数。</summary>
    public static AnnouncementInboxResult Inbox(
        IReadOnlyList<Announcement> items, IReadOnlyDictionary<string, AnnouncementLocalRecord> local)
    {
        // Only the Inbox flag filters, so inactive items stay in the inbox.
        var ordered = items
            .Where(i => i.Inbox)
            .OrderByDescending(i => i.PublishedAt ?? DateTimeOffset.MinValue)
            .ThenBy(i => i.Id, StringComparer.Ordinal)
            .ToList();
        // Unread counts every inbox item, including inactive ones.
        int unread = ordered.Count(i => !IsRead(i, local));
        return new AnnouncementInboxResult(ordered, unread);
    }

    /// <summary>是否已读：取有效状态的 Read。</summary>
    public static bool IsRead(Announcement item, IReadOnlyDictionary<string, AnnouncementLocalRecord> local)
    {
        var l = local.TryGetValue(item.Id, out var rec) ? rec : null;
        return AnnouncementEffectiveState.Of(item, l).Read;
    }
}
