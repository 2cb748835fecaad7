/*
 * Appends formatted delivery traces to a log file under local application data, rewriting the
 * whole file with the lines DeliveryLog.Append returns; every error is swallowed.
 */
using System.IO;
using Zendalin.Core.Diagnostics;

namespace Zendalin.Platform;

public sealed class DeliveryLogWriter
{
	private readonly string _path;

	private readonly Lock _lock;

	public DeliveryLogWriter(string? path = null)
	{
		_path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "delivery.log");
		_lock = new Lock();
	}

	public void Write(DeliveryTrace trace)
	{
		try
		{
			// Formatting happens before the lock, so only file access is serialized.
			string line = trace.Format(DateTimeOffset.Now);
			using Lock.Scope scope = _lock.EnterScope();
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			string[] lines = (File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>());
			File.WriteAllLines(_path, DeliveryLog.Append(lines, line));
		}
		catch (Exception)
		{
		}
	}
}
