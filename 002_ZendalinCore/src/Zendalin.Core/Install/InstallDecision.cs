using System.Linq;
using Zendalin.Core.Update;

namespace Zendalin.Core.Install;

/// <summary>
/// The install-time decision, as a pure function (no UI, no IO) so every
/// branch is unit-testable.
/// </summary>
public static class InstallDecision
{
    public static InstallAction For(InstallContext c)
    {
        // Location checks come first, so the installed copy or a copy in the updates directory
        // never offers to install over itself.
        if (c.Kind != LaunchKind.Normal) return InstallAction.RunNormally;
        if (InstallLocation.IsInstalledCopy(c.ProcessPath, c.LocalAppData)) return InstallAction.RunNormally;
        if (InstallLocation.IsInUpdatesDir(c.ProcessPath, c.LocalAppData)) return InstallAction.RunNormally;

        if (c.InstalledVersion is { } installed)
        {
            return Newer(c.CurrentVersion, c.CurrentBuild, installed)
                ? InstallAction.OfferUpgrade
                : InstallAction.LaunchInstalledCopy;
        }

        return c.DeclinedBefore ? InstallAction.RunNormally : InstallAction.OfferInstall;
    }

    /// <summary>
    /// True when the running copy is strictly newer than the installed
    /// "version.build" record. The first three parts are compared as a version,
    /// then the build numbers. An unparseable version is treated as
    /// not-newer (launch the installed copy instead).
    /// </summary>
    private static bool Newer(string version, string build, string installedDisplay)
    {
        var cur = UpdateCheck.ParseVersion(version);
        if (cur is null) return false;
        var parts = installedDisplay.Trim().Split('.');
        if (parts.Length < 3) return false;
        var instVer = string.Join('.', parts.Take(3));
        if (UpdateCheck.ParseVersion(instVer) is null) return false;
        var vcmp = UpdateCheck.Compare(cur, instVer);
        if (vcmp != 0) return vcmp > 0;
        // Equal versions with a missing or non-numeric build launch the installed copy.
        return parts.Length >= 4
            && int.TryParse(build, out var curBuild)
            && int.TryParse(parts[3], out var instBuild)
            && curBuild > instBuild;
    }
}
