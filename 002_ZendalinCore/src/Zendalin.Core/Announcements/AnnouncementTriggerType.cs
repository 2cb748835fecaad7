namespace Zendalin.Core.Announcements;

public enum AnnouncementTriggerType
{
    Open,
    Upgrade,
}
