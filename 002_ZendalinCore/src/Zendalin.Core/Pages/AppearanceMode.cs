/*
 * Names three appearance modes; System, as value 0, is the default.
 */
namespace Zendalin.Core.Pages;

public enum AppearanceMode
{
    System,
    Light,
    Dark,
}
