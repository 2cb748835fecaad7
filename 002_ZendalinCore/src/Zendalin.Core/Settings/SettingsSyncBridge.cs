using Zendalin.Core.Settings;

namespace Zendalin.Core.Settings;

/// <summary>
/// Settings-only seam over a <see cref="SettingsSyncCoordinator"/>; <see cref="None"/> does nothing.
/// </summary>
public sealed record SettingsSyncBridge(
    Action<SettingsSyncTrigger> Request,
    Action<long?> OnRemoteRevision,
    Action Stop)
{
    public static readonly SettingsSyncBridge None = new(
        _ =>
        {
        },
        _ =>
        {
        },
        () => { });

    public static SettingsSyncBridge From(SettingsSyncCoordinator settings) => new(
        settings.Request,
        settings.OnRemoteRevision,
        settings.Stop);
}
