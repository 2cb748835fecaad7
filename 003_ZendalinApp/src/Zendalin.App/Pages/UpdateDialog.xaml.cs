using System.Diagnostics;
using System.Windows;
using Zendalin.App;
using Zendalin.Core.Pages;
using Zendalin.Core.Update;

namespace Zendalin.App.Pages;

/// <summary>Native install/update prompt (UpdateDialog.xaml). It drives the
/// shared native UpdateFlow.</summary>
public partial class UpdateDialog : System.Windows.Window
{
    private readonly Zendalin.Core.Update.UpdateFlow updateFlow;
    private readonly string latestVersion;
    private readonly System.Collections.Generic.IReadOnlyList<string> notes;
    private System.Threading.CancellationTokenSource? installCancellation;
    /// <summary>
    /// Set in OnClosed. Render checks it because renders queued on the dispatcher before closing
    /// can still run afterwards.
    /// </summary>
    private bool isClosed;

    public UpdateDialog(Window? owner, string latestVersion,
        System.Collections.Generic.IReadOnlyList<string> notes)
    {
        InitializeComponent();
        // Never Owner an invisible window. The first update check
        // can run before the Mica host is visible (OOBE timeline then
        // mini-welcome flow) — Owner on a hidden parent throws "Cannot set
        // Owner property to a Window that has not been shown previously", and
        // the updater works standalone anyway (it owns the install + relaunch).
        Owner = owner is { IsVisible: true } ? owner : null;
        if (Owner is null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // The single source of the native dialog's fixed strings lives in
        // Core (UpdateDialogState) so the Settings Arcana surface and this
        // window can't drift apart.
        Title = UpdateDialogState.Title;
        this.latestVersion = latestVersion;
        this.notes = notes;
        // Each dialog owns its own flow and unsubscribes from it in OnClosed.
        updateFlow = AppServices.Shared.CreateUpdateFlow();
        updateFlow.StateChanged += OnFlowStateChanged;
        Render(updateFlow.State);
    }

    private void OnFlowStateChanged(Zendalin.Core.Update.UpdateFlowState State)
    {
        try
        {
            // StateChanged may be raised off the UI thread. InvokeAsync queues the repaint without
            // blocking the flow.
            Dispatcher.InvokeAsync(() => Render(State));
        }
        catch (System.Exception)
        {
            // Dispatcher gone after close — nothing to repaint.
        }
    }

    private void Render(Zendalin.Core.Update.UpdateFlowState State)
    {
        if (isClosed)
        {
            return;
        }
        var presentation = new UpdateDialogState(
            latestVersion, VersionInfo.Marketing, notes, State, updateFlow.IsConfigured);
        headlineText.Text = presentation.Headline;
        subheadlineText.Text = presentation.Subheadline;
        notesText.Text = presentation.NotesText;
        // The panel also shows while Downloading, but the bar needs ShowProgress or Verifying, so
        // Downloading alone shows the panel without the bar.
        progressPanel.Visibility = VisibilityHelpers.ToVisibility(
            presentation.ShowProgress || State.Stage == UpdateStage.Verifying || State.Stage == UpdateStage.Downloading);
        progressBar.Visibility = VisibilityHelpers.ToVisibility(
            presentation.ShowProgress || State.Stage == UpdateStage.Verifying);
        progressBar.IsIndeterminate = presentation.ProgressIsIndeterminate;
        progressBar.Value = presentation.ProgressPercent;
        statusText.Text = presentation.StatusText;
        // FindResource throws if either brush key is missing from the resources.
        statusText.Foreground = (System.Windows.Media.Brush)FindResource(presentation.StatusIsError ? "DangerBrush" : "MutedTextBrush");
        primaryButton.Content = presentation.PrimaryButtonTitle;
        primaryButton.IsEnabled = presentation.PrimaryEnabled;
        // The action is carried on Tag, and OnPrimaryClick switches on it.
        primaryButton.Tag = presentation.PrimaryAction;
        secondaryButton.Content = presentation.SecondaryButtonTitle;
        secondaryButton.IsEnabled = presentation.SecondaryEnabled;
        downloadPageButton.Content = UpdateDialogState.DownloadPageButtonTitle;
        downloadPageButton.Visibility = VisibilityHelpers.ToVisibility(presentation.ShowDownloadPageLink);
    }

    private async void OnPrimaryClick(object Sender, RoutedEventArgs eventArgs)
    {
        switch (primaryButton.Tag as UpdatePrimaryAction?)
        {
            case UpdatePrimaryAction.Install:
                // The previous token source is disposed before replacement, so repeated Install
                // clicks each get a fresh token.
                installCancellation?.Dispose();
                installCancellation = new System.Threading.CancellationTokenSource();
                var success = await updateFlow.RunAsync(installCancellation.Token, null, false);
                // Only a successful run quits for the update. On failure the dialog stays and
                // shows the flow's state.
                if (success)
                {
                    ((App)System.Windows.Application.Current).QuitForUpdate();
                }
                break;
            case UpdatePrimaryAction.OpenDownloadPage:
                OpenDownloadPage();
                Close();
                break;
        }
    }

    private void OnSecondaryClick(object Sender, RoutedEventArgs eventArgs)
    {
        // While the flow is busy, the secondary button cancels the install instead of closing.
        if (updateFlow.State.IsBusy)
        {
            try
            {
                installCancellation?.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
                // The RunAsync `using` still owns this CTS and disposes it
                // after its next await — benign (matches the cleanup Cancel
                // guard pattern).
            }
            return;
        }
        Close();
    }

    private void OnDownloadPageClick(object Sender, RoutedEventArgs eventArgs)
    {
        OpenDownloadPage();
    }

    internal static void OpenDownloadPage()
    {
        try
        {
            // UseShellExecute is required to hand a URL to the default handler, since on .NET it
            // defaults to false.
            Process.Start(new ProcessStartInfo
            {
                FileName = SettingsPageState.DownloadPageUrl,
                UseShellExecute = true
            });
        }
        catch (System.Exception)
        {
            // No default browser → the release URL stays copyable here.
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Set first, so renders triggered by the cancel below are ignored.
        isClosed = true;
        updateFlow.StateChanged -= OnFlowStateChanged;
        try
        {
            installCancellation?.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
            // Benign double-dispose race with the RunAsync using-block.
        }
        installCancellation?.Dispose();
        base.OnClosed(e);
    }
}
