/*
 * Stages of an ask flow, from idle through recording to awaiting a choice.
 */
namespace Zendalin.Core.Ask;

public enum AskStage
{
    Idle,
    Recording,
    Transcribing,
    Delivering,
    AwaitingChoice,
}
