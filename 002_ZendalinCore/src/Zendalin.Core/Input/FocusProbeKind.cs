/*
 * Names five results of probing the focused element, with Unknown as the default.
 */
namespace Zendalin.Core.Input;

public enum FocusProbeKind
{
    Unknown,
    Writable,
    ReadOnly,
    NoFocusedElement,
    Password,
}
