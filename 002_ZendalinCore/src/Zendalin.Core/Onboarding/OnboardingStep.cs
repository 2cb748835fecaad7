/*
 * Names eight onboarding steps, from Welcome (the default) to Done.
 */
namespace Zendalin.Core.Onboarding;

public enum OnboardingStep
{
    Welcome,
    MicrophoneCheck,
    Dictate,
    Ask,
    Translate,
    Write,
    Reply,
    Done,
}
