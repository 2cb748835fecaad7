/*
 * Names four kinds of clipboard data, with String as the default value.
 */
namespace Zendalin.Core.Input;

public enum ClipboardDataKind
{
    String,
    StringArray,
    Stream,
    Other,
}
