using System.Globalization;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Announcements;

/// <summary>One row of the announcement inbox: the item with its read state and labels.</summary>
public sealed record AnnouncementInboxRow(Announcement Item, bool IsUnread, string DateLabel)
{
    public static string PageTitle => L.T("通知公告");

    public static string EmptyText => L.T("还没有通知公告");

    /// <summary>The unread badge: null at zero, the count up to 99, then "99+".</summary>
    public static string? BadgeText(int unread) =>
        unread <= 0 ? null : unread > 99 ? "99+" : unread.ToString(CultureInfo.InvariantCulture);

    /// <summary>The rows of an inbox result, in its order.</summary>
    public static IReadOnlyList<AnnouncementInboxRow> Build(AnnouncementInboxResult inbox,
        IReadOnlyDictionary<string, AnnouncementLocalRecord> local, DateTimeOffset now) =>
        inbox.Items
            .Select(item => new AnnouncementInboxRow(item, !AnnouncementDecision.IsRead(item, local),
                item.PublishedAt is { } at ? FormatDate(at, now) : ""))
            .ToList();

    /// <summary>The item title, falling back to the first page's title when the item title is empty.</summary>
    public string Title =>
        string.IsNullOrWhiteSpace(Item.Title) && Item.Pages.Count > 0 ? Item.Pages[0].Title : Item.Title;

    public string KindLabel => Item.Kind == AnnouncementKind.Feature ? L.T("新功能") : L.Tc("通知", "公告类型");

    /// <summary>Stands in for the thumbnail when the item has none.</summary>
    public string Glyph => Item.Kind == AnnouncementKind.Feature ? "✨" : "📢";

    /// <summary>今天 / 昨天, the day this year, or the full date.</summary>
    private static string FormatDate(DateTimeOffset at, DateTimeOffset now)
    {
        var day = at.ToLocalTime().Date;
        var today = now.ToLocalTime().Date;
        if (day == today) return L.T("今天");
        if (day == today.AddDays(-1)) return L.T("昨天");
        return day.ToString(day.Year == today.Year ? L.T("M月d日") : L.T("yyyy年M月d日"), CultureInfo.InvariantCulture);
    }
}
