/*
 * Keeps the device's own per-revision record of showings, reads and dismissals for an
 * announcement. Touches tells whether an event changes the record, and Apply folds one event into
 * it.
 */
namespace Zendalin.Core.Announcements;

/// <summary>
/// สถานะอ่าน/done/shown-count ฝั่งเครื่อง
/// </summary>
public sealed record AnnouncementLocalRecord(
    int Revision,
    int ShownCount = 0,
    DateTimeOffset? LastShownAt = null,
    bool Done = false,
    bool Read = false,
    int KeyboardShownCount = 0,
    DateTimeOffset? LastKeyboardShownAt = null)
{
    /// <summary>
    /// Returns false for Page events and for Shown on Home, which Apply leaves unchanged.
    /// </summary>
    public static bool Touches(AnnouncementEventType type, AnnouncementPlacement placement)
        => type != AnnouncementEventType.Page
           && (type != AnnouncementEventType.Shown || placement != AnnouncementPlacement.Home);

    public static AnnouncementLocalRecord Apply(
        AnnouncementLocalRecord? current, Announcement item,
        AnnouncementEventType type, AnnouncementPlacement placement, DateTimeOffset at)
    {
        // A stored record from another revision is dropped, so counts and flags restart for a
        // revised announcement.
        var r = current is { } c && c.Revision == item.Revision
            ? c
            : new AnnouncementLocalRecord(item.Revision);
        // Keyboard showings bump only the keyboard counters. Keyboard or Home dismissals set Done
        // without Read. Other dismissals and Complete set Read, and they set Done only when the
        // frequency says closing means done.
        return type switch
        {
            AnnouncementEventType.Shown when placement == AnnouncementPlacement.Keyboard => r with
            {
                KeyboardShownCount = r.KeyboardShownCount + 1,
                LastKeyboardShownAt = at,
            },
            AnnouncementEventType.Shown when placement == AnnouncementPlacement.Home => r,
            AnnouncementEventType.Shown => r with { ShownCount = r.ShownCount + 1, LastShownAt = at, Read = true },
            AnnouncementEventType.Open => r with { Read = true },
            AnnouncementEventType.Click => r with { Read = true, Done = true },
            AnnouncementEventType.Dismiss when placement is AnnouncementPlacement.Keyboard or AnnouncementPlacement.Home => r with
            {
                Done = true,
            },
            AnnouncementEventType.Dismiss or AnnouncementEventType.Complete => r with { Read = true, Done = r.Done || item.Frequency.CloseMeansDone },
            _ => r,
        };
    }
}
