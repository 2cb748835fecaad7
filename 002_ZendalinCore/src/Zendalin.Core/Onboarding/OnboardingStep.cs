namespace Zendalin.Core.Onboarding;

public enum OnboardingStep
{
    Welcome,
    Dictate,
    Ask,
    Translate,
    Write,
    Reply,
    Done,
}
