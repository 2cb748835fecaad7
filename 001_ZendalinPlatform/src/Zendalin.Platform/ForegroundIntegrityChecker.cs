using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zendalin.Platform;

/// <summary>
/// 前台窗口所属进程的完整性级别(Mandatory Integrity Control)是否高于本进程 ——
/// 高于时(例如以管理员身份运行的窗口)UIPI 会丢掉我们用 SendInput 发出的 Ctrl+V。
/// </summary>
internal static class ForegroundIntegrityChecker
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenIntegrityLevel = 25;
    private const int ErrorAccessDenied = 5;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, nint information, int length, out int returnLength);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public static bool IsForegroundProcessHighIntegrity()
    {
        try
        {
            var window = UiaTextTarget.GetForegroundWindow();
            if (window == 0 || UiaTextTarget.GetWindowThreadProcessId(window, out var pid) == 0
                || pid == 0 || pid == Environment.ProcessId)
                return false;

            return IntegrityOf(pid) is { } foreground
                   && IntegrityOf((uint)Environment.ProcessId) is { } own
                   && foreground > own;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 进程令牌的完整性 RID(Medium = 0x2000,High = 0x3000)。令牌不让我们读时返回 int.MaxValue ——
    /// 读不动它的正是比我们权限高的进程;其他原因读不到返回 null。
    /// </summary>
    private static int? IntegrityOf(uint processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
            return Marshal.GetLastWin32Error() == ErrorAccessDenied ? int.MaxValue : null;

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
                return Marshal.GetLastWin32Error() == ErrorAccessDenied ? int.MaxValue : null;

            try
            {
                GetTokenInformation(token, TokenIntegrityLevel, 0, 0, out var length);
                if (length <= 0)
                    return null;

                var buffer = Marshal.AllocHGlobal(length);
                try
                {
                    if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, length, out _))
                        return null;

                    // TOKEN_MANDATORY_LABEL 开头是标签 SID 的指针;完整性级别是 SID 的最后一段(S-1-16-RID)。
                    var label = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
                    return int.Parse(label[(label.LastIndexOf('-') + 1)..], CultureInfo.InvariantCulture);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
