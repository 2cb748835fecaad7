/*
 * Names three kinds of stored interaction, with Dictation as the default.
 */
namespace Zendalin.Core.History;

public enum InteractionKind
{
    Dictation,
    SpeechQuestion,
    SelectionQuestion,
}
