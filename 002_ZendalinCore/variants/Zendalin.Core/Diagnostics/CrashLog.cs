/*
 * Appends crash and unhandled-exception records to one local file and rotates it to a single
 * backup by size. Write builds the text with the IO-free Format first, then holds the per-instance
 * lock only for the directory, rotation and append steps, and swallows any failure.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Zendalin.Core.Diagnostics;

// 崩溃与未跟踪异常的本地落点
// 全程本地：不采集、不上传、不带会话或文案
public sealed class CrashLog
{
    // 超过这个尺寸的下一次追加会先轮换；留两份就够翻一次崩溃
    public const int MaxBytes = 128 * 1024;

    /// <summary>
    /// Serializes writers that share this instance only; a second CrashLog on the same path is not
    /// covered.
    /// </summary>
    private readonly Lock writeLock;
    private string logPath;
    private string appVersion;

    public CrashLog(string path, string version)
    {
        logPath = path;
        appVersion = version;
        writeLock = new Lock();
    }

    // 读者是下一次启动之后的人，绝不能让写本身再抛
    public void Write(string origin, Exception exception, bool terminating = false)
    {
        try
        {
            string text = CrashLog.Format(DateTimeOffset.UtcNow, appVersion, origin, exception, terminating);
            using Lock.Scope scope = writeLock.EnterScope();
            // A bare file name yields no directory, so creation is skipped.
            string? directory = Path.GetDirectoryName(logPath);
            if (directory is { Length: > 0 })
            {
                Directory.CreateDirectory(directory);
            }
            // Counts the new record's encoded bytes: 130,000 existing plus a 2,000-byte record
            // exceeds 131,072, so the file moves to ".1", replacing any older backup, and the
            // record starts a fresh file. A single record larger than the cap is still written
            // whole.
            if (File.Exists(logPath) && new FileInfo(logPath).Length + Encoding.UTF8.GetByteCount(text) > MaxBytes)
            {
                File.Move(logPath, logPath + ".1", overwrite: true);
            }
            File.AppendAllText(logPath, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (Exception)
        {
            // 日志写不进磁盘了，不能因此再抛
        }
    }

    // 格式独立成无 IO 的纯函数，好测：一行头 + 逐层类型与 HResult + 栈帧（每层最多 24 帧）
    public static string Format(DateTimeOffset at, string version, string origin, Exception exception, bool terminating)
    {
        StringBuilder sb = new();
        sb.Append(at.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" version=").Append(version);
        sb.Append(" origin=").Append(origin);
        sb.Append(" terminating=").Append(terminating);
        sb.AppendLine();
        // Depth below 4 means the outer exception and at most three inner ones.
        for (int depth = 0; exception != null && depth < 4; depth++, exception = exception.InnerException!)
        {
            sb.Append("  ").Append(exception.GetType().FullName);
            sb.Append(" hresult=0x").Append(exception.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine();
            // Frames carry no file info, so only type and method are printed; a frame with no
            // method leaves a lone dot.
            foreach (System.Diagnostics.StackFrame frame in (new StackTrace(exception, false).GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>()).Take(24))
            {
                MethodBase? method = frame.GetMethod();
                sb.Append("    ").Append(method?.DeclaringType?.FullName).Append('.').Append(method?.Name);
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }
}
