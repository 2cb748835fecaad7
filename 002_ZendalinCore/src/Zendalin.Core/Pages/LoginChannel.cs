/*
 * Names four login channels: LoginMethod's three plus Apple.
 */
namespace Zendalin.Core.Pages;

public enum LoginChannel
{
    Phone,
    Email,
    Apple,
    Google,
}
