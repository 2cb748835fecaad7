/*
 * Names left and right modifier keys separately, with Other covering every remaining key.
 */
namespace Zendalin.Core.Input;

public enum HookedKey
{
    Other,
    LeftCtrl,
    RightCtrl,
    LeftAlt,
    RightAlt,
    LeftShift,
    RightShift,
    LeftWin,
    RightWin,
}
