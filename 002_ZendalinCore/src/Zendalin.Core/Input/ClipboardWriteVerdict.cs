/*
 * Names the two verdicts of a clipboard write: Written or WriteFailed.
 */
namespace Zendalin.Core.Input;

public enum ClipboardWriteVerdict
{
    Written,
    WriteFailed,
}
