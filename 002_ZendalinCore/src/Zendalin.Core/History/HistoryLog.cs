namespace Zendalin.Core.History;

public static class HistoryLogList
{
    /// <summary>
    /// Caps synced rows only. Unsynced rows are never dropped by the cap.
    /// </summary>
    public const int MaxItems = 500;

    /// <summary>
    /// Canonical timestamp for the whole history system.
    /// Epoch milliseconds (UTC) under this threshold are migration debris from when
    /// the field was seconds — multiplying them by 1000 restores the correct instant.
    /// </summary>
    public const long SecondsThreshold = 10_000_000_000L;

    /// <summary>Normalize: migrate legacy timestamps, sort newest first.</summary>
    public static IReadOnlyList<InteractionLog> Normalize(IReadOnlyList<InteractionLog> items)
    {
        var migrated = new List<InteractionLog>();
        // Migration runs before sorting, so legacy seconds rows sort by their real time. For
        // example, 1_700_000_000 becomes 1_700_000_000_000. The sort is stable, so rows with equal
        // CreatedAt keep their input order.
        migrated.AddRange(items.Select(MigrateTimestamp).OrderByDescending(static c => c.CreatedAt));
        return migrated;
    }

    /// <summary>Single point of truth for timestamp migration — every reader goes through here.</summary>
    public static InteractionLog MigrateTimestamp(InteractionLog item) =>
        item.CreatedAt < SecondsThreshold ? item with { CreatedAt = item.CreatedAt * 1000L } : item;

    /// <summary>
    /// Returns the same list when the output is blank. Otherwise the new row goes first, ahead of
    /// the existing rows.
    /// </summary>
    public static IReadOnlyList<InteractionLog> Append(IReadOnlyList<InteractionLog> items, InteractionKind kind, string inputText, string outputText, long createdAt, string? taskLabel = null, string? sourceVerb = null, string? requestId = null, string status = "ok", string? audioFileName = null)
    {
        // Never persist empty results — they carry no value and create ghost rows.
        if (string.IsNullOrWhiteSpace(outputText))
        {
            return items;
        }
        // The Id comes from the maximum, not the count, so it stays unique after rows are removed
        // from the middle. An empty list starts at 1.
        var log = new InteractionLog(items.Count == 0 ? 1 : items.Max(static c => c.Id) + 1, kind, inputText, outputText, createdAt, taskLabel, null, sourceVerb, requestId, status, audioFileName, null, false);
        var result = new List<InteractionLog>(items.Count + 1) { log };
        result.AddRange(items);
        return result;
    }

    /// <summary>
    /// Enforce the visible-card cap without discarding pending user data.
    /// Unsynced rows are always kept; only synced rows are capped.
    /// </summary>
    public static IReadOnlyList<InteractionLog> CapAtMaxItemsProtectingLocalRows(IReadOnlyList<InteractionLog> items)
    {
        // Both lists keep the input order. Take keeps the first MaxItems synced rows, so which
        // ones survive depends on that order.
        var unsynced = items.Where(static c => !c.IsSynced).ToList();
        var synced = items.Where(static c => c.IsSynced).ToList();
        if (synced.Count <= MaxItems)
        {
            // Unsynced rows never count toward the cap. With 500 or fewer synced rows, the input
            // is returned unchanged.
            return items;
        }
        var result = new List<InteractionLog>();
        // The result is re-sorted newest first, interleaving unsynced rows with the kept synced
        // rows.
        result.AddRange(unsynced.Concat(synced.Take(MaxItems)).OrderByDescending(static c => c.CreatedAt));
        return result;
    }

    public static IReadOnlyList<InteractionLog> Prune(IReadOnlyList<InteractionLog> items, long? cutoffMs)
    {
        // A null cutoff means no pruning and returns the same list.
        if(cutoffMs is not { } cutoff)
        {
            return items;
        }
        var pruned = new List<InteractionLog>();
        // Rows exactly at the cutoff are kept.
        pruned.AddRange(items.Where(b => b.CreatedAt >= cutoff));
        return pruned;
    }

