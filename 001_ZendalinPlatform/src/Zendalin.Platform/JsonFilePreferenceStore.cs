/*
 * Stores preferences as a flat string-to-string JSON object and raises Written with the old and
 * new snapshot after each successful write. Load, Save and Update share one lock. Written handlers
 * run after the lock is released, and their exceptions are swallowed. Reads that fail yield an
 * empty snapshot.
 */
using System.IO;
using System.Text.Json;
using Zendalin.Core.Preferences;

namespace Zendalin.Platform;

public sealed class JsonFilePreferenceStore : IPreferenceStore
{
	private readonly string _path;

	private readonly Lock _lock;

	private Action<PreferenceSnapshot, PreferenceSnapshot>? _written;

	public string Path => _path;

	public event Action<PreferenceSnapshot, PreferenceSnapshot>? Written
	{
		// If another thread swaps the delegate between the read and CompareExchange, the loop
		// retries with the newer value, so no subscription is lost.
		add
		{
			Action<PreferenceSnapshot, PreferenceSnapshot> seen = _written;
			Action<PreferenceSnapshot, PreferenceSnapshot> expected;
			do
			{
				expected = seen;
				Action<PreferenceSnapshot, PreferenceSnapshot> updated = (Action<PreferenceSnapshot, PreferenceSnapshot>)Delegate.Combine(expected, value);
				seen = Interlocked.CompareExchange(ref _written, updated, expected);
			}
			while (seen != expected);
		}
		remove
		{
			Action<PreferenceSnapshot, PreferenceSnapshot> seen = _written;
			Action<PreferenceSnapshot, PreferenceSnapshot> expected;
			do
			{
				expected = seen;
				Action<PreferenceSnapshot, PreferenceSnapshot> updated = (Action<PreferenceSnapshot, PreferenceSnapshot>)Delegate.Remove(expected, value);
				seen = Interlocked.CompareExchange(ref _written, updated, expected);
			}
			while (seen != expected);
		}
	}

	public JsonFilePreferenceStore(string? path = null)
	{
		_lock = new Lock();
		_path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "prefs.json");
	}

	public PreferenceSnapshot Load()
	{
		using Lock.Scope scope = _lock.EnterScope();
		return ReadSnapshot();
	}

	public void Save(PreferenceSnapshot snapshot)
	{
		PreferenceSnapshot previous;
		using (_lock.EnterScope())
		{
			previous = ReadSnapshot();
			if (!WriteSnapshot(snapshot))
			{
				return;
			}
		}
		RaiseWritten(previous, snapshot);
	}

	public PreferenceSnapshot Update(Func<PreferenceSnapshot, PreferenceSnapshot> change)
	{
		PreferenceSnapshot previous;
		PreferenceSnapshot changed;
		using (_lock.EnterScope())
		{
			// Unlike Save, Update does not apply change to an unreadable file; it returns the
			// empty snapshot without writing.
			if (!TryReadSnapshot(out previous))
			{
				return previous;
			}
			changed = change(previous);
			// Returning the same instance means no change, so nothing is written and no event
			// fires.
			if (ReferenceEquals(changed, previous) || !WriteSnapshot(changed))
			{
				return changed;
			}
		}
		RaiseWritten(previous, changed);
		return changed;
	}

	private void RaiseWritten(PreferenceSnapshot previous, PreferenceSnapshot current)
	{
		try
		{
			_written?.Invoke(previous, current);
		}
		catch (Exception)
		{
		}
	}

	private PreferenceSnapshot ReadSnapshot()
	{
		TryReadSnapshot(out PreferenceSnapshot snapshot);
		return snapshot;
	}

	private bool TryReadSnapshot(out PreferenceSnapshot snapshot)
	{
		try
		{
			snapshot = File.Exists(_path) ? PreferenceSnapshot.From(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))) : PreferenceSnapshot.Empty;
			return true;
		}
		catch (Exception)
		{
			snapshot = PreferenceSnapshot.Empty;
			return false;
		}
	}

	private bool WriteSnapshot(PreferenceSnapshot snapshot)
	{
		try
		{
			string path = System.IO.Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(path))
			{
				Directory.CreateDirectory(path);
			}
			string contents = JsonSerializer.Serialize(snapshot.Values, new JsonSerializerOptions
			{
				WriteIndented = true
			});
			// Writing a .tmp sibling and then moving it over the target keeps the real file from
			// being left half-written.
			string text = _path + ".tmp";
			File.WriteAllText(text, contents);
			File.Move(text, _path, overwrite: true);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
