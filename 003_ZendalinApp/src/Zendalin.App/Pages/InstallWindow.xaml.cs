/*
 * Offers to install or upgrade the running app and reports the outcome in Result for the caller to
 * read after the window closes. Result defaults to Repaired for an upgrade or RunPortable
 * otherwise, and becomes InstalledAndRelaunched only when both install and launch succeed. The
 * install runs on a worker thread with both buttons disabled. On failure the buttons come back
 * along with an error message.
 */
using Zendalin.Core.Install;
using Zendalin.Core.Update;
using Zendalin.Platform;
using System.Windows;

namespace Zendalin.App.Pages;

public partial class InstallWindow : Window
{
    private readonly InstallOfferState Copy;
    /// <summary>
    /// Busy guards against a second install starting from repeated clicks while one is running.
    /// </summary>
    private bool Busy;

    public InstallWindowResult Result { get; private set; }

    public InstallWindow(InstallAction action)
    {
        InitializeComponent();
        Copy = new InstallOfferState(action, VersionInfo.Marketing);
        // This is the outcome the caller sees if the window closes without a successful install.
        Result = action == InstallAction.OfferUpgrade ? InstallWindowResult.Repaired : InstallWindowResult.RunPortable;
        Title = InstallOfferState.Title;
        HeadlineText.Text = Copy.Headline;
        BodyText.Text = Copy.Body;
        InstallButton.Content = Copy.PrimaryButtonTitle;
        LaterButton.Content = Copy.SecondaryButtonTitle;
        DesktopShortcutCheck.Content = InstallOfferState.DesktopShortcutLabel;
        DesktopShortcutCheck.Visibility = VisibilityHelpers.ToVisibility(Copy.ShowDesktopShortcutOption);
    }

    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        if (Busy) return;
        Busy = true;
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ShowStatus(InstallOfferState.InstallingText, error: false);

        var installer = AppServices.Shared.Installer;
        // The checkbox only counts when it is shown; a hidden checked box is ignored.
        var wantDesktopShortcut = Copy.ShowDesktopShortcutOption && (DesktopShortcutCheck.IsChecked == true);
        // Task.Run keeps the window responsive, and the continuation returns to the UI thread to
        // update controls.
        var installed = await System.Threading.Tasks.Task.Run(() =>
            installer.Install(wantDesktopShortcut, VersionInfo.Semantic, VersionInfo.Build));

        // Launch is tried only after Install returns true; either failing leads to the error path.
        if (installed && installer.Launch(SelfInstaller.InstalledExe))
        {
            Result = InstallWindowResult.InstalledAndRelaunched;
            Close();
            return;
        }

        Busy = false;
        ShowStatus(InstallOfferState.FailedText(installer.LastError), error: true);
        InstallButton.IsEnabled = true;
        LaterButton.IsEnabled = true;
    }

    private void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        // Only a declined fresh install is recorded; Later on an upgrade just closes and leaves
        // Result as Repaired.
        if (Copy.Action == InstallAction.OfferInstall)
        {
            AppServices.Shared.DeclineInstall();
        }
        Close();
    }

    private void ShowStatus(string text, bool error)
    {
        StatusText.Text = text;
        // The error flag picks which resource brush colours the status text.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "DangerBrush" : "MutedTextBrush");
        StatusText.Visibility = Visibility.Visible;
    }
}

public enum InstallWindowResult
{
    RunPortable,
    Repaired,
    InstalledAndRelaunched,
}
