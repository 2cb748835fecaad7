/*
 * Names four selection states for a result, with None as the default.
 */
namespace Zendalin.Core.Input;

public enum ResultSelection
{
    None,
    Writable,
    ReadOnly,
    Copied,
}
