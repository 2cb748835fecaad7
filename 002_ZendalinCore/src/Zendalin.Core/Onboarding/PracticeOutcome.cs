/*
 * Names three practice results: Waiting (the default), Passed or WrongAction.
 */
namespace Zendalin.Core.Onboarding;

public enum PracticeOutcome
{
    Waiting,
    Passed,
    WrongAction,
}
