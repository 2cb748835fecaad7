/*
 * Names four sync results, with Synced as the default value.
 */
namespace Zendalin.Core.Settings;

public enum SettingsSyncStatus
{
    Synced,
    Skipped,
    FeatureOff,
    Failed,
}