    public static IReadOnlyList<InteractionLog> Clear() => Array.Empty<InteractionLog>();
}

public sealed class InMemoryHistoryStore : IHistoryStore
{
    /// <summary>
    /// Every mutation to the log notifies subscribers (for example a history panel).
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<InteractionLog> Load()
    {
        // Every read normalizes, so callers always get migrated timestamps in newest-first order.
        using var scope = this.sync.EnterScope();
        return HistoryLogList.Normalize(this.logs);
    }

    public void Save(IReadOnlyList<InteractionLog> items)
    {
        using (this.sync.EnterScope())
        {
            this.logs = items;
        }
        // Subscribers are notified after the lock is released, so a handler never runs while
        // holding it.
        Changed?.Invoke();
    }

    public void Append(InteractionKind kind, string inputText, string outputText, long createdAt, string? taskLabel = null, string? sourceVerb = null, string? requestId = null, string status = "ok")
    {
        using (this.sync.EnterScope()) {
            this.logs = HistoryLogList.Append(this.logs, kind, inputText, outputText, createdAt, taskLabel, sourceVerb, requestId, status);
        }

        Changed?.Invoke();
    }
    private readonly Lock sync = new();
    private IReadOnlyList<InteractionLog> logs = Array.Empty<InteractionLog>();
}

/// <summary>
/// Opaque cursor for keyset pagination — the last row previously loaded.
/// </summary>
public sealed record class HistoryCursor(long CreatedAt, int Id)
{
    /// <summary>
    /// Pages must be ordered by CreatedAt, then Id, both descending, for IsAfter to split them.
    /// After cursor (1000, 7), rows (1000, 6) and (999, 9) are on the next page; (1000, 8) is not.
    /// </summary>
    public static HistoryCursor For(InteractionLog log) =>
        new(log.CreatedAt, log.Id);

    /// <summary>
    /// A row belongs to the next page when it sorts strictly after this cursor
    /// (older by created_at, then by id when timestamps tie).
    /// </summary>
    public bool IsAfter(InteractionLog log) =>
        log.CreatedAt < CreatedAt || (log.CreatedAt == CreatedAt && log.Id < Id);
}

public sealed record class HistoryPageSlice(IReadOnlyList<InteractionLog> Items, bool HasMore)
{
    /// <summary>
    /// An empty page has no cursor, so paging stops there.
    /// </summary>
    public HistoryCursor? NextCursor => Items.Count == 0 ? null : HistoryCursor.For(Items[^1]);
}

public static class HistoryRetention
{
    public static readonly IReadOnlyList<HistoryRetentionPeriod> All = new HistoryRetentionPeriod[]
    {
        HistoryRetentionPeriod.Forever,
        HistoryRetentionPeriod.Days30,
        HistoryRetentionPeriod.Days7,
        HistoryRetentionPeriod.Off,
    };

    public static string DisplayLabel(HistoryRetentionPeriod p) =>
        p switch
        {
            HistoryRetentionPeriod.Days30 => Zendalin.Core.I18n.L.T("30 天"),
            HistoryRetentionPeriod.Days7 => Zendalin.Core.I18n.L.T("7 天"),
            HistoryRetentionPeriod.Off => Zendalin.Core.I18n.L.Tc("关闭", "开关"),
            _ => Zendalin.Core.I18n.L.T("永久"),
        };

    /// <summary>
    /// Only Days30 and Days7 yield a cutoff. Forever and Off both return null, which Prune treats
    /// as keeping every row.
    /// </summary>
    public static DateTimeOffset? Cutoff(HistoryRetentionPeriod p, DateTimeOffset now) =>
        p switch
        {
            HistoryRetentionPeriod.Days30 => now.AddDays(-30),
            HistoryRetentionPeriod.Days7 => now.AddDays(-7),
            _ => null,
        };

