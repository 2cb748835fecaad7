/*
 * Identifies the app owning the foreground window through Win32 calls and returns its process name
 * as Id. Name is the executable's file description, or the process name when there is none. It can
 * also read that window's title. Failures are not thrown: they leave a message in LastError and
 * return nulls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Zendalin.Platform;

public sealed class ForegroundApp
{
	private volatile string? _lastError;

	public string? LastError => _lastError;

	[DllImport("user32.dll")]
	private static extern nint GetForegroundWindow();

	[DllImport("user32.dll", SetLastError = true)]
	private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetWindowTextLength(nint hWnd);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

	public (string? Id, string? Name) Current()
	{
		try
		{
			nint hwnd = GetForegroundWindow();
			if (hwnd == nint.Zero)
			{
				_lastError = "没有前台窗口";
				return (null, null);
			}
			GetWindowThreadProcessId(hwnd, out var processId);
			// Process id 0, or a window of this process, yields no app and clears LastError, since
			// neither is an error.
			if (processId == 0 || processId == (uint)Environment.ProcessId)
			{
				_lastError = null;
				return (null, null);
			}
			using Process process = Process.GetProcessById((int)processId);
			string processName = process.ProcessName;
			string value = null;
			// MainModule or version info can throw for processes this one can't inspect; Name then
			// falls back to the process name.
			try
			{
				string fileName = process.MainModule?.FileName;
				if (!string.IsNullOrEmpty(fileName))
				{
					string fileDescription = FileVersionInfo.GetVersionInfo(fileName).FileDescription;
					if (!string.IsNullOrWhiteSpace(fileDescription))
					{
						value = fileDescription.Trim();
					}
				}
			}
			catch (Exception)
			{
			}
			_lastError = null;
			return (Id: processName, Name: value ?? processName);
		}
		catch (Exception ex)
		{
			_lastError = ex.GetType().Name + ": " + ex.Message;
			return (null, null);
		}
	}

	public string? CurrentWindowTitle()
	{
		try
		{
			nint hwnd = GetForegroundWindow();
			if (hwnd == nint.Zero)
			{
				return null;
			}
			int length = GetWindowTextLength(hwnd);
			if (length <= 0)
			{
				return null;
			}
			// Capacity is the length plus one, for the terminating null that GetWindowText writes.
			StringBuilder title = new StringBuilder(length + 1);
			if (GetWindowText(hwnd, title, title.Capacity) <= 0)
			{
				return null;
			}
			return title.ToString();
		}
		catch (Exception ex)
		{
			_lastError = "取窗口标题失败 " + ex.GetType().Name + ": " + ex.Message;
			return null;
		}
	}
}
