/*
 * Merges an announcement's server state with the device's own record by taking the larger count,
 * the later timestamp and either side's read or done flag, for both normal and keyboard showings.
 */
namespace Zendalin.Core.Announcements;

/// <summary>สถานะจริง = มากของ server ประกาศกับของเครื่องเอง</summary>
public sealed record AnnouncementEffectiveState(
    int ShownCount,
    DateTimeOffset? LastShownAt,
    bool Done,
    bool Read,
    int KeyboardShownCount,
    DateTimeOffset? LastKeyboardShownAt)
{
    public static AnnouncementEffectiveState Of(Announcement item, AnnouncementLocalRecord? local)
    {
        var server = item.State;
        // A local record from another revision is ignored, so only the server values count after a
        // revision change.
        var l = local is { } c && c.Revision == item.Revision ? c : null;
        return new AnnouncementEffectiveState(
            System.Math.Max(server.ShownCount, l?.ShownCount ?? 0),
            Latest(server.LastShownAt, l?.LastShownAt),
            server.DoneAt is not null || (l?.Done ?? false),
            server.ReadAt is not null || (l?.Read ?? false),
            System.Math.Max(server.KeyboardShownCount, l?.KeyboardShownCount ?? 0),
            Latest(server.LastKeyboardShownAt, l?.LastKeyboardShownAt));
    }

    /// <summary>
    /// A null time loses to any value, so null and 10:00 gives 10:00.
    /// </summary>
    private static DateTimeOffset? Latest(DateTimeOffset? a, DateTimeOffset? b)
        => a is null ? b : b is null ? a : a > b ? a : b;
}
