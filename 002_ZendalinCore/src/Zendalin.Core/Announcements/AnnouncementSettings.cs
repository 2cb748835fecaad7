namespace Zendalin.Core.Announcements;

/// <summary>
///  Catalogue-level settings applying to every announcement.
/// </summary>
/// <param name="MinIntervalHours">
///  Minimum interval between popups, in hours.
/// </param>
public sealed record AnnouncementSettings(double MinIntervalHours)
{
    /// <summary>
    ///  The defaults applied when the manifest carries no
    ///  <c>settings</c> object.
    /// </summary>
    public static AnnouncementSettings Default { get; } =
        new(MinIntervalHours: 24);
}
