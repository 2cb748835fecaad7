/*
 * Names three account card actions, with SignIn as the default value.
 */
namespace Zendalin.Core.Pages;

public enum AccountCardAction
{
    SignIn,
    Upgrade,
    OpenAccount,
}
