using System.Collections.Generic;

namespace Zendalin.Core.Install;

/// <summary>
/// Pure formatting for the HKCU Uninstall entry and the uninstall self-delete.
/// </summary>
public static class UninstallEntry
{
    /// <summary>Always HKEY_CURRENT_USER (no UAC).</summary>
    public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zendalin";
    /// <summary>
    /// Also used as the DisplayName.
    /// </summary>
    public const string Publisher = "Zendalin";

    /// <summary>
    /// Paths are quoted so a directory with spaces stays one argument in DisplayIcon and
    /// UninstallString. A null build gives DisplayVersion "1.4.2" rather than "1.4.2 (37)".
    /// NoModify and NoRepair set to 1 leave only the uninstall action, which runs the installed exe
    /// with --uninstall.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Values(
        string installedExe, string version, string? build, int estimatedSizeKb) =>
        new Dictionary<string, object>
        {
            ["DisplayName"] = Publisher,
            ["DisplayVersion"] = build is null ? version : $"{version} ({build})",
            ["Publisher"] = Publisher,
            ["DisplayIcon"] = $"\"{installedExe}\",0",
            ["InstallLocation"] = InstallLocation.DirectoryOf(installedExe),
            ["UninstallString"] = $"\"{installedExe}\" --uninstall",
            ["URLInfoAbout"] = "https://vendor.example",
            ["NoModify"] = 1,
            ["NoRepair"] = 1,
            ["EstimatedSize"] = estimatedSizeKb,
        };

    /// <summary>
    /// Arguments for the detached cmd that removes the install directory after
    /// the process exits. `ping 127.0.0.1 -n 3` gives about 2 s for the process
    /// to exit; `rmdir /s /q` then deletes the whole directory.
    /// </summary>
    public static string SelfDeleteArguments(string installDir) =>
        $"/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"{installDir?.Replace("\"", string.Empty)}\"";

    /// <summary>
    /// Like SelfDeleteArguments, but returns null when processPath is not an
    /// installed copy, so a dev/portable copy never gets a recursive delete of
    /// some install directory aimed at it.
    /// </summary>
    public static string? SelfDeleteArgumentsFor(string processPath, string? localAppData) =>
        InstallLocation.IsInstalledCopy(processPath, localAppData)
            ? SelfDeleteArguments(InstallLocation.InstallDir(localAppData))
            : null;
}
