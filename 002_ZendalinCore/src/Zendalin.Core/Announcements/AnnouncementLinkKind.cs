namespace Zendalin.Core.Announcements;

public enum AnnouncementLinkKind
{
    Unsupported,
    External,
    Announcement,
    Upgrade,
    Home,
    History,
    Notifications,
    Invites,
    Settings,
    Souls,
    Knowledge,
    Snippets,
}
