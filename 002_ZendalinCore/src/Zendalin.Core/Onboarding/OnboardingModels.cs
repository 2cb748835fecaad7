/*
 * Immutable onboarding records: a progress dot's width and reached flag, and a practice step's
 * texts and expected hotkey action.
 */
using Zendalin.Core.Input;

namespace Zendalin.Core.Onboarding;

public sealed record OnboardingDot(double Width, bool Reached);

public sealed record PracticeConfig(
    string Title,
    string Guide,
    string Sample,
    string CopyMessage,
    string Celebrate,
    HotkeyAction ExpectedAction,
    string ShortcutHint,
    string InitialText = "");
