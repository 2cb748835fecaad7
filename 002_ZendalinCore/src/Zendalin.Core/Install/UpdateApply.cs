using System;

namespace Zendalin.Core.Install;

/// <summary>
/// Retry/delay policy shared by the download-apply path.
/// </summary>
public static class UpdateApply
{
    /// <summary>Max replace attempts.</summary>
    public const int MaxReplaceAttempts = 20;

    /// <summary>100 ms after the first failure, +100 ms each attempt, 1 s cap.</summary>
    public static TimeSpan DelayBeforeRetry(int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(1000, 100 * (attempt + 1)));

    /// <summary>The parent process gets 15 s to exit.</summary>
    public static readonly TimeSpan ParentExitTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Backup path for the replaced exe.</summary>
    public static string BackupPath(string targetExe) => targetExe + ".old";
}
