namespace Zendalin.Core.UserData;

public enum UserDataSyncStatus
{
    Done,
    Skipped,
}
