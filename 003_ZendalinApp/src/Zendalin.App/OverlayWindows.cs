using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Zendalin.App;

/// <summary>Floating overlays take clicks without taking the focus from the app the text goes to.</summary>
internal static class OverlayWindows
{
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    public static void KeepFocusElsewhere(Window window)
    {
        // The window handle exists only once SourceInitialized fires.
        window.SourceInitialized += (_, _) =>
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            int style = GetWindowLong(handle, GwlExStyle);
            // OR keeps the existing styles. Tool-window keeps the overlay out of the taskbar and
            // Alt+Tab; no-activate leaves focus with the target app.
            SetWindowLong(handle, GwlExStyle, style | WsExToolWindow | WsExNoActivate);
        };
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
