/*
 * Whether a Google sign-in is meant to log in or to bind.
 */
namespace Zendalin.Core.Auth;

public enum GoogleIntent
{
    Login,
    Bind,
}
