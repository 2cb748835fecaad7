/*
 * Names four context modes, with Dictionary as the default.
 */
namespace Zendalin.Core.Pages;

public enum ContextMode
{
    Dictionary,
    Phrases,
    Knowledge,
    Clipboard,
}
