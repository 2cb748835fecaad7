namespace Zendalin.Core.UserData;

/// <summary>
/// Result of one userdata pull: the status, which kinds synced or failed, and whether a retry makes sense.
/// </summary>
public sealed record UserDataSyncOutcome(
    UserDataSyncStatus Status,
    IReadOnlyList<UserDataKind> Synced,
    IReadOnlyList<UserDataKind> Failed,
    bool Retryable)
{
    /// <summary>
    /// Shared no-op result: nothing synced or failed, so a retry would not help.
    /// </summary>
    public static readonly UserDataSyncOutcome Skipped = new(
        UserDataSyncStatus.Skipped,
        [],
        [],
        Retryable: false);
}
