namespace Zendalin.Core.Announcements;

/// <summary>
/// What fires an announcement: its trigger type and, where the type names one, a version.
/// </summary>
public sealed record AnnouncementTrigger(AnnouncementTriggerType Type, string? Version)
{
    /// <summary>The trigger for opening the app, with no version.</summary>
    public static AnnouncementTrigger OnOpen { get; } = new(AnnouncementTriggerType.Open, null);
}

/// <summary>When the user is to be bothered, and whether shutting it is an answer.</summary>
public sealed record AnnouncementFrequency(int MaxShows, double MinIntervalHours, bool CloseMeansDone)
{
    /// <summary>
    /// One show, at least 24 hours apart, and closing the announcement counts as done, so it is not
    /// shown again.
    /// </summary>
    public static AnnouncementFrequency Default { get; } = new(1, 24, true);
}
