/*
 * Drives the update window from the state events of an UpdateFlow. Each state, together with the
 * version, notes and build info, is turned into an UpdateDialogState whose values fill the labels,
 * the progress area and the buttons. The primary button stores its current action in Tag, and the
 * click handler reads it back. That action either opens the download page and closes, or starts
 * the flow with a fresh cancellation source and quits the app for the update when the flow
 * completes. The secondary button cancels while the flow is busy and otherwise closes. Closing
 * sets _closed, detaches from the flow and cancels any run still going.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zendalin.Core.Pages;
using Zendalin.Core.Update;

namespace Zendalin.App.Pages
{
    /// <summary>更新弹窗：展示新版更新说明与 [跳过]/[更新]，下载与安装由 UpdateFlow 状态驱动；也可打开下载页。</summary>
    public partial class UpdateDialog : Window
    {
        private readonly UpdateFlow _flow;
        private readonly string _latest;
        private readonly IReadOnlyList<string> _notes;
        private CancellationTokenSource? _cts;
        private bool _closed;

        /// <summary>Owner 仅在已显示时采用，否则居中屏幕</summary>
        public UpdateDialog(Window? owner, string latestVersion, IReadOnlyList<string> notes)
        {
            InitializeComponent();
            // An owner that is not shown would leave the window without a usable anchor, so it is
            // dropped and the window is centered on the screen instead.
            Owner = owner is { IsVisible: true } ? owner : null;
            if (Owner is null)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = Zendalin.Core.Update.UpdateDialogState.Title;
            _latest = latestVersion;
            _notes = notes;
            _flow = AppServices.Shared.CreateUpdateFlow();
            _flow.StateChanged += OnFlowStateChanged;
            // The current state is drawn right away. Later states arrive only through the
            // StateChanged subscription made just above.
            ApplyState(_flow.State);
        }

        private void OnFlowStateChanged(UpdateFlowState state)
        {
            // The event may be raised off the UI thread, so the update is queued onto this
            // window's dispatcher. Any failure to queue it is ignored.
            try { Dispatcher.InvokeAsync(() => ApplyState(state)); }
            catch { }
        }

        private void ApplyState(UpdateFlowState state)
        {
            // Callbacks queued before closing can still run afterwards. This flag makes them do
            // nothing rather than touch a closed window.
            if (_closed) return;
            var view = new UpdateDialogState(_latest, AppBuildInfo.Marketing, _notes, state, _flow.IsConfigured);
            headlineText.Text = view.Headline;
            subheadlineText.Text = view.Subheadline;
            notesText.Text = view.NotesText;

            // The panel also shows while checking or downloading, even when the view asks for no
            // progress. The bar itself appears only for checking or when the view asks, so a
            // download without progress leaves only the status text visible.
            bool showProgress = view.ShowProgress || state.Stage is UpdateStage.Checking or UpdateStage.Downloading;
            progressPanel.Visibility = VisibilityHelpers.ToVisibility(showProgress);
            progressBar.Visibility = VisibilityHelpers.ToVisibility(view.ShowProgress || state.Stage == UpdateStage.Checking);
            progressBar.IsIndeterminate = view.ProgressIsIndeterminate;
            progressBar.Value = view.ProgressPercent;
            statusText.Text = view.StatusText;
            statusText.Foreground = (System.Windows.Media.Brush)FindResource(
                view.StatusIsError ? "DangerBrush" : "MutedTextBrush");

            primaryButton.Content = view.PrimaryButtonTitle;
            primaryButton.IsEnabled = view.PrimaryEnabled;
            // The Tag carries the action that OnPrimaryClick acts on, so a click always follows
            // the last state that was applied.
            primaryButton.Tag = view.PrimaryAction;
            secondaryButton.Content = view.SecondaryButtonTitle;
            secondaryButton.IsEnabled = view.SecondaryEnabled;
            downloadPageButton.Content = UpdateDialogState.DownloadPageButtonTitle;
            downloadPageButton.Visibility = VisibilityHelpers.ToVisibility(view.ShowDownloadPageLink);
        }

        private async void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            // If the Tag holds no UpdatePrimaryAction, this gives null, which matches neither
            // check, so the click does nothing.
            var action = primaryButton.Tag as UpdatePrimaryAction?;
            if (action == UpdatePrimaryAction.OpenDownloadPage)
            {
                OpenDownloadPage();
                Close();
                return;
            }
            if (action != UpdatePrimaryAction.Update)
                return;

            // The previous source is disposed before it is replaced, so each run has its own
            // token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var completed = await _flow.RunAsync(_cts.Token);
            if (completed)
                ((App)Application.Current).QuitForUpdate();
        }

        private void OnSecondaryClick(object sender, RoutedEventArgs e)
        {
            // While busy, this button only cancels the run and leaves the window open. The source
            // may already be disposed, so that exception is ignored.
            if (_flow.State.IsBusy)
            {
                try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
                return;
            }
            Close();
        }

        private void OnDownloadPageClick(object sender, RoutedEventArgs e)
        {
            OpenDownloadPage();
        }

        internal static void OpenDownloadPage()
        {
            // Shell execute lets the system open the URL with its default handler instead of
            // treating it as a program. Failures are ignored.
            try { Process.Start(new ProcessStartInfo(SettingsPageState.DownloadPageUrl) { UseShellExecute = true }); }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is set first so that callbacks still queued see it before anything else is
            // torn down.
            _closed = true;
            _flow.StateChanged -= OnFlowStateChanged;
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            _cts?.Dispose();
            base.OnClosed(e);
        }
    }
}
