/*
 * Names seven outcomes of a dictionary replace, with Unchanged as the default value.
 */
namespace Zendalin.Core.Pages;

public enum DictionaryReplaceOutcome
{
    Unchanged,
    Changed,
    Empty,
    TooLong,
    HasSeparator,
    Duplicate,
    OutOfRange,
}
