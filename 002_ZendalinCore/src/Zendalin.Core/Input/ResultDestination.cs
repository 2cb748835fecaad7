/*
 * Names three result destinations: at the caret, over the selection, or on a card.
 */
namespace Zendalin.Core.Input;

public enum ResultDestination
{
    InsertAtCaret,
    ReplaceSelection,
    Card,
}
