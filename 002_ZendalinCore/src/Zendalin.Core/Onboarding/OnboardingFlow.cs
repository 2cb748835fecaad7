using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Onboarding;

/// <summary>
/// Pure logic for the activation flow: an ordered, completable path instead of a
/// skippable "first success" roadmap.
///
/// The practice steps are CONTEXTUAL: the user presses their real shortcut
/// while a realistic scenario sample sits in view, and only that produces a
/// real end-to-end success.
///
/// Deliberately has no WinForms/WinRT references: tests construct these types
/// without flaky timers or windows. The waiting sample is a <i>view-supplied
/// snapshot</i> compared by value (<see cref="Evaluate"/>), so this layer needs
/// no live read of another app's text.
/// </summary>
public static class OnboardingFlow
{
    /// <summary>
    /// Next indexes this list with `(int)step`, so OnboardingStep values must run consecutively
    /// from 0 in flow order.
    /// </summary>
    public static IReadOnlyList<OnboardingStep> Steps { get; } = [.. Enum.GetValues<OnboardingStep>()];

    /// <summary>
    /// The next step the user can actually use, skipping any practice loop
    /// denied on this edition. null when no later step is reachable.
    /// </summary>
    public static OnboardingStep? Next(OnboardingStep step, Entitlements? entitlements = null)
    {
        // Any gate state other than Off counts as reachable, so non-Off practice pages are still
        // visited.
        for (int i = (int)step + 1; i < Steps.Count; i++)
        {
            if (GateOf(Steps[i], entitlements) != FeatureGate.State.Off) return Steps[i];
        }
        return null;
    }

    /// <summary>
    /// The progress row's steps for this edition — the same set <see cref="Next"/>
    /// traverses, so the row shows nowhere the flow cannot actually sit.
    /// </summary>
    public static IReadOnlyList<OnboardingStep> VisibleSteps(Entitlements? entitlements = null) =>
        Steps.Where(s => GateOf(s, entitlements) != FeatureGate.State.Off).ToArray();

    /// <summary>
    /// Progress relative to the reachable steps, not the enum: headers report
    /// against the same set the row draws and that <see cref="Next"/> traverses.
    /// </summary>
    public static string ProgressText(OnboardingStep step, Entitlements? entitlements = null)
    {
        IReadOnlyList<OnboardingStep> visible = VisibleSteps(entitlements);
        // Counts visible steps before this one. Example: with 5 visible steps, the third gives "3
        // / 5". A hidden step reports the position it would occupy.
        int position = visible.Count(s => s < step) + 1;
        return $"{position} / {visible.Count}";
    }

    /// <summary>Dot indicators for the header; the current step is a pill.</summary>
    public static IReadOnlyList<OnboardingDot> ProgressDots(OnboardingStep step, Entitlements? entitlements = null)
    {
        List<OnboardingDot> dots = new();
        // The current step gets 20 and the others 7. The flag is true for every step up to and
        // including the current one.
        dots.AddRange(VisibleSteps(entitlements).Select(s => new OnboardingDot(s == step ? 20 : 7, s <= step)));
        return dots;
    }

    /// <summary>The step's practice under the edition's gate; On for pages without practice.</summary>
    public static FeatureGate.State GateOf(OnboardingStep step, Entitlements? entitlements)
    {
        // Default bindings are enough here: the gate depends only on ExpectedAction, which no
        // binding changes.
        PracticeConfig? config = Config(step, HotkeyBindings.Default);
        return config is null ? FeatureGate.State.On : FeatureGate.StateOf(config.ExpectedAction, entitlements);
    }

    /// <summary>The locked practice page's guidance: the Pro feature upgrade headline.</summary>
    public static string LockedGuide => UpgradeReasonCopy.Headline(UpgradeReason.ProFeature);
    public static string LockedPrimaryTitle => L.T("升级 Pro");

    /// <summary>Practice/locked pages; false for pages without practice content.</summary>
    public static bool IsPractice(OnboardingStep step) => Config(step, HotkeyBindings.Default) is not null;

    /// <summary>Skip-all is offered on every step except the welcome page.</summary>
    public static bool ShowSkipAll(OnboardingStep step) => step != OnboardingStep.Welcome;

    /// <returns>practice content for a step, null for pages without practice. Shortcuts follow the user's real bindings, except dictation's fixed one.</returns>
    public static PracticeConfig? Config(OnboardingStep step, HotkeyBindings bindings) => step switch
    {
        OnboardingStep.Dictate => Dictate,
        OnboardingStep.Ask => Ask(bindings),
        OnboardingStep.Translate => Translate(bindings),
        OnboardingStep.Write => Write(bindings),
        OnboardingStep.Reply => Reply(bindings),
        _ => null,
    };

