namespace Zendalin.Core.Input;

/// <summary>
/// Which windows belong to the Windows shell rather than to a document, and whether a
/// dictation release may have opened one. Kept free of platform code so each rule can be
/// tested directly, like <see cref="PasteTiming"/>.
/// </summary>
public static class ShellSurfaceRules {
	/// <summary>Shell processes (matched by process name) such as the Start menu and the
	/// search box.</summary>
	private static readonly HashSet<string> ShellProcesses = new(StringComparer.OrdinalIgnoreCase) {
		"SearchHost", "SearchApp", "SearchUI", "StartMenuExperienceHost", "ShellExperienceHost",
		"TextInputHost"
	};

	/// <summary>Classes of windows with no document a transfer belongs to: taskbars, the shell/desktop windows, the app-switcher window.</summary>
	private static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase) {
		"Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW", "XamlExplorerHostIslandWindow",
		"MultitaskingViewFrame"
	};

	/// <summary>Whether a window (by process name / class name) is one the hotkey may have opened — receiving a transfer there would land in the shell, not in a document.</summary>
	public static bool IsShellSurface(string? processName, string? className) =>
		(processName is not null && ShellProcesses.Contains(processName.Trim())) ||
		(className is not null && ShellClasses.Contains(className.Trim()));

	/// <summary>A Ctrl+Win dictation whose release may have left a shell surface open on
	/// top. Typing into the Start menu's search box instead of the target would invoke
	/// whatever item the text starts with. <paramref name="triggeredByChord"/> limits this to
	/// presses that can actually have opened a shell surface.</summary>
	public static bool LooksLikeHotkeyOpenedTheStartMenu(
		DictateGesture gesture, bool triggeredByChord, string? processName, string? className) {

		// Only a Ctrl+Win gesture that was triggered by the chord qualifies. Other gestures return
		// false even when a shell window has focus.
		if (gesture != DictateGesture.CtrlWin || !triggeredByChord) return false;
		// Either a process match or a class match is enough. Names are trimmed and compared
		// case-insensitively, and a null name matches neither set.
		return IsShellSurface(processName, className);
	}
}
