using System;
using System.Diagnostics;
using System.Windows;
using Zendalin.App;
using Zendalin.Net;

namespace Zendalin.App;

/// <summary>
/// Small desktop helpers: browser-based Google sign-in and window activation.
/// </summary>
internal static class DesktopUtilities
{
    /// <summary>
    /// Creates a <see cref="GoogleSignInSession"/> that opens its URL in the default browser.
    /// </summary>
    public static GoogleSignInSession CreateGoogleSignInSession(AppServices services) =>
        new(services.Backend, OpenBrowser);

    private static bool OpenBrowser(string url)
    {
        try
        {
            // Shell execute hands the URL to the default browser. The process handle is disposed
            // at once, and any failure reports false.
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Activate a visible window and bring it to the front by toggling Topmost.
    /// Hidden windows are left alone.
    /// </summary>
    public static void ActivateWindow(Window? window)
    {
        if (window is null || !window.IsVisible) return;

        // Restore first, so activating does not leave the window minimized.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        // Setting and then clearing Topmost raises the window above others without leaving it
        // always on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
