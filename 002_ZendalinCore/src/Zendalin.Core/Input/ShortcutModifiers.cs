/*
 * Bit flags that combine with |; e.g. Ctrl | Win is 1 + 8 = 9.
 */
namespace Zendalin.Core.Input;

[Flags]
public enum ShortcutModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}
