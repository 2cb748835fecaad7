namespace Zendalin.Core.UserData;

public enum UserDataSyncTrigger
{
    Startup,
    Activated,
    SignedIn,
    RemoteChanged,
    Used,
    Retry,
}
