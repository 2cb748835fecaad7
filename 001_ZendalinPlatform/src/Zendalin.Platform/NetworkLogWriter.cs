/*
 * Appends lines formatted by NetworkLog to a log file under local application data, rewriting the
 * whole file with what NetworkLog.Append returns; every error is swallowed.
 */
using System.IO;
using Zendalin.Core.Diagnostics;

namespace Zendalin.Platform;

public sealed class NetworkLogWriter
{
	private readonly string _path;

	private readonly Lock _lock;

	public NetworkLogWriter(string? path = null)
	{
		_path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "network.log");
		_lock = new Lock();
	}

	public void Write(string line)
	{
		try
		{
			// Formatting happens before the lock, so only file access is serialized.
			string formatted = NetworkLog.Format(DateTimeOffset.Now, line);
			using Lock.Scope scope = _lock.EnterScope();
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			string[] lines = (File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>());
			File.WriteAllLines(_path, NetworkLog.Append(lines, formatted));
		}
		catch (Exception)
		{
		}
	}
}
