/*
 * Runs a first-run guide window through the steps that OnboardingFlow defines: plain text steps,
 * practice steps and locked Pro teasers. Present draws whatever step _step holds. TryAdvance asks
 * the flow for the next step, and when none is left it calls Finish, which saves completion in
 * preferences and closes the window. Finished Dictation or Ask sessions and edits to the input box
 * all go to UpdatePracticePass, which judges the current practice step. A change in entitlements
 * either redraws the current step or skips it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using Zendalin.Core.Announcements;
using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.Input;
using Zendalin.Core.I18n;
using Zendalin.Core.Onboarding;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Preferences;

namespace Zendalin.App.Pages;

/// <summary>
/// 首装引导。<see cref="Completed"/> 为真表示已走完或全部跳过，且已写入 <c>onboardingCompleted</c>。
/// </summary>
public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Finish writes this preference key. Its earlier value decides whether the what's-new seen
    /// version is seeded.
    /// </summary>
    private const string OnboardingCompletedKey = "zendalin.windows.onboardingCompleted";

    private readonly AppServices _app = AppServices.Shared;

    /// <summary>
    /// Holds the enum's default value until TryAdvance moves it on. The constructor draws whatever
    /// step that default is.
    /// </summary>
    private OnboardingStep _step;
    /// <summary>
    /// The action from the last finished Dictation or Ask session in this practice step. It is null
    /// until a session finishes, and it is cleared after a wrong action or on a new step.
    /// </summary>
    private HotkeyAction? _practicePerformed;
    /// <summary>
    /// Latches once the step passes, so later session events or edits cannot replace the
    /// celebration. ApplyPractice and ApplyLockedPractice reset it.
    /// </summary>
    private bool _practicePassed;

    private readonly HotkeyBindings _bindings;

    private bool _completed;

    /// <summary>The text the practice box started with; passed to the practice evaluation.</summary>
    private string _practiceInitialText = "";

    /// <summary>
    /// The gate the UI was last drawn with. OnPrimaryClick uses it to choose upgrade or advance.
    /// OnEntitlementsChanged compares against it to avoid redrawing when nothing changed.
    /// </summary>
    private FeatureGate.State _presentedGate;

    public bool Completed
    {
        get => _completed;
        private set => _completed = value;
    }

    private OnboardingWindow()
    {
        InitializeComponent();
        _bindings = _app.Bindings();

        _app.Dictation.StateChanged += OnDictationChanged;
        _app.Ask.StateChanged += OnAskChanged;
        // A Pro purchase landing mid-window reveals the gated steps.
        _app.Entitlements.Changed += OnEntitlementsChanged;
        // Handlers are removed on close because the shared services hold references to them, which
        // would keep running them for a closed window.
        Closed += (_, _) =>
        {
            _app.Dictation.StateChanged -= OnDictationChanged;
            _app.Ask.StateChanged -= OnAskChanged;
            _app.Entitlements.Changed -= OnEntitlementsChanged;
        };

        Present();
    }

    private void OnEntitlementsChanged()
    {
        // Entitlement events can arrive off the UI thread, so the handler reposts itself to the
        // dispatcher before it touches any controls.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(OnEntitlementsChanged);
            return;
        }
        var gate = OnboardingFlow.GateOf(_step, _app.Entitlements.Current);
        if (gate == _presentedGate)
        {
            return;
        }
        // An Off gate means the step is no longer offered, so the window moves past it. Any other
        // change, such as Locked becoming open after a purchase, redraws the step.
        if (gate == FeatureGate.State.Off)
        {
            TryAdvance();
            return;
        }
        Present();
    }

    /// <summary>以指定窗口为 owner 创建引导窗口。</summary>
    public static OnboardingWindow For(Window? owner) => new()
    {
        Owner = owner,
    };

    private void OnDictationChanged(DictateSessionState state)
    {
        // A dictation counts only when it has returned to Idle with a delivery. Earlier stages and
        // sessions that delivered nothing are ignored.
        if (state.Stage != DictateStage.Idle || state.Delivery is null)
        {
            return;
        }
        AdvanceFromPractice(HotkeyAction.Dictate);
    }

    private void OnAskChanged(AskSessionState state)
    {
        // An Ask session counts when it reaches AwaitingChoice, or when it is back at Idle with a
        // delivery. Either way it must carry an action, and that action is what gets judged.
        if (state.Stage is not AskStage.AwaitingChoice && (state.Stage is not AskStage.Idle || state.Delivery is null)
            || state.Action is not { } action)
        {
            return;
        }
        AdvanceFromPractice(action);
    }

    private void AdvanceFromPractice(HotkeyAction performed)
    {
        if (!Dispatcher.CheckAccess())
        {
            // The handler reposts to the UI thread because session events may be raised on another
            // thread.
            _ = Dispatcher.InvokeAsync(() => AdvanceFromPractice(performed));
            return;
        }
        _practicePerformed = performed;
        UpdatePracticePass();
    }

    private void OnInputTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdatePracticePass();
    }

    private void UpdatePracticePass()
    {
        if (_practicePassed)
        {
            return;
        }
        // Config is null on steps that are not practice steps, so session events and edits on
        // those steps do nothing.
        if (OnboardingFlow.Config(_step, _bindings) is not { } config)
        {
            return;
        }
        // The expected action is compared with the performed one, and the box text with its
        // starting text. Any other outcome leaves the UI as it is so the user can keep trying.
        switch (OnboardingFlow.Evaluate(
            config.ExpectedAction, _practicePerformed, _practiceInitialText, InputBox.Text))
        {
            case PracticeOutcome.Passed:
                _practicePassed = true;
                ShowFeedback(FeedbackText, config.Celebrate);
                FeedbackText.Foreground = (Brush)FindResource("AccentBrush");
                PrimaryButton.Content = L.T("继续");
                break;
            case PracticeOutcome.WrongAction:
                // Say what happened and how to redo, instead of failing silently.
                ShowFeedback(FeedbackText, OnboardingFlow.CorrectiveHint(_practicePerformed!.Value, config));
                FeedbackText.Foreground = (Brush)FindResource("MutedTextBrush");
                // Clearing the action means the next attempt is judged fresh, and the same wrong
                // action is not reported again on every keystroke.
                _practicePerformed = null;
                break;
        }
    }

    /// <summary>
    /// Applies the current <see cref="_step"/> to the UI. A Pro step whose gate is closed renders
    /// as a locked teaser instead of a dead end.
    /// </summary>
    private void Present()
    {
        var entitlements = _app.Entitlements.Current;
        var config = OnboardingFlow.Config(_step, _bindings);
        var gate = OnboardingFlow.GateOf(_step, entitlements);
        _presentedGate = gate;
        ProgressDots.ItemsSource = OnboardingFlow.ProgressDots(_step, entitlements);
        AutomationProperties.SetName(ProgressDots, OnboardingFlow.ProgressText(_step, entitlements));
        SkipAllButton.Visibility = VisibilityHelpers.ToVisibility(OnboardingFlow.ShowSkipAll(_step));
        SkipButton.Visibility = VisibilityHelpers.ToVisibility(config is not null);
        // Every optional panel is collapsed first, so a panel from the previous step cannot stay
        // visible.
        FeedbackText.Visibility = Visibility.Collapsed;
        MicPanel.Visibility = Visibility.Collapsed;
        SampleBorder.Visibility = Visibility.Collapsed;
        CopyBorder.Visibility = Visibility.Collapsed;
        InputBox.Visibility = Visibility.Collapsed;
        ProBorder.Visibility = Visibility.Collapsed;

        // Practice steps return here. The switch below handles only steps that have no practice
        // config.
        if (config is not null)
        {
            if (gate == FeatureGate.State.Locked)
            {
                ApplyLockedPractice(config);
            }
            else
            {
                ApplyPractice(config);
            }
            return;
        }

        switch (_step)
        {
            case OnboardingStep.Welcome:
                TitleText.Text = L.T("欢迎使用 Zendalin");
                GuideText.Text = L.T("边想边说，自动整理成你会亲手打出来的样子。任意 App 里都能用。");
                PrimaryButton.Content = L.T("开始");
                break;
            case OnboardingStep.MicrophoneCheck:
                TitleText.Text = L.T("先确认麦克风能用");
                GuideText.Text = L.T("Zendalin 需要麦克风才能听写。Windows 的麦克风权限在系统设置里，无法由应用弹窗申请。");
                MicPanel.Visibility = Visibility.Visible;
                // The device count is read again each time this step is shown.
                RefreshMicrophoneCheck();
                PrimaryButton.Content = L.T("继续");
                break;
            case OnboardingStep.Done:
                TitleText.Text = L.T("可以开始了");
                GuideText.Text = HomePageState.OnboardingFinishGuideFor(AppServices.Shared.DictateGestureTitle());
                PrimaryButton.Content = L.T("开始使用");
                break;
        }
    }

    private void ApplyPractice(PracticeConfig config)
    {
        TitleText.Text = config.Title;
        GuideText.Text = config.Guide;
        if (config.Sample is { } sample)
        {
            ShowFeedback(SampleText, L.Quoted(sample), SampleBorder);
        }
        if (config.CopyMessage is { } copy)
        {
            ShowFeedback(CopyText, copy, CopyBorder);
        }
        InputBox.Visibility = Visibility.Visible;
        // The state is reset before InputBox.Text is set. Setting the text raises
        // OnInputTextChanged, and the evaluation must then see the new step's starting text, not a
        // pass carried over from the last step.
        _practicePerformed = null;
        _practicePassed = false;
        _practiceInitialText = config.InitialText;
        InputBox.Text = config.InitialText;
        PrimaryButton.Content = L.T("继续");
        // Focus is deferred through the dispatcher so it runs after the input box has become
        // visible.
        _ = Dispatcher.InvokeAsync(FocusInputBox);
    }

    private void ApplyLockedPractice(PracticeConfig config)
    {
        TitleText.Text = config.Title;
        ProLabel.Text = "Pro";
        ProBorder.Visibility = Visibility.Visible;
        GuideText.Text = OnboardingFlow.LockedGuide;
        _practicePerformed = null;
        _practicePassed = false;
        PrimaryButton.Content = OnboardingFlow.LockedPrimaryTitle;
    }

    private void RefreshMicrophoneCheck()
    {
        var count = _app.Capture.DeviceCount;
        MicStatusText.Text = count > 0
            ? L.T("检测到 {0} 个录音设备", count)
            : L.T("没检测到录音设备 —— 可能是权限没开，或者没插麦克风");
        // The settings shortcut appears only when no device is found, for example when the count
        // is 0.
        OpenMicSettingsButton.Visibility = VisibilityHelpers.ToVisibility(count <= 0);
    }

    private static void ShowFeedback(System.Windows.Controls.TextBlock target, string message, UIElement? container = null)
    {
        // When a container is given, it is the part made visible; for example, SampleText appears
        // by showing SampleBorder.
        target.Text = message;
        (container ?? target).Visibility = Visibility.Visible;
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        // On a locked step the primary button opens the upgrade dialog instead of advancing. The
        // Skip button still advances.
        if (_presentedGate == FeatureGate.State.Locked)
        {
            ShowUpgrade();
            return;
        }
        TryAdvance();
    }

    /// <summary>The locked step's CTA opens the upgrade window.</summary>
    private void ShowUpgrade()
    {
        try
        {
            var window = UpgradeDialog.For(null, this, UpgradeReason.General);
            window.ShowDialog();
            if (window.Purchased)
            {
                // The quota refresh is not awaited. Any unlock reaches this window through the
                // Entitlements.Changed handler.
                _app.RequestQuotaRefreshAsync();
            }
        }
        catch (Exception)
        {
            // 没法弹出就当没买。
        }
    }

    private void OnSkipClick(object sender, RoutedEventArgs e) => TryAdvance();

    private void OnSkipAllClick(object sender, RoutedEventArgs e) => Finish();

    private void TryAdvance()
    {
        // Next uses the current entitlements, so steps whose gate is closed can be left out. A
        // null result ends the guide.
        var next = OnboardingFlow.Next(_step, _app.Entitlements.Current);
        if (next is not { } step)
        {
            Finish();
            return;
        }
        _step = step;
        Present();
    }

    private void Finish()
    {
        Completed = true;
        _app.Preferences.Update(p =>
        {
            var updated = p.With(OnboardingCompletedKey, true);
            // The what's-new seen version is seeded only on first completion, so running the guide
            // again keeps the version already stored.
            if (!p.Bool(OnboardingCompletedKey, false))
            {
                updated = AnnouncementLocalStore.SeedWhatsNewSeenVersion(updated, VersionInfo.Semantic);
            }
            return updated;
        });
        Close();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can throw, for example when another process holds it open, so
            // failure is shown on the button.
            Clipboard.SetText(CopyText.Text);
            CopyButton.Content = L.T("已复制");
        }
        catch (Exception)
        {
            CopyButton.Content = L.T("复制失败，请手动选中复制");
        }
    }

    private void OnMicPermissionHint(object sender, RoutedEventArgs e)
    {
        try
        {
            // The ms-settings URI opens only through the shell, which is why UseShellExecute is
            // set.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            MicStatusText.Text = L.T("打不开系统设置，请手动到「设置 → 隐私和安全性 → 麦克风」");
        }
    }

    /// <summary>
    /// The dispatcher discards the returned focus result.
    /// </summary>
    private bool FocusInputBox() => InputBox.Focus();
}
