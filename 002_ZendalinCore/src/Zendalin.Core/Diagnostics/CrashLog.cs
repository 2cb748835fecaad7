using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Zendalin.Core.Diagnostics;

/// <summary>
/// The unattended crash record: an exception, its inner exceptions and their
/// frames, appended to a flat file shared by every shell.
/// </summary>
public sealed class CrashLog
{
    /// <summary>
    /// The size cap; a record that would pass it first rotates the file to a
    /// single ".1" backup.
    /// </summary>
    public const int MaxBytes = 128 * 1024;

    private readonly string _path;
    private readonly string _version;
    private readonly Lock _lock = new();

    /// <param name="path">The file to append to; its directory is created on demand.</param>
    /// <param name="version">The build stamp written with each record.</param>
    public CrashLog(string path, string version)
    {
        _path = path;
        _version = version;
    }

    /// <param name="origin">Names the hook that caught the exception.</param>
    public void Write(string origin, Exception exception, bool terminating = false)
    {
        // A crash record that can crash its own hook is worse than none.
        try
        {
            // Formatting runs before the lock is taken, so the lock covers only the file work, and
            // only among writers sharing this instance.
            var record = Format(DateTimeOffset.UtcNow, _version, origin, exception, terminating);
            lock (_lock)
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // The size is counted in UTF-8 bytes, the same encoding used to append. A record
                // that alone exceeds the cap still rotates the file and is then written whole.
                if (File.Exists(_path) && new FileInfo(_path).Length + Encoding.UTF8.GetByteCount(record) > MaxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);
                File.AppendAllText(_path, record, new UTF8Encoding(false));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Depth-capped at four levels of inner exceptions and 24 frames each, so a
    /// deep chain cannot run away.
    /// </summary>
    public static string Format(DateTimeOffset at, string version, string origin, Exception exception, bool terminating)
    {
        var text = new StringBuilder();
        text.Append(at.ToString("O", CultureInfo.InvariantCulture))
            .Append(" version=").Append(version)
            .Append(" origin=").Append(origin)
            .Append(" terminating=").Append(terminating)
            .AppendLine();
        // Depth 0 is the exception itself, so at most three inner exceptions follow it.
        for (var depth = 0; exception != null && depth < 4; depth++, exception = exception.InnerException)
        {
            text.Append("  ").Append(exception.GetType().FullName)
                .Append(" hresult=0x").Append(exception.HResult.ToString("X8", CultureInfo.InvariantCulture))
                .AppendLine();
            // An exception with no frames prints only its type line.
            foreach (var frame in (new StackTrace(exception, fNeedFileInfo: false).GetFrames() ?? []).Take(24))
            {
                var method = frame.GetMethod();
                text.Append("    ").Append(method?.DeclaringType?.FullName).Append('.').Append(method?.Name).AppendLine();
            }
        }
        return text.ToString();
    }
}
