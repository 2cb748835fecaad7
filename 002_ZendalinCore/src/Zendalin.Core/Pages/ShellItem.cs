/*
 * Names eleven shell pages, with Home as the default.
 */
namespace Zendalin.Core.Pages;

public enum ShellItem
{
    Home,
    History,
    Context,
    Souls,
    Skills,
    Account,
    Profile,
    Invites,
    Notifications,
    Settings,
    Diagnostics,
}
