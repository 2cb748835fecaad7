/*
 * Names why a shortcut is rejected, with None (the default) meaning no problem.
 */
namespace Zendalin.Core.Input;

public enum ShortcutProblem
{
    None,
    Empty,
    UnsupportedKey,
    NeedsMoreModifiers,
    ReservedBySystem,
}
