/*
 * Names three caret states for a result, with Unknown as the default.
 */
namespace Zendalin.Core.Input;

public enum ResultCaret
{
    Unknown,
    None,
    Writable,
}
