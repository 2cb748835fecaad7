/*
 * Lists reasons a dictate shortcut cannot be used; None is zero, so a default-initialized value
 * reads as None.
 */
namespace Zendalin.Core.Input;


/// <summary>听写快捷键本身的问题:说清楚「为什么不能用」。</summary>
public enum DictateShortcutProblem
{
    None = 0,
    Empty,
    UnsupportedKey,
    NeedsMoreModifiers,
    ReservedBySystem,
    SameAsAnotherAction,
}
