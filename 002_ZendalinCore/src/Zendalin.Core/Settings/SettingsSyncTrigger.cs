/*
 * Names eight events that can start a settings sync, with Startup as the default.
 */
namespace Zendalin.Core.Settings;

public enum SettingsSyncTrigger
{
    Startup,
    Activated,
    SignedIn,
    LocalChange,
    RemoteChanged,
    Used,
    Retry,
    Manual,
}
