/*
 * Code-behind for a sign-in window that lets the user pick phone, e-mail or Google login and
 * raises LoggedIn once a token is obtained. Screen navigation lives in a WelcomeState value that
 * is replaced, not edited, on each step. The phone and e-mail code exchange is delegated to a
 * PhoneLoginFlow built for the chosen channel, and a Google attempt is tracked by its own
 * CancellationTokenSource. Every change ends in Render, which rewrites text, visibility and
 * enabled states from those states, and a one-second timer also calls Render so that values such
 * as the resend cooldown are re-read. Async handlers compare the flow or token source they started
 * with against the current field and drop their result if the user has since moved on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Zendalin.Core.Auth;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages
{
    public partial class WelcomeWindow : Window
    {
        /// <summary>
        /// Shared services object; its GoogleSignInChanged subscription is added in the constructor
        /// and removed on Closed.
        /// </summary>
        readonly AppServices services = AppServices.Shared;
        /// <summary>
        /// Null while the chooser is shown; replaced on every channel choice, and its identity
        /// tells pending async handlers whether they are still current.
        /// </summary>
        PhoneLoginFlow? loginFlow;
        /// <summary>
        /// Raised after a Google token or a verified code; the window does not close itself.
        /// </summary>
        public event Action? LoggedIn;

        WelcomeState welcomeState = new WelcomeState();
        readonly DispatcherTimer refreshTimer;
        /// <summary>
        /// Non-null only while a Google attempt is in flight; compared by reference to detect a
        /// superseded attempt.
        /// </summary>
        CancellationTokenSource? googleLogin;
        /// <summary>
        /// Shown in errorText only while the chooser step is displayed.
        /// </summary>
        string? googleError;
        public WelcomeWindow()
        {
            InitializeComponent();
            Theme.ThemeManager.AttachWindow(this);
            // Ticks keep calling Render until the window closes.
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refreshTimer.Tick += (_, _) => Render();
            refreshTimer.Start();
            // Unhooks from the shared services and cancels any Google attempt, so a closed window
            // neither gets rebuild callbacks nor keeps a login running.
            Closed += (_, _) =>
            {
                refreshTimer.Stop();
                services.GoogleSignInChanged -= OnGoogleSignInChanged;
                CancelGoogleLogin();
            };
            RefreshChannelButtons();
            services.GoogleSignInChanged += OnGoogleSignInChanged;
            Render();
        }

        // ----- Channel buttons -------------------------------------------

        void RefreshChannelButtons()
        {
            // The panel is emptied and refilled with the existing named buttons in the order
            // LoginOrder returns, so a channel it omits simply disappears.
            channelButtonsPanel.Children.Clear();
            foreach (var channel in GoogleSignInRules.LoginOrder(
                         Core.WebsiteLinks.SystemRegion(), false, services.GoogleSignInEnabled))
            {
                // Any channel other than Email or Google maps to the phone button.
                channelButtonsPanel.Children.Add(channel switch
                {
                    LoginChannel.Email => emailChannelButton,
                    LoginChannel.Google => googleChannelButton,
                    _ => phoneChannelButton,
                });
            }
        }

        /// <summary>
        /// The rebuild is queued on the dispatcher because the panel may only be changed on the UI
        /// thread.
        /// </summary>
        void OnGoogleSignInChanged() =>
            Dispatcher.BeginInvoke(RefreshChannelButtons);

        void CancelGoogleLogin()
        {
            // The field is cleared before Cancel so a completing attempt sees googleLogin no
            // longer equal to its own source and treats itself as superseded.
            var cts = googleLogin;
            googleLogin = null;
            cts?.Cancel();
        }

        // ----- Google sign-in ------------------------------------------

        async void OnGoogleClick(object sender, RoutedEventArgs e)
        {
            // A new click cancels any earlier attempt before starting its own.
            CancelGoogleLogin();
            var cts = new CancellationTokenSource();
            googleLogin = cts;
            googleError = null;
            // Disabled until LoginAsync finishes or invokes the callback below.
            googleChannelButton.IsEnabled = false;
            Render();
            var result = await DesktopUtilities.CreateGoogleSignInSession(services).LoginAsync(() =>
                Dispatcher.BeginInvoke(() =>
                {
                    // Re-enables the button only if this attempt is still the current one.
                    if (ReferenceEquals(googleLogin, cts)) googleChannelButton.IsEnabled = true;
                }), cts.Token);
            // A newer click, a channel choice or closing the window replaced or cleared
            // googleLogin meanwhile.
            if (!ReferenceEquals(googleLogin, cts)) return; // superseded
            googleLogin = null;
            googleChannelButton.IsEnabled = true;
            // Token: bring the window forward and report login without re-rendering. Message:
            // bring it forward and show the error. Neither: just re-render with no error.
            if (result.Token is not null)
            {
                DesktopUtilities.ActivateWindow(this);
                LoggedIn?.Invoke();
                return;
            }
            else if (result.Message is { } message)
            {
                DesktopUtilities.ActivateWindow(this);
                googleError = message;
            }
            Render();
        }

        // ----- Phone / e-mail login -------------------------------------

        PhoneLoginFlow CreateFlow(LoginChannel channel) => channel switch
        {
            LoginChannel.Email => PhoneLoginFlow.ForEmail(
                (a, ct) => services.Backend.RequestEmailCodeAsync(a, ct),
                (a, c, ct) => services.Backend.VerifyEmailAsync(a, c, ct), null),
            _ => new PhoneLoginFlow(
                (a, ct) => services.Backend.RequestPhoneCodeAsync(a, ct),
                (a, c, ct) => services.Backend.VerifyPhoneAsync(a, c, ct)),
        };

        void ChooseChannel(LoginChannel channel)
        {
            // Choosing phone or e-mail abandons any Google attempt and its error.
            CancelGoogleLogin();
            googleChannelButton.IsEnabled = true;
            googleError = null;
            welcomeState = welcomeState.Choose(channel);
            loginFlow = CreateFlow(channel);
            // The flow may report changes off the UI thread, so Render runs directly only when
            // already on the dispatcher thread.
            loginFlow.StateChanged += () =>
            {
                if (Dispatcher.CheckAccess()) Render();
                else Dispatcher.BeginInvoke(Render);
            };
            // Inputs are cleared so nothing typed for the previous channel carries over.
            phoneInput.Text = "";
            codeInput.Text = "";
            Render();
            phoneInput.Focus();
        }

        void OnPhoneChannelClick(object sender, RoutedEventArgs e) => ChooseChannel(LoginChannel.Phone);
        void OnEmailChannelClick(object sender, RoutedEventArgs e) => ChooseChannel(LoginChannel.Email);

        void OnBackClick(object sender, RoutedEventArgs e)
        {
            welcomeState = welcomeState.Back();
            codeInput.Text = "";
            // Dropping the flow on return to the chooser makes any pending send or verify fail its
            // reference check and discard its result.
            if (welcomeState.Step == WelcomeStep.Chooser) loginFlow = null;
            Render();
        }

        async void OnSendCodeClick(object sender, RoutedEventArgs e)
        {
            // The flow is captured so the reference check after the await can tell whether the
            // user chose again or went back.
            if (loginFlow is not { } flow) return;
            await flow.SendCodeAsync(phoneInput.Text);
            if (!ReferenceEquals(loginFlow, flow)) return; // superseded
            // The flow's Stage is copied into welcomeState, which derives Step from it, for
            // example moving from Phone to PhoneCode after a code is sent.
            welcomeState = welcomeState with { Stage = loginFlow.State.Stage };
            Render();
            var step = welcomeState.Step;
            if (step is WelcomeStep.PhoneCode or WelcomeStep.EmailCode) codeInput.Focus();
        }

        async void OnVerifyClick(object sender, RoutedEventArgs e)
        {
            if (loginFlow is not { } flow) return;
            await flow.VerifyAsync(codeInput.Text);
            if (!ReferenceEquals(loginFlow, flow)) return; // superseded
            welcomeState = welcomeState with { Stage = loginFlow.State.Stage };
            Render();
            // Without a token the caret returns to the code box for another try.
            if (loginFlow.Token is not null) LoggedIn?.Invoke();
            else codeInput.Focus();
        }

        void OnPhoneKeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the click handler, passing the key event as its arguments.
            if (e.Key == Key.Enter) OnSendCodeClick(sender, e);
        }

        void OnPhoneTextChanged(object sender, TextChangedEventArgs e) => Render();

        // ----- Code entry ------------------------------------------------

        void OnCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) OnVerifyClick(sender, e);
        }

        void OnCodeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting Text below raises TextChanged again; that second pass sees clean text and
            // does the cell update and auto-submit, so this pass returns early to avoid doing them
            // twice.
            var sanitized = CodeEntry.Sanitize(codeInput.Text);
            if (sanitized != codeInput.Text)
            {
                codeInput.Text = sanitized;              // re-entrant
                // The caret is moved to the end because replacing Text does not keep it there.
                codeInput.CaretIndex = sanitized.Length;
                return;
            }
            UpdateCodeCells();
            // Reaching six characters submits automatically when the flow allows it, so typing the
            // sixth digit verifies without pressing Enter.
            if (sanitized.Length == 6 && (loginFlow?.State.CanSubmit ?? false))
                OnVerifyClick(sender, e);
        }

        void OnCodeFocusChanged(object sender, KeyboardFocusChangedEventArgs e) => UpdateCodeCells();

        void UpdateCodeCells()
        {
            // The cells are rebuilt from the current text and focus on every call.
            codeCellsControl.ItemsSource = CodeEntry.Cells(codeInput.Text, codeInput.IsKeyboardFocused);
        }

        // ----- Title bar -------------------------------------------------

        void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void OnMaximizeClick(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            var maximized = WindowState == WindowState.Maximized;
            // Maximized windows extend past the screen by the resize border.
            var border = SystemParameters.WindowResizeBorderThickness;
            // Adds the system resize border plus 2 on each side when maximized; restores zero
            // otherwise.
            rootGrid.Margin = maximized
                ? new Thickness(border.Left + 2, border.Top + 2, border.Right + 2, border.Bottom + 2)
                : new Thickness(0);
            maximizeButton.Content = maximized ? "\uE923" : "\uE922"; // restore / maximize
        }

        void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the terms or privacy address in the shell's default handler; marking the event
            // handled keeps the window from navigating itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                sender == termsLink ? WelcomeCopy.TermsUrl : WelcomeCopy.PrivacyUrl)
            { UseShellExecute = true });
            e.Handled = true;
        }

        // ----- Rendering -------------------------------------------------

        void Render()
        {
            var step = welcomeState.Step;
            // Null while the chooser is shown, since loginFlow is only set after a channel is
            // chosen.
            var state = loginFlow?.State;

            backButton.Visibility = VisibilityHelpers.ToVisibility(welcomeState.ShowBack);
            stepTitleText.Text = welcomeState.StepTitle;
            stepTitleText.Visibility = VisibilityHelpers.ToVisibility(true);
            taglineText.Text = WelcomeCopy.Tagline;
            taglineText.Visibility = VisibilityHelpers.ToVisibility(welcomeState.ShowBranding);

            chooserPanel.Visibility = VisibilityHelpers.ToVisibility(step == WelcomeStep.Chooser);
            phoneEntryPanel.Visibility = VisibilityHelpers.ToVisibility(step is WelcomeStep.Phone or WelcomeStep.Email);
            codeEntryPanel.Visibility = VisibilityHelpers.ToVisibility(step is WelcomeStep.PhoneCode or WelcomeStep.EmailCode);

            phoneButtonLabel.Text = WelcomeCopy.PhoneButton;
            emailButtonLabel.Text = WelcomeCopy.EmailButton;
            googleButtonLabel.Text = GoogleSignInRules.ButtonTitle;
            termsPrefixRun.Text = WelcomeCopy.TermsPrefix;
            termsLinkRun.Text = WelcomeCopy.TermsLinkText;
            termsJoinerRun.Text = WelcomeCopy.TermsJoiner;
            privacyLinkRun.Text = WelcomeCopy.PrivacyLinkText;
            stepHintText.Text = welcomeState.StepHint ?? "";
            // The sample text follows the step: an address for e-mail, a phone number otherwise.
            phonePlaceholder.Text = step == WelcomeStep.Email ? "you@example.com" : "138 0000 0000";
            phonePlaceholder.Visibility = VisibilityHelpers.ToVisibility(phoneInput.Text.Length == 0);
            dialCodeText.Text = "+86";
            dialCodeText.Visibility = VisibilityHelpers.ToVisibility(welcomeState.ShowDialCode);
            nonMainlandHintText.Text = WelcomeCopy.NonMainlandHint;
            nonMainlandHintText.Visibility = VisibilityHelpers.ToVisibility(welcomeState.ShowsNonMainlandHint(phoneInput.Text));

            // Flow-driven controls are only updated when a flow exists; otherwise they keep their
            // last values, hidden with their panels.
            if (state is not null)
            {
                sendCodeButton.Content = state.SendCodeButtonText;
                sendCodeButton.IsEnabled = state.CanResend;
                verifyCodeButton.Content = state.SubmitButtonText;
                verifyCodeButton.IsEnabled = state.CanSubmit;
                resendCodeButton.Content = WelcomeCopy.Resend(state.ResendCooldownSeconds);
                resendCodeButton.IsEnabled = state.CanResend;
                codeInput.IsEnabled = state.IsCodeEditable;
                phoneInput.IsEnabled = state.IsPhoneEditable;
                codeSentToText.Text = WelcomeCopy.CodeSentTo(state.Phone);
                errorText.Text = state.ErrorMessage ?? "";
            }
            // On the chooser the Google error replaces whatever the flow set, including an empty
            // string when there is none.
            if (step == WelcomeStep.Chooser)
                errorText.Text = googleError ?? "";
            // Visibility is decided from the final text, after both sources had their say.
            errorText.Visibility = VisibilityHelpers.ToVisibility(!string.IsNullOrEmpty(errorText.Text));
            changeIdentifierButton.Content = welcomeState.ChangeIdentifierText ?? "";
            UpdateCodeCells();
        }
    }
}
