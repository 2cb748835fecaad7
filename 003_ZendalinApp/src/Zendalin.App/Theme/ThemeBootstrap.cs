using System.Windows;
using Microsoft.Win32;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Zendalin.App.Theme;

public static class ThemeBootstrap
{
    private static bool _installed;

    /// <summary>Hooks Windows' light / dark switch so System mode follows it; runs before the first window.</summary>
    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
            {
                Application.Current?.Dispatcher.InvokeAsync(ThemeManager.OnSystemThemeChanged);
            }
        };
    }
}
