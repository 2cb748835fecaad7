using System.Security;
using Microsoft.Win32;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

/// <summary>
/// 开机时启动:当前用户 Run 键下的 <see cref="StartupRules.ValueName"/> 一项,
/// 命令与判定都按 <see cref="StartupRules"/>(带 <see cref="StartupRules.BackgroundFlag"/>,登录后只在托盘运行)。
/// </summary>
public sealed class StartupRegistration
{
    /// <summary>Run 键里登记的正是当前这个 exe。</summary>
    public bool IsEnabled() => StartupRules.IsEnabled(ReadCommand(), Environment.ProcessPath ?? "");

    /// <summary>打开时登记当前 exe,关掉时删掉那一项;返回写完之后的实际状态。</summary>
    public bool SetEnabled(bool enabled)
    {
        try
        {
            if (enabled && Environment.ProcessPath is { } exe)
            {
                WriteCommand(exe);
            }
            else if (!enabled)
            {
                DeleteCommand();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
        }

        return IsEnabled();
    }

    internal static string? ReadCommand()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRules.RunKeyPath);
            return key?.GetValue(StartupRules.ValueName) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    internal static void WriteCommand(string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(StartupRules.RunKeyPath);
        key.SetValue(StartupRules.ValueName, StartupRules.FormatCommand(exe));
    }

    internal static void DeleteCommand()
    {
        using var key = Registry.CurrentUser.OpenSubKey(StartupRules.RunKeyPath, writable: true);
        key?.DeleteValue(StartupRules.ValueName, throwOnMissingValue: false);
    }
}
