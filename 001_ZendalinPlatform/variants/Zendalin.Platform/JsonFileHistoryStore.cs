/*
 * Keeps a list of interaction log entries as an indented JSON array in one file, by default a
 * "Zendalin" folder under the user's local application data. Every file read and write runs under
 * one lock, and Append reads the whole file, adds an entry through HistoryLogList and rewrites it.
 * Failures are caught and stored in LastError instead of being thrown. Changed fires after Save,
 * Append and Clear once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zendalin.Core.History;

namespace Zendalin.Platform;

/// JSON-backed interaction log kept in a single file.
public sealed class JsonFileHistoryStore : IHistoryStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private readonly string _path;
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Volatile so that LastError, read without the lock, sees the latest message.
    /// </summary>
    private volatile string? _lastError;

    public JsonFileHistoryStore(string? path = null)
    {
        _path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zendalin", "history.json");
    }

    public string Path => _path;
    public event Action? Changed;
    public string? LastError => _lastError;
    public DateTimeOffset? LastSaveAt { get; private set; }
    public int LastSavedCount { get; private set; }

    public IReadOnlyList<InteractionLog> Load()
    {
        lock (_gate) { return LoadLocked(); }
    }

    public void Save(IReadOnlyList<InteractionLog> items)
    {
        lock (_gate) { SaveLocked(items); }
        // Raised after the lock is released, even when the save failed.
        Changed?.Invoke();
    }

    public void Append(InteractionKind kind, string inputText, string? outputText, long createdAt,
        string? taskLabel = null, string? sourceVerb = null, string? requestId = null, string status = "ok")
    {
        lock (_gate)
        {
            _lastError = null;
            var loaded = LoadLocked();
            // If the existing file could not be read, appending stops here so the file is not
            // replaced by one holding only the new entry.
            if (_lastError is not null) return;
            var items = HistoryLogList.Append(loaded, kind, inputText, outputText, createdAt,
                taskLabel, sourceVerb, requestId, status);
            SaveLocked(items);
        }
        Changed?.Invoke();
    }

    private IReadOnlyList<InteractionLog> LoadLocked()
    {
        try
        {
            // A missing file counts as an empty history, not an error.
            if (!File.Exists(_path)) return Array.Empty<InteractionLog>();
            var json = File.ReadAllText(_path);
            var parsed = JsonSerializer.Deserialize<List<InteractionLog>>(json, Options);
            return parsed is null ? Array.Empty<InteractionLog>() : HistoryLogList.Normalize(parsed);
        }
        catch (Exception ex)
        {
            _lastError = $"读取失败 {ex.GetType().Name}: {ex.Message}";
            return Array.Empty<InteractionLog>();
        }
    }

    private void SaveLocked(IReadOnlyList<InteractionLog> items)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing a sibling .tmp file and then moving it over the target leaves the previous
            // file in place if serialization or writing fails.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items, Options));
            File.Move(tmp, _path, overwrite: true);
            _lastError = null;
            LastSaveAt = DateTimeOffset.Now;
            LastSavedCount = items.Count;
        }
        catch (Exception ex) { _lastError = $"{ex.GetType().Name}: {ex.Message}"; }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Deletion errors are swallowed and do not set LastError.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception) { }
        }
        Changed?.Invoke();
    }
}
