/*
 * Names four list content states, with Loading as the default.
 */
namespace Zendalin.Core.Pages;

public enum ListContentKind
{
    Loading,
    Items,
    Empty,
    Error,
}
