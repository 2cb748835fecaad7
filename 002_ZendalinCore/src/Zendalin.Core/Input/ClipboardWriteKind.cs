/*
 * Names three kinds of clipboard write, with Borrowed as the default.
 */
namespace Zendalin.Core.Input;

public enum ClipboardWriteKind
{
    Borrowed,
    KeptCopy,
    RestoredOriginal,
}