    // ----------------------------------------------------------------
    // Evaluation — pure, value-based.
    // ----------------------------------------------------------------

    /// <summary>outcome of one keypress against the expected one.</summary>
    public static PracticeOutcome Evaluate(HotkeyAction expected, HotkeyAction? firedAction, string baseline, string current)
    {
        // No keypress yet means the user is still waiting, not failing.
        if (firedAction is not { } fired) return PracticeOutcome.Waiting;
        if (fired != expected) return PracticeOutcome.WrongAction;
        // The right action alone is not a pass. The sample text must actually differ (ordinal)
        // from the baseline snapshot.
        return string.Equals(current, baseline, StringComparison.Ordinal)
            ? PracticeOutcome.Waiting
            : PracticeOutcome.Passed;
    }

    public static string CorrectiveHint(HotkeyAction wrong, PracticeConfig config) =>
        L.T("刚才用的是「{0}」。这一步请{1}，练习「{2}」。",
            ActionTitle(wrong), config.ShortcutHint, ActionTitle(config.ExpectedAction));

    /// <summary>Product-layer action names.</summary>
    public static string ActionTitle(HotkeyAction action) => action switch
    {
        HotkeyAction.Ask => L.T("说说"),
        HotkeyAction.Translate => L.T("翻译"),
        _ => L.T("听写"),
    };

    // ----------------------------------------------------------------
    // Curated practice content.
    // ----------------------------------------------------------------

    /// <summary>Dictation practice; its shortcut is fixed to Ctrl+Win.</summary>
    public static PracticeConfig Dictate => new(
        L.T("听写：按 {0} 开始说话", "Ctrl+Win"),
        L.T("再按一次 {0} 完成，你可以边想边说，比如——", "Ctrl+Win"),
        L.T("嗯…那个，我大概，呃，十分钟后到。然后呢，你先帮我点杯，嗯，美式，谢谢。"),
        null,
        L.T("看！整理成你会亲手打出来的样子了"),
        HotkeyAction.Dictate,
        L.Tc("按 {0}", "句中", "Ctrl+Win"),
        string.Empty);

    static PracticeConfig Ask(HotkeyBindings bindings)
    {
        // An unbound action shows a placeholder instead of a key, so the page still renders.
        string key = bindings.Primary(HotkeyAction.Ask)?.DisplayText ?? L.T("未绑定");
        return new(
            L.T("说说：按 {0}，提个要求", key),
            L.T("按 {0}，问一句或提个要求，再按一次完成，比如——", key),
            L.T("帮我写一封商务合作的邮件"),
            null,
            L.T("说出要求，邮件就写好了"),
            HotkeyAction.Ask,
            L.Tc("按 {0}", "句中", key),
            string.Empty);
    }

    static PracticeConfig Translate(HotkeyBindings bindings)
    {
        string key = bindings.Primary(HotkeyAction.Translate)?.DisplayText ?? L.T("未绑定");
        return new(
            L.T("翻译：{0}", key),
            L.T("按 {0}，说一句中文，再按一次出译文，比如——", key),
            L.T("我大概十分钟后到"),
            null,
            L.T("说中文，出外语，目标语言可在设置里改"),
            HotkeyAction.Translate,
            L.Tc("按 {0}", "句中", key),
            string.Empty);
    }

    /// <summary>
    /// Write and Reply both practise the Ask action on its binding. Firing Ask on these pages is
    /// therefore the expected action, not WrongAction.
    /// </summary>
    static PracticeConfig Write(HotkeyBindings bindings)
    {
        string key = bindings.Primary(HotkeyAction.Ask)?.DisplayText ?? L.T("未绑定");
        return new(
            L.T("说说：修改已有文字"),
            L.T("先选中下方文字，按 {0}，说出想怎么改，再按一次完成。比如——", key),
            L.T("把这段话改得正式一点"),
            null,
            L.T("原来的文字，按你的要求改好了"),
            HotkeyAction.Ask,
            L.Tc("按 {0}", "句中", key),
            L.T("明天下午三点开会，大家别迟到。"));
    }

    static PracticeConfig Reply(HotkeyBindings bindings)
    {
        string key = bindings.Primary(HotkeyAction.Ask)?.DisplayText ?? L.T("未绑定");
        return new(
            L.T("帮回复：复制对方的话，再说「帮我回复」"),
            L.T("先复制下面这句对方发来的话，按 {0} 说「帮我回复」，会给你几个回答。", key),
            null,
            L.T("周五的安排还算数吗"),
            L.T("挑一句，秒回不卡壳"),
            HotkeyAction.Ask,
            L.Tc("按 {0}", "句中", key),
            string.Empty);
    }
}
