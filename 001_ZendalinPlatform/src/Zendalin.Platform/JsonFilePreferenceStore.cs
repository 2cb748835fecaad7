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
		add
		{
			Action<PreferenceSnapshot, PreferenceSnapshot> action = _written;
			Action<PreferenceSnapshot, PreferenceSnapshot> action2;
			do
			{
				action2 = action;
				Action<PreferenceSnapshot, PreferenceSnapshot> value2 = (Action<PreferenceSnapshot, PreferenceSnapshot>)Delegate.Combine(action2, value);
				action = Interlocked.CompareExchange(ref _written, value2, action2);
			}
			while (action != action2);
		}
		remove
		{
			Action<PreferenceSnapshot, PreferenceSnapshot> action = _written;
			Action<PreferenceSnapshot, PreferenceSnapshot> action2;
			do
			{
				action2 = action;
				Action<PreferenceSnapshot, PreferenceSnapshot> value2 = (Action<PreferenceSnapshot, PreferenceSnapshot>)Delegate.Remove(action2, value);
				action = Interlocked.CompareExchange(ref _written, value2, action2);
			}
			while (action != action2);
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
		PreferenceSnapshot preferenceSnapshot;
		using (_lock.EnterScope())
		{
			preferenceSnapshot = ReadSnapshot();
			if (!WriteSnapshot(snapshot))
			{
				return;
			}
		}
		RaiseWritten(preferenceSnapshot, snapshot);
	}

	public PreferenceSnapshot Update(Func<PreferenceSnapshot, PreferenceSnapshot> change)
	{
		PreferenceSnapshot preferenceSnapshot;
		PreferenceSnapshot preferenceSnapshot2;
		using (_lock.EnterScope())
		{
			if (!TryReadSnapshot(out preferenceSnapshot))
			{
				return preferenceSnapshot;
			}
			preferenceSnapshot2 = change(preferenceSnapshot);
			if (ReferenceEquals(preferenceSnapshot2, preferenceSnapshot) || !WriteSnapshot(preferenceSnapshot2))
			{
				return preferenceSnapshot2;
			}
		}
		RaiseWritten(preferenceSnapshot, preferenceSnapshot2);
		return preferenceSnapshot2;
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
