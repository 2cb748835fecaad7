/*
 * Results of a Google sign-in: succeeded, cancelled, failed, unreachable or unavailable.
 */
namespace Zendalin.Core.Auth;

public enum GoogleSignInStatus
{
    Succeeded,
    Cancelled,
    Failed,
    Unreachable,
    Unavailable,
}
