/*
 * Names three home card states, with Loading as the default.
 */
namespace Zendalin.Core.Pages;

public enum HomeCardKind
{
    Loading,
    Ready,
    Error,
}
