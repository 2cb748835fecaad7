/*
 * Holds the login screen's channel and stage as an immutable record and derives the visible step,
 * titles, hints and flags from them. Step maps a channel plus a PhoneLoginStage onto five steps,
 * and the email channel reuses the phone stage values. Back and Choose return new states instead
 * of changing this one.
 */
using Zendalin.Core.Auth;

namespace Zendalin.Core.Pages;

/// <summary>Login step state machine: choose channel → enter phone/email → verification code.</summary>
public sealed record WelcomeState
{
    public LoginChannel? Channel { get; init; }

    public PhoneLoginStage Stage { get; init; }

    /// <summary>
    /// Stages other than EnteringPhone or SendingCode count as the code step. A null channel always
    /// gives Chooser, whatever Stage holds.
    /// </summary>
    public WelcomeStep Step => Channel switch
    {
        LoginChannel.Phone => Stage is PhoneLoginStage.EnteringPhone or PhoneLoginStage.SendingCode
            ? WelcomeStep.Phone
            : WelcomeStep.PhoneCode,
        LoginChannel.Email => Stage is PhoneLoginStage.EnteringPhone or PhoneLoginStage.SendingCode
            ? WelcomeStep.Email
            : WelcomeStep.EmailCode,
        _ => WelcomeStep.Chooser,
    };

    public bool ShowBack => Step != WelcomeStep.Chooser;

    public bool ShowBranding => Step == WelcomeStep.Chooser;

    public bool ShowTerms => Step == WelcomeStep.Chooser;

    public bool ShowDialCode => Step == WelcomeStep.Phone;

    /// <summary>
    /// The hint needs the Phone step and the rule's verdict on input together.
    /// </summary>
    public bool ShowsNonMainlandHint(string input) =>
        Step == WelcomeStep.Phone && PhoneLoginRules.ShowsNonMainlandHint(input);

    public string StepTitle => Step switch
    {
        WelcomeStep.Phone => WelcomeCopy.PhoneStepTitle,
        WelcomeStep.Email => WelcomeCopy.EmailStepTitle,
        WelcomeStep.PhoneCode or WelcomeStep.EmailCode => WelcomeCopy.CodeStepTitle,
        _ => WelcomeCopy.Title,
    };

    public string? StepHint => Step switch
    {
        WelcomeStep.Phone => WelcomeCopy.PhoneStepHint,
        WelcomeStep.Email => WelcomeCopy.EmailStepHint,
        _ => null,
    };

    public string? ChangeIdentifierText => Step switch
    {
        WelcomeStep.PhoneCode => WelcomeCopy.ChangePhone,
        WelcomeStep.EmailCode => WelcomeCopy.ChangeEmail,
        _ => null,
    };

    /// <summary>
    /// From a code step, Back keeps the channel and returns to entry. From entry, it clears the
    /// channel to reach Chooser. On Chooser, it returns this same instance.
    /// </summary>
    public WelcomeState Back() => Step switch
    {
        WelcomeStep.PhoneCode or WelcomeStep.EmailCode => this with { Stage = PhoneLoginStage.EnteringPhone },
        WelcomeStep.Phone or WelcomeStep.Email => this with { Channel = null, Stage = PhoneLoginStage.EnteringPhone },
        _ => this,
    };

    /// <summary>
    /// Starts a fresh state, so a stage left from another channel is dropped.
    /// </summary>
    public WelcomeState Choose(LoginChannel channel) =>
        new() { Channel = channel, Stage = PhoneLoginStage.EnteringPhone };
}
