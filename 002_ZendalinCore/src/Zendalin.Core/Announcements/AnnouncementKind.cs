namespace Zendalin.Core.Announcements;

public enum AnnouncementKind
{
    Notice,
    Feature,
}
