namespace Zendalin.Core.Pages;

public enum DictionaryReplaceOutcome
{
    Replaced,
    Unchanged,
    Changed,
    Empty,
    TooLong,
    HasSeparator,
    Duplicate,
    OutOfRange,
}
