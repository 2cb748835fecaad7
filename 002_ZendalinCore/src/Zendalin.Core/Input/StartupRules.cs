namespace Zendalin.Core.Input;

/// <summary>
/// The single source of truth for the login-autostart state, as pure string logic so the
/// reconcile cases — fresh install, upgrade with a moved exe, uninstall cleanup, a user who
/// disabled startup off-app — are testable without the registry or Windows. The Run-key value
/// is the exe path we stored, optionally quoted and with the start-in-background flag appended.
/// </summary>
public static class StartupRules {
	/// <summary>The Run-key value name we own.</summary>
	public const string ValueName = "Zendalin";

	/// <summary>The per-user Run key (HKCU).</summary>
	public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

	/// <summary>Marker appended to the autostart command so a login launch can stay hidden
	/// in the system tray instead of presenting the main window.</summary>
	public const string BackgroundFlag = "--background";

	/// <summary>Builds the command line to store for an exe path: path in quotes plus the
	/// background flag.</summary>
	public static string FormatCommand(string exePath) => $"\"{exePath}\" {BackgroundFlag}";

	/// <summary>True when autostart is on for this exe but the stored command differs from the
	/// one <see cref="FormatCommand"/> builds — the caller should re-store the current command
	/// to keep it in sync.</summary>
	public static bool NeedsRewrite(string registeredCommand, string currentExePath) =>
		IsEnabled(registeredCommand, currentExePath) &&
		!string.Equals(registeredCommand.Trim(), FormatCommand(currentExePath.Trim()), StringComparison.OrdinalIgnoreCase);

	/// <summary>Extracts the exe path from a stored command: the quoted token when the command
	/// is quoted, else the whole trimmed command. Null when there's no command or the quote
	/// holds nothing.</summary>
	public static string? ParseExePath(string? command) {
		// A null, empty or whitespace-only command is treated as having no registration.
		if (string.IsNullOrWhiteSpace(command)) { return null; }
		var c = command.Trim();
		// Only a leading quote is recognised. For example, "\"C:\App\z.exe\" --background" yields
		// C:\App\z.exe.
		if (c.Length >= 2 && c[0] == '"') {
			// The search starts after the opening quote. An empty quote pair gives close == 1, and
			// an unterminated quote gives -1; both return null.
			var close = c.IndexOf('"', 1);
			return close > 1 ? c.Substring(1, close - 1) : null;
		}
		// An unquoted command is returned whole, flags included, so "C:\App\z.exe --background"
		// won't equal the exe path.
		return c;
	}

	/// <summary>True when startup is enabled for this exe: a stored command whose exe path is
	/// this exe's, compared case-insensitively.</summary>
	public static bool IsEnabled(string? registeredCommand, string currentExePath) {
		var registered = ParseExePath(registeredCommand);
		// A blank current exe path never counts as enabled. Both sides are trimmed and compared
		// ignoring case.
		return registered is not null && !string.IsNullOrWhiteSpace(currentExePath) &&
			string.Equals(registered.Trim(), currentExePath.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>True when a registration exists but doesn't match this exe (a moved or upgraded
	/// path) and should be rewritten on settings load.</summary>
	public static bool HasStaleEntry(string? registeredCommand, string currentExePath) =>
		ParseExePath(registeredCommand) is not null && !IsEnabled(registeredCommand, currentExePath);
}