    public static string ToPersisted(HistoryRetentionPeriod p) =>
        p switch
        {
            HistoryRetentionPeriod.Days30 => "days30",
            HistoryRetentionPeriod.Days7 => "days7",
            HistoryRetentionPeriod.Off => "off",
            _ => "forever",
        };

    /// <summary>
    /// Null or unknown text reads as Forever. Each value written by ToPersisted parses back to
    /// itself.
    /// </summary>
    public static HistoryRetentionPeriod Parse(string? raw) =>
        raw switch
        {
            "days30" => HistoryRetentionPeriod.Days30,
            "days7" => HistoryRetentionPeriod.Days7,
            "off" => HistoryRetentionPeriod.Off,
            _ => HistoryRetentionPeriod.Forever,
        };
}

/// <summary>
/// Owns the app-private folder of audio bytes a history row can replay.
///
/// The persisted form is the BARE file NAME, never an absolute path; and a name must
/// pass <see cref="IsSafeName"/> before it is ever joined with the root, so a crafted
/// row cannot reach outside it.
/// </summary>
public sealed class HistoryRecordingFolder(string root)
{
    public string Root => root;

    /// <summary>Writes bytes and returns the persisted BARE file name, or null on failure.</summary>
    public string? Save(byte[] bytes, bool isOpus)
    {
        // The bytes are written under a .tmp name and then moved, so the final name never points
        // at a partly written file. The .tmp name fails IsSafeName, so PathFor never returns it,
        // and DeleteOrphans removes leftovers once they pass the grace period.
        try
        {
            Directory.CreateDirectory(Root);
            var name = $"rec-{Guid.NewGuid():N}{(isOpus ? ".opus" : ".wav")}";
            var tmp = Path.Combine(Root, name + ".tmp");
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, Path.Combine(Root, name), overwrite: true);
            return name;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string? PathFor(string fileName)
    {
        // The name is checked before it is joined with Root. A missing file also yields null.
        if (!IsSafeName(fileName))
        {
            return null;
        }
        var path = Path.Combine(Root, fileName);
        return File.Exists(path) ? path : null;
    }

    public void Delete(string fileName)
    {
        // Unsafe or missing names make this a no-op. Delete errors are ignored.
        var path = PathFor(fileName);
        if (path == null)
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Wipes every file; the caller owns clearing the rows.</summary>
    public void DeleteAll()
    {
        try
        {
            if (Directory.Exists(Root))
            {
                // Removes the folder itself. Save recreates it on the next write.
                Directory.Delete(Root, recursive: true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Deletes files that are not in <paramref name="referenced"/> and are older than
    /// <paramref name="grace"/>, returning the names removed. The grace window protects a blob
    /// that was just saved but whose row has not been stored yet.
    /// </summary>
    public IReadOnlyList<string> DeleteOrphans(IReadOnlySet<string> referenced, DateTimeOffset now, TimeSpan grace)
    {
        var removed = new List<string>();
        try
        {
            if (!Directory.Exists(Root))
            {
                return removed;
            }
            // Ordinal order makes the removed list deterministic.
            foreach (var path in Directory.EnumerateFiles(Root).Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(path);
                // Hidden files are left alone.
                if (name.StartsWith('.'))
                {
                    continue;
                }
                if (referenced.Contains(name))
                {
                    continue;
                }
                // Age uses the last write time in UTC. A file exactly as old as grace is kept.
                var age = now - new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                if (age <= grace)
                {
                    continue;
                }
                try
                {
                    File.Delete(path);
                    removed.Add(name);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
        return removed;
    }

    /// <summary>
    /// Accepts only names that start with rec-, end in .wav or .opus, and contain no separator,
    /// colon or "..". This keeps the joined path directly under Root.
    /// </summary>
    public static bool IsSafeName(string name) =>
        !string.IsNullOrEmpty(name)
        && name.StartsWith("rec-", StringComparison.Ordinal)
        && (name.EndsWith(".opus", StringComparison.Ordinal) || name.EndsWith(".wav", StringComparison.Ordinal))
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && !name.Contains("..", StringComparison.Ordinal);
}
