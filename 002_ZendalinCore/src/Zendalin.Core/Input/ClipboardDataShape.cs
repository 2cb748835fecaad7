/*
 * Names four shapes clipboard data can take, with Text as the default.
 */
namespace Zendalin.Core.Input;

public enum ClipboardDataShape
{
    Text,
    FileList,
    RawBytes,
    Skip,
}
