/*
 * Names five welcome steps, with Chooser as the default.
 */
namespace Zendalin.Core.Pages;

public enum WelcomeStep
{
    Chooser,
    Phone,
    PhoneCode,
    Email,
    EmailCode,
}
