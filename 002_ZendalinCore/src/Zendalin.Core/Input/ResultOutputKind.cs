/*
 * Has a single member, Dictation, which is therefore also the default value.
 */
namespace Zendalin.Core.Input;

public enum ResultOutputKind
{
    Dictation,
}
