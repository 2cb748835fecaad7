namespace Zendalin.Core.Install;

/// <summary>
/// Pure, Windows-independent inputs to the install decision.
/// </summary>
public sealed record InstallContext(
    LaunchKind Kind,
    string ProcessPath,              // full path of the running executable
    string LocalAppData,             // %LocalAppData%
    bool DeclinedBefore,
    string? InstalledVersion,
    string CurrentVersion,
    string CurrentBuild);
