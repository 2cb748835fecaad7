/*
 * Names four dictation gestures, including Custom and Disabled; CtrlWin is the default.
 */
namespace Zendalin.Core.Input;

public enum DictateGesture
{
    CtrlWin,
    DoubleTapCtrl,
    Custom,
    Disabled,
}
