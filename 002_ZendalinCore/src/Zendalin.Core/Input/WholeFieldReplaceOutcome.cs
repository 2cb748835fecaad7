/*
 * Names six outcomes of replacing a field's whole text, with Replaced as the default.
 */
namespace Zendalin.Core.Input;

public enum WholeFieldReplaceOutcome
{
    Replaced,
    CannotSelect,
    FieldChanged,
    CopiedToClipboard,
    Unsupported,
    Failed,
}
