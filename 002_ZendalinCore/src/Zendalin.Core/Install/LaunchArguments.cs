using System.Globalization;

namespace Zendalin.Core.Install;

/// <summary>
/// What startup argv means.
///
/// <c>--background</c> means "you were launched automatically (logon entry or a
/// self-relaunch) — do not open a window". A manual launch has no deciding
/// argv, so the absence of the flag is the whole decision.
///
/// Deliberately daily-life argv plus the one-shot update and uninstall flags.
/// </summary>
public enum LaunchKind
{
    Normal,
    Background,
    /// <summary>One-shot: install the staged update over <see cref="LaunchArguments.TargetExe"/>, after <see cref="LaunchArguments.ParentPid"/> exits. Only ever produced by <see cref="LaunchArguments.Parse"/> from <see cref="LaunchArguments.ApplyUpdateFlag"/>.</summary>
    ApplyUpdate,
    /// <summary>Remove the app. Produced by <see cref="LaunchArguments.Parse"/> from <see cref="LaunchArguments.UninstallFlag"/> (case-insensitive).</summary>
    Uninstall,
}

public sealed record LaunchArguments(
    LaunchKind Kind,
    string? TargetExe = null,
    int? ParentPid = null,
    // ApplyUpdate-only: the swap dismissed a background instance, so the
    // helper starts the new exe in the background again.
    bool RelaunchInBackground = false)
{
    public const string BackgroundFlag = "--background";
    public const string UninstallFlag = "--uninstall";

    public static LaunchArguments Normal { get; } = new(LaunchKind.Normal);

    /// <summary>
    /// First match wins, uninstall and apply-update before background; unknown
    /// argv is ignored (Normal).
    /// </summary>
    public static LaunchArguments Parse(IReadOnlyList<string> args)
    {
        // Each argument is tested for uninstall and then apply-update before the next one is read,
        // so the earlier of the two wins. Background is only decided after the loop, so a
        // `--background` anywhere never beats either of them.
        for (int i = 0; i < args.Count; i++)
        {
            // Trimmed and compared case-insensitively, so " --UNINSTALL " still matches.
            string arg = args[i].Trim();
            if (string.Equals(arg, UninstallFlag, StringComparison.OrdinalIgnoreCase))
                return new LaunchArguments(LaunchKind.Uninstall);

            if (string.Equals(arg, ApplyUpdateFlag, StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the flag is its own argument group: the
                // installed exe path, then optional --parent-pid <pid> and
                // --background in any order. A path that cannot be one of
                // ours collapses to Normal — hand-crafted argv must never be
                // able to make the updater overwrite an arbitrary file.
                string targetExe = i + 1 < args.Count ? args[i + 1].Trim().Trim('"') : "";
                // A missing path becomes "" and fails this check. The whole argv then reads as
                // Normal, even if a later `--background` or `--uninstall` is present.
                if (!IsPlausibleExePath(targetExe)) return Normal;

                int? parentPid = null;
                // `j + 1 < Count` skips a trailing `--parent-pid` that has no value. The loop does
                // not break, so the last valid pair wins. Zero, negative and unparsable values
                // leave ParentPid null.
                for (int j = i + 2; j + 1 < args.Count; j += 1)
                {
                    if (string.Equals(args[j].Trim(), ParentPidFlag, StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(args[j + 1], out int pid)
                        && pid > 0)
                    {
                        parentPid = pid;
                    }
                }
                bool relaunchInBackground = false;
                // Starts after the path token, so only flags that follow the path count.
                for (int j = i + 2; j < args.Count; j += 1)
                {
                    if (string.Equals(args[j].Trim(), BackgroundFlag, StringComparison.OrdinalIgnoreCase))
                        relaunchInBackground = true;
                }

                return new LaunchArguments(LaunchKind.ApplyUpdate, targetExe, parentPid, relaunchInBackground);
            }
        }

        // Reached only when neither one-shot flag appeared.
        return args.Any(a => a.Trim().Equals(BackgroundFlag, StringComparison.OrdinalIgnoreCase))
            ? new LaunchArguments(LaunchKind.Background)
            : Normal;
    }

    /// <summary>The tail a self-relaunch must preserve: the background flag when
    /// relaunching in the background, otherwise nothing. The caller appends its
    /// own handoff flags.</summary>
    public IReadOnlyList<string> RelaunchArguments() =>
        RelaunchInBackground ? [BackgroundFlag] : [];

    /// <summary>The one shaped argv a self-update handoff writes:
    /// <c>--apply-update "&lt;target&gt;" --parent-pid N</c>, plus
    /// <c>--background</c> when the old instance was running in the background.
    /// Write sites must never hand-assemble these tokens.</summary>
    public static IReadOnlyList<string> ForApplyUpdate(string targetExe, int parentPid, bool relaunchInBackground = false) =>
        relaunchInBackground
            ? [ApplyUpdateFlag, targetExe, ParentPidFlag,
               parentPid.ToString(CultureInfo.InvariantCulture), BackgroundFlag]
            : [ApplyUpdateFlag, targetExe, ParentPidFlag,
               parentPid.ToString(CultureInfo.InvariantCulture)];

    /// <summary>One-shot, consumed by the update applier — never a daily-life
    /// argv.</summary>
    public const string ApplyUpdateFlag = "--apply-update";
    public const string ParentPidFlag = "--parent-pid";

    /// <summary>
    /// "C:\x.exe" is 8 characters, the shortest shape that passes. UNC, relative and extensionless
    /// paths all fail. Only the shape is checked; the file need not exist.
    /// </summary>
    private static bool IsPlausibleExePath(string path) =>
        // C:\x.exe minimum: a drive-rooted path ending in .exe.
        path.Length > 7
        && char.IsAsciiLetter(path[0])
        && path[1] == ':'
        && path[2] == '\\'
        && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Where the installed copy lives and what kind of exe a path refers to: the
/// installer puts the one functional Zendalin.exe at a fixed per-user path, and
/// every later launch execs that path.
/// </summary>
public static class InstallLocation
{
    public const string ExeName = "Zendalin.exe";

    public static string InstallDir(string localAppData) => Join(localAppData, "Programs", "Zendalin");
    public static string InstalledExe(string localAppData) => Join(InstallDir(localAppData), ExeName);
    /// <summary>
    /// This sits outside InstallDir, so a staged exe never counts as the installed copy.
    /// </summary>
    public static string UpdatesDir(string localAppData) => Join(localAppData, "Zendalin", "updates");

    /// <summary>The staging filename for a release build, or null when <paramref name="version"/>/<paramref name="build"/> is not a plain release token. Validated here so a caller cannot inject path separators through the update payload.</summary>
    public static string? UpdateDownloadPath(string localAppData, string version, string build) =>
        IsReleaseToken(version) && IsReleaseToken(build)
            ? Join(UpdatesDir(localAppData), $"Zendalin-{version}-{build}.exe")
            : null;

    /// <summary>
    /// Matches files inside the install dir, not the dir path itself.
    /// </summary>
    public static bool IsInstalledCopy(string? processPath, string localAppData) =>
        IsUnder(processPath, InstallDir(localAppData));

    /// <summary>Whether the process runs from the update staging dir.</summary>
    public static bool IsInUpdatesDir(string? processPath, string localAppData) =>
        IsUnder(processPath, UpdatesDir(localAppData));

    /// <summary>Everything up to (not including) the last backslash — the directory containing a path. Plain string handling: the install-path values are always Windows paths.</summary>
    public static string DirectoryOf(string path)
    {
        // A path with no backslash (-1) or only a leading one (0) comes back unchanged. "C:\b.exe"
        // gives "C:", with no trailing separator.
        int i = path.LastIndexOf('\\');
        return i > 0 ? path[..i] : path;
    }

    /// <summary>Trimmed prefix test anchored on a whole path segment: a bare <c>StartsWith</c> would call sibling dirs like <c>Programs\ZendalinOther</c> "ours".</summary>
    private static bool IsUnder(string? path, string dir) =>
        !String.IsNullOrWhiteSpace(path) &&
        path.Trim().StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Plain tokens of digits and dots only, at most 32 characters.</summary>
    private static bool IsReleaseToken(string value) =>
        value.Length is > 0 and <= 32 && value.All(c => Char.IsAsciiDigit(c) || c == '.');

    /// <remarks>The first part only loses trailing separators (so a leading "\\" root survives); every later part is trimmed on both sides.</remarks>
    private static string Join(params string[] parts) =>
        String.Join("\\", parts.Select((p, i) => i == 0 ? p.TrimEnd('\\') : p.Trim('\\')));
}
