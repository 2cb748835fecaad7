/*
 * Keeps interaction history as one JSON array in a file. Most changes load the whole list under
 * one lock, transform it, write it to a temporary file and move that over the original. Each save
 * also records the byte offset and length of every array element and publishes them as an
 * in-memory page index plus a sidecar file, so page reads can seek to and deserialize only one
 * page's rows. Mutators share LoadItems and SaveItems and stop early when the file could not be
 * read. After a successful save, recordings no longer referenced are deleted outside the lock and
 * Changed is raised.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zendalin.Core.Audio;
using Zendalin.Core.Pages;

namespace Zendalin.Core.History;

/// <summary>
/// 默认 <see cref="IHistoryStore"/>：history.json + 行偏移索引 + 按页读。
/// </summary>
public sealed class JsonFileHistoryStore : IHistoryStore
{
    /// <summary>
    /// Shared by every read and write of history.json. Enums are written as camelCase strings, and
    /// numeric enum values are still accepted on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// Grace period handed to the recording folder together with now when orphan recordings are
    /// swept.
    /// </summary>
    public static readonly TimeSpan OrphanGrace = TimeSpan.FromHours(1);

    /// <summary>
    /// 本地行的字段为空才用远端值补上，绝不覆盖本机已有值。
    /// </summary>
    internal static string? EnrichField(string? local, string? remote) =>
        string.IsNullOrWhiteSpace(local) && !string.IsNullOrWhiteSpace(remote) ? remote : local;

    /// <summary>
    /// Guards history.json, its temporary file, the sidecar and _index. LoadItems, SaveItems and
    /// CommitIndex all rely on the caller holding it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _path;
    private readonly Func<HistoryRetentionPeriod> _retention;
    private readonly HistoryRecordingFolder _recordings;
    /// <summary>
    /// Volatile so LastError can be read without taking _gate. LoadItems and SaveItems set it on
    /// failure, and a successful save resets it to null.
    /// </summary>
    private volatile string? _lastError;
    /// <summary>
    /// Cached page index for the current file. It is set to null when it is proven stale, and the
    /// next page read then rebuilds it.
    /// </summary>
    private HistoryPageIndex? _index;
    /// <summary>
    /// Backing delegate for Changed. Mutators raise it after leaving _gate, so handlers can call
    /// back into the store without running inside the lock.
    /// </summary>
    private event Action? _changed;

    public JsonFileHistoryStore(
        string? path = null,
        string? recordingsDirectory = null,
        Func<HistoryRetentionPeriod>? retention = null)
    {
        // Without an explicit path, the file defaults to a Zendalin folder under the user's local
        // application data.
        _path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "history.json");
        // Without an explicit folder, recordings go in a "recordings" directory next to the
        // history file. A path with no directory part falls back to ".".
        var recordingsRoot = recordingsDirectory
            ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_path) ?? ".", "recordings");
        _recordings = new HistoryRecordingFolder(recordingsRoot);
        // Kept as a delegate and called on every Retention read, so a changed setting takes effect
        // without rebuilding the store.
        _retention = retention ?? (() => HistoryRetentionPeriod.Forever);
    }

    /// <summary>行偏移索引旁车。</summary>
    private string PageIndexPath => _path + ".page-index.json";

    public string Path => _path;

    public HistoryRecordingFolder Recordings => _recordings;

    public HistoryRetentionPeriod Retention => _retention();

    public event Action? Changed
    {
        add => _changed += value;
        remove => _changed -= value;
    }

    public string? LastError => _lastError;

    public DateTimeOffset? LastSaveAt { get; private set; }

    public int LastSavedCount { get; private set; }

    public IReadOnlyList<InteractionLog> Load()
    {
        lock (_gate)
        {
            // Returns whatever LoadItems produced. A read failure shows up only as an empty list
            // plus LastError.
            return LoadItems().Items;
        }
    }

    /// <summary>
    /// Runs the blocking page read on the thread pool. A token that is already cancelled cancels
    /// the task before it starts.
    /// </summary>
    public Task<HistoryPageSlice> ReadPageAsync(
        HistoryFilter filter = HistoryFilter.All,
        HistoryCursor? before = null,
        int limit = 50,
        CancellationToken ct = default) => Task.Run(() => ReadPage(filter, before, limit, ct), ct);

    /// <summary>
    /// Keyset paging, newest first, ordered by (CreatedAt, Id). For example, before = (1000, 7)
    /// keeps rows (1000, 5) and (999, 9) but drops (1000, 7) and (1000, 8). The Ask filter keeps
    /// non-translation rows whose kind is SpeechQuestion or the enum value one above it.
    /// </summary>
    private HistoryPageSlice ReadPage(HistoryFilter filter, HistoryCursor? before, int limit, CancellationToken ct)
    {
        // int.MaxValue is rejected because the query takes limit + 1 rows to detect more pages,
        // and that sum would overflow.
        if (limit < 1 || limit == int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        lock (_gate)
        {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(_path))
            {
                return new HistoryPageSlice([], false);
            }
            var info = new FileInfo(_path);

            // The stream stays open for the whole method, so the index build and every row read
            // use the same open handle.
            using var stream = new FileStream(
                _path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var index = _index;
            if (index is null || !index.Matches(info))
            {
                // 内存索引不可信时先试旁车，旁车也不匹配再全扫重建并落盘。
                try
                {
                    // The sidecar is written and read without Options, so the two calls must stay
                    // matched.
                    index = File.Exists(PageIndexPath)
                        ? JsonSerializer.Deserialize<HistoryPageIndex>(File.ReadAllText(PageIndexPath))
                        : null;
                }
                catch
                {
                    index = null;
                }
                if (index is null || !index.Matches(info))
                {
                    // Full scan of the open stream that records offsets, stamped with the file's
                    // last-write ticks. It is then cached and written to the sidecar.
                    index = HistoryPageIndex.Build(stream, info.LastWriteTimeUtc.Ticks, Options, ct);
                    CommitIndex(index);
                }
                _index = index;
            }

            // 只解析页内行：先在索引行上过滤、按时间倒序取 limit + 1 条判断是否还有更多。
            var candidates = index.Rows
                .Where(row => filter switch
                {
                    HistoryFilter.Dictate => row.Kind == InteractionKind.Dictation || row.IsTranslation,
                    HistoryFilter.Ask => !row.IsTranslation && row.Kind - InteractionKind.SpeechQuestion is 0 or 1,
                    _ => true,
                })
                .Where(row => before is null
                    || row.CreatedAt < before.CreatedAt
                    || row.CreatedAt == before.CreatedAt && row.Id < before.Id)
                .OrderByDescending(row => row.CreatedAt)
                .ThenByDescending(row => row.Id)
                .Take(limit + 1)
                .ToList();

            // Capacity is capped at limit, since only limit rows are deserialized. The extra
            // candidate only signals that more pages exist.
            var items = new List<InteractionLog>(Math.Min(limit, candidates.Count));
            foreach (var row in candidates.Take(limit))
            {
                ct.ThrowIfCancellationRequested();
                // Seeks to the row's recorded byte offset and reads exactly its length. A
                // truncated file makes ReadExactly throw rather than return a partial row.
                stream.Position = row.Offset;
                var bytes = new byte[row.Length];
                stream.ReadExactly(bytes);
                var item = HistoryLogList.MigrateTimestamp(
                    JsonSerializer.Deserialize<InteractionLog>(bytes, Options) ?? throw new JsonException());
                // 身份校验以磁盘行为准：不一致说明索引已失效，丢弃索引让下次重建。
                if (item.Id != row.Id
                    || item.CreatedAt != row.CreatedAt
                    || item.Kind != row.Kind
                    || item.IsTranslation != row.IsTranslation)
                {
                    _index = null;
                    try { File.Delete(PageIndexPath); } catch { }
                    throw new JsonException("Invalid history index");
                }
                items.Add(item);
            }

            // For example, limit 50 with 51 candidates returns 50 items and HasMore true. With 50
            // or fewer candidates, HasMore is false.
            return new HistoryPageSlice(items, candidates.Count > limit);
        }
    }

    /// <summary>
    /// Publishes the index in memory first, so the current process benefits even if the sidecar
    /// write fails.
    /// </summary>
    private void CommitIndex(HistoryPageIndex index)
    {
        _index = index;
        // 旁车是重启快路的加速；落盘原子（tmp+move），失败不影响正确性。
        try
        {
            var sidecar = PageIndexPath + ".tmp";
            // Writing to a .tmp file and then moving it over the old sidecar means readers never
            // see a half-written sidecar.
            File.WriteAllText(sidecar, JsonSerializer.Serialize(index));
            File.Move(sidecar, PageIndexPath, overwrite: true);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// 按本地日期流式汇总成功项的计费字数，按日期升序返回。
    /// </summary>
    public async Task<IReadOnlyList<Profile.DailyUsageBucket>> ReadDailyUsageAsync(CancellationToken ct = default)
    {
        // Keys are "yyyy-MM-dd" strings. This fixed-width, zero-padded form makes ordinal ordering
        // the same as chronological ordering.
        var buckets = new Dictionary<string, int>(StringComparer.Ordinal);
        await foreach (var item in StreamAllAsync(ct).ConfigureAwait(false))
        {
            if (item.IsFailed)
            {
                continue;
            }

            // Each item's Unix-millisecond timestamp is converted to the machine's local time zone
            // before it is bucketed. Two successful items on the same local day add their quota
            // characters into one bucket, and failed items contribute nothing.
            var day = DateTimeOffset.FromUnixTimeMilliseconds(item.CreatedAt)
                .ToLocalTime()
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            buckets[day] = buckets.GetValueOrDefault(day) + HistoryPageState.QuotaChars(HistoryPageState.BestText(item));
        }

        return buckets
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new Profile.DailyUsageBucket(pair.Key, pair.Value))
            .ToList();
    }

    /// <summary>
    /// The lock covers only the existence check and opening the file. Deserialization runs outside
    /// _gate, so a long scan does not block saves.
    /// </summary>
    private async IAsyncEnumerable<InteractionLog> StreamAllAsync([EnumeratorCancellation] CancellationToken ct)
    {
        FileStream? stream;
        lock (_gate)
        {
            if (!File.Exists(_path))
            {
                yield break;
            }
            // FileShare.ReadWrite | Delete 允许后台 save 在读流期间原子替换文件。
            stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 16 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }

        await using (stream.ConfigureAwait(false))
        {
            // Deserializes array elements one at a time as the stream is read, instead of loading
            // the whole file like LoadItems. Null elements are skipped.
            await foreach (var item in JsonSerializer
                .DeserializeAsyncEnumerable<InteractionLog>(stream, Options, ct)
                .ConfigureAwait(false))
            {
                if (item is not null)
                {
                    yield return HistoryLogList.MigrateTimestamp(item);
                }
            }
        }
    }

    /// <summary>
    /// 批量落盘：写 tmp → 原子 move。
    /// </summary>
    public void Save(IReadOnlyList<InteractionLog> items)
    {
        lock (_gate)
        {
            // The list is written exactly as given, and Changed is raised after the lock whether
            // or not SaveItems succeeded.
            SaveItems(items);
        }
        _changed?.Invoke();
    }

    public void Append(
        InteractionKind kind,
        string inputText,
        string outputText,
        long createdAt,
        string? taskLabel = null,
        string? sourceVerb = null,
        string? requestId = null,
        string status = "ok")
    {
        // Plain entries carry no recording, so the audio file name is null.
        Append(kind, inputText, outputText, createdAt, taskLabel, sourceVerb, requestId, status, null);
    }

    public void AppendRecorded(
        InteractionKind kind,
        string outputText,
        long createdAt,
        string status,
        string? requestId,
        byte[]? wav,
        string? inputText = null,
        string? taskLabel = null,
        string? sourceVerb = null)
    {
        // Nothing is recorded when history is off or the output text is blank. In that case the
        // WAV is never converted or written.
        if (Retention == HistoryRetentionPeriod.Off || string.IsNullOrWhiteSpace(outputText))
        {
            return;
        }

        string? audioFileName = null;
        if (wav is { Length: > 0 })
        {
            // The WAV goes through AudioUploadPart.FromWav, and the recording folder is told
            // whether the result's content type is "audio/opus".
            var part = AudioUploadPart.FromWav(wav);
            audioFileName = Recordings.Save(part.Bytes, part.ContentType == "audio/opus");
        }
        Append(kind, inputText, outputText, createdAt, taskLabel, sourceVerb, requestId, status, audioFileName);
    }

    /// <summary>
    /// 把指定 id 的项原位改为成功（id 不变），写入新文本与 requestId；找不到该项或落盘失败返回 false。
    /// </summary>
    public bool MarkRetrySucceeded(int id, string? text, string? requestId)
    {
        lock (_gate)
        {
            // Changes only what was read successfully, so an unreadable file is never replaced by
            // a rewritten list.
            var (items, loaded) = LoadItems();
            if (!loaded || items.All(item => item.Id != id))
            {
                return false;
            }

            var updated = new List<InteractionLog>();
            // The id and position stay the same. OutputText takes the new text even if it is null,
            // and the old RequestId is kept when none is supplied. This method raises no Changed
            // event.
            updated.AddRange(items.Select(item => item.Id == id
                ? item with { OutputText = text, Status = "ok", RequestId = requestId ?? item.RequestId }
                : item));
            return SaveItems(updated);
        }
    }

    /// <summary>
    /// 按 id 删一条历史项。返回被删项（调用方可读 AudioFileName），未匹配或落盘失败返回 null。
    /// </summary>
    public InteractionLog? Delete(int id)
    {
        InteractionLog? removed;
        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            // The lookup happens before the loaded check. An unread file yields an empty list, so
            // removed is null as well.
            removed = items.FirstOrDefault(item => item.Id == id);
            if (!loaded || removed is null)
            {
                return null;
            }

            var updated = new List<InteractionLog>();
            updated.AddRange(items.Where(item => item.Id != id));
            if (!SaveItems(updated))
            {
                return null;
            }
        }
        // The entry's recording is deleted only after the history rewrite succeeded and the lock
        // was released.
        Recordings.Delete(removed.AudioFileName);
        _changed?.Invoke();
        return removed;
    }

    public void Clear()
    {
        lock (_gate)
        {
            // A failure to delete either file is swallowed. The recordings are still wiped and
            // Changed is still raised.
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
                // The cached index must not outlive the file it describes.
                _index = null;
                if (File.Exists(PageIndexPath))
                {
                    File.Delete(PageIndexPath);
                }
            }
            catch (Exception)
            {
            }
            Recordings.DeleteAll();
        }
        _changed?.Invoke();
    }

    public void PruneToRetention(DateTimeOffset now)
    {
        IReadOnlyList<string> removed;
        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            if (!loaded)
            {
                return;
            }

            // Pruning uses the current retention cutoff relative to the caller's now.
            var pruned = HistoryLogList.Prune(items, Cutoff(now));
            // If nothing was pruned, the method skips both the write and the Changed event.
            if (pruned.Count == items.Count || !SaveItems(pruned))
            {
                return;
            }
            // Computed against the pre-prune list, so only recordings that belonged to dropped
            // rows are removed.
            removed = Orphans(items, pruned);
        }
        foreach (var fileName in removed)
        {
            Recordings.Delete(fileName);
        }
        _changed?.Invoke();
    }

    public IReadOnlyList<string> CleanOrphanRecordingsIfLoadedCleanly(DateTimeOffset now)
    {
        // Stale export folders are cleared before the lock is taken. This does not depend on
        // history being readable.
        foreach (var directory in HistoryRecordingExport.StaleExportDirectories(HistoryRecordingExport.ExportRoot(), now))
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception)
            {
                // 清理过期导出是 best-effort。
            }
        }

        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            // Only a clean read may define the referenced set. An unread file would give an empty
            // set and make every recording look orphaned.
            if (!loaded)
            {
                return [];
            }

            var referenced = items
                .Select(item => item.AudioFileName)
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            // Returns the names the recording folder reports as deleted, passing now and
            // OrphanGrace through.
            return Recordings.DeleteOrphans(referenced, now, OrphanGrace);
        }
    }

    public string? RecordingPath(string fileName) => Recordings.PathFor(fileName);

    /// <summary>
    /// 用远端同 requestId 的行补齐本地非失败项的空字段（输入、动词、任务标签）。
    /// </summary>
    public void EnrichSyncedMetadata(IReadOnlyList<ServerInteractionLog> logs)
    {
        // Only history rows with a non-blank client request id count. When the same id appears
        // more than once, the first occurrence wins.
        var remote = logs
            .Where(static log => log.HistoryEntry == true && !string.IsNullOrWhiteSpace(log.ClientRequestId))
            .GroupBy(static log => log.ClientRequestId!)
            .ToDictionary(static group => group.Key, static group => group.First());
        if (remote.Count == 0)
        {
            return;
        }

        bool changed;
        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            if (!loaded)
            {
                return;
            }

            var updated = items.Select(item =>
            {
                // Failed local rows, rows without a request id, and rows with no matching remote
                // row pass through unchanged.
                if (item.IsFailed || item.RequestId is not { } requestId || !remote.TryGetValue(requestId, out var server))
                {
                    return item;
                }

                // For example, a local InputText of "" with a remote value of "hi" becomes "hi". A
                // local value of "a" stays "a" even if the remote value is "b".
                return item with
                {
                    InputText = EnrichField(item.InputText, server.InputText),
                    SourceVerb = EnrichField(item.SourceVerb, server.SourceVerb),
                    TaskLabel = EnrichField(item.TaskLabel, server.TaskLabel),
                };
            }).ToList();
            // If nothing was filled in, the sequence compare short-circuits the save, and no
            // Changed event is raised.
            changed = !updated.SequenceEqual(items) && SaveItems(updated);
        }
        if (changed)
        {
            _changed?.Invoke();
        }
    }

    /// <summary>
    /// 把远端同步行追加到本地历史（id 接在本地最大 id 之后），按时间倒序截顶并按保留期修剪。
    /// </summary>
    public void AppendSynced(IReadOnlyList<ServerInteractionLog> logs, string? ownDeviceId)
    {
        if (logs.Count == 0)
        {
            return;
        }
        IReadOnlyList<string> removed;
        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            if (!loaded)
            {
                return;
            }
            // New ids continue after the largest existing id. For example, local ids 3 and 7 give
            // synced rows ids 8, 9 and so on, and an empty history starts at 1.
            var start = items.Count == 0 ? 1 : items.Max(item => item.Id) + 1;
            var merged = new List<InteractionLog>(items);
            foreach (var entry in logs)
            {
                // Entries whose kind does not normalize, or whose output is blank, are skipped
                // without using an id.
                if (HistorySyncMerge.NormalizedKind(entry.Kind) is not { } normalizedKind
                    || string.IsNullOrWhiteSpace(entry.OutputText))
                {
                    continue;
                }
                // A normalized "dictate" maps to Dictation, and every other accepted kind maps to
                // SpeechQuestion. Synced rows are always stored with status "ok".
                merged.Add(new InteractionLog(
                    start++,
                    normalizedKind == "dictate" ? InteractionKind.Dictation : InteractionKind.SpeechQuestion,
                    entry.InputText,
                    entry.OutputText,
                    (long)entry.CreatedAtMs,
                    entry.TaskLabel,
                    null,
                    entry.SourceVerb,
                    entry.ClientRequestId,
                    "ok",
                    null,
                    HistorySyncMerge.SourceLabel(entry.Platform, entry.DeviceId, ownDeviceId),
                    true));
            }
            // The merged list is sorted newest first, then capped by HistoryLogList, then pruned
            // against the retention cutoff at the current UTC time.
            var capped = HistoryLogList.CapAtMaxItemsProtectingLocalRows(merged.OrderByDescending(history => history.CreatedAt).ToList());
            capped = HistoryLogList.Prune(capped, Cutoff(DateTimeOffset.UtcNow));
            if (!SaveItems(capped))
            {
                return;
            }
            // Pruning and capping can drop older local rows, so their recordings are collected for
            // deletion.
            removed = Orphans(items, capped);
        }
        foreach (var fileName in removed)
        {
            Recordings.Delete(fileName);
        }
        _changed?.Invoke();
    }

    /// <summary>删除清空时间点及之前、按同步账本应移除的历史行。</summary>
    public void RemoveEntriesAtOrBefore(long clearedAtMs, HistorySyncLedger? ledger = null)
    {
        var clearedAt = DateTimeOffset.FromUnixTimeMilliseconds(clearedAtMs);
        // Without a ledger, the empty ledger is passed to HistorySyncMerge.ShouldRemoveForClear,
        // which decides row by row what to remove.
        var effectiveLedger = ledger ?? HistorySyncLedger.Empty;
        IReadOnlyList<string> removed;
        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            if (!loaded)
            {
                return;
            }

            var kept = items.Where(history => !HistorySyncMerge.ShouldRemoveForClear(
                HistorySyncLocalEntry.From(history), clearedAt, effectiveLedger)).ToList();
            // When no row qualifies, the method leaves the file untouched and raises no event.
            if (kept.Count == items.Count)
            {
                return;
            }
            if (!SaveItems(kept))
            {
                return;
            }
            removed = Orphans(items, kept);
        }
        foreach (var fileName in removed)
        {
            Recordings.Delete(fileName);
        }
        _changed?.Invoke();
    }

    /// <summary>
    /// 按端侧 requestId 撤掉一批历史行。
    /// </summary>
    public void RemoveByRequestIds(IReadOnlySet<string> requestIds)
    {
        if (requestIds.Count == 0)
        {
            return;
        }
        IReadOnlyList<string> removed;
        lock (_gate)
        {
            var (items, loaded) = LoadItems();
            if (!loaded)
            {
                return;
            }

            // Rows without a request id are always kept. Matching follows the comparer of the set
            // the caller supplied.
            var updated = items.Where(history => history.RequestId is not { } requestId || !requestIds.Contains(requestId)).ToList();
            if (updated.Count == items.Count)
            {
                return;
            }
            if (!SaveItems(updated))
            {
                return;
            }
            removed = Orphans(items, updated);
        }
        foreach (var fileName in removed)
        {
            Recordings.Delete(fileName);
        }
        _changed?.Invoke();
    }

    private void Append(
        InteractionKind kind,
        string inputText,
        string outputText,
        long createdAt,
        string? taskLabel,
        string? sourceVerb,
        string? requestId,
        string status,
        string? audioFileName)
    {
        // Retention is checked before the lock. When history is off, a recording already written
        // for this entry is deleted instead of stored.
        if (Retention == HistoryRetentionPeriod.Off)
        {
            Recordings.Delete(audioFileName);
            return;
        }

        IReadOnlyList<string> removed = [];
        lock (_gate)
        {
            var (current, loaded) = LoadItems();
            if (!loaded)
            {
                return;
            }
            // The entry is appended, the list is capped by HistoryLogList, and the result is
            // pruned with the cutoff computed from the new entry's own createdAt rather than the
            // clock.
            var updated = HistoryLogList.CapAtMaxItemsProtectingLocalRows(
                HistoryLogList.Append(current, kind, inputText, outputText, createdAt, taskLabel, sourceVerb, requestId, status, audioFileName));
            updated = HistoryLogList.Prune(updated, Cutoff(DateTimeOffset.FromUnixTimeMilliseconds(createdAt)));
            // On a failed save, removed stays empty so no recordings are touched, but Changed is
            // still raised below.
            if (SaveItems(updated))
            {
                removed = Orphans(current, updated);
            }
        }
        foreach (var fileName in removed)
        {
            Recordings.Delete(fileName);
        }
        _changed?.Invoke();
    }

    /// <summary>
    /// Converts the retention cutoff to Unix milliseconds. A null from HistoryRetention.Cutoff
    /// passes through as null.
    /// </summary>
    private long? Cutoff(DateTimeOffset now) => HistoryRetention.Cutoff(Retention, now)?.ToUnixTimeMilliseconds();

    /// <summary>必须在 _gate 内调用。返回项与是否读取成功（文件不存在也算成功）。</summary>
    private (IReadOnlyList<InteractionLog> Items, bool Loaded) LoadItems()
    {
        try
        {
            if (!File.Exists(_path))
            {
                // A missing file counts as a successful empty read, so the first append can create
                // it.
                return (Array.Empty<InteractionLog>(), true);
            }
            var text = File.ReadAllText(_path);
            var items = JsonSerializer.Deserialize<List<InteractionLog>>(text, Options);
            // A file whose JSON deserializes to null is reported as not loaded, which stops every
            // mutator from overwriting it.
            return items is null
                ? (Array.Empty<InteractionLog>(), false)
                : (HistoryLogList.Normalize(items), true);
        }
        catch (Exception ex)
        {
            _lastError = $"读取失败 {ex.GetType().Name}: {ex.Message}";
            return (Array.Empty<InteractionLog>(), false);
        }
    }

    /// <summary>必须在 _gate 内调用。返回是否落盘成功。</summary>
    private bool SaveItems(IReadOnlyList<InteractionLog> items)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // 写 tmp 的同时记下每行的偏移，供页读索引使用。
            var path = _path + ".tmp";
            IReadOnlyList<HistoryPageIndexRow> rows;
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // WriteRows writes the array and returns each row's byte offset and length in the
                // bytes it just produced.
                rows = HistoryPageIndex.WriteRows(stream, items, Options);
            }
            // Until this move, readers still see the previous complete file. If the write fails,
            // the old history.json is left in place.
            File.Move(path, _path, overwrite: true);
            // history.json 原子替换后才发布索引。
            var info = new FileInfo(_path);
            // The index is stamped with the length and last-write ticks of the file just moved
            // into place. Page reads compare these against the live file.
            CommitIndex(new HistoryPageIndex(info.Length, info.LastWriteTimeUtc.Ticks, rows, 2));
            _lastError = null;
            // Records the local wall-clock time of the last successful save, along with the number
            // of rows written.
            LastSaveAt = DateTimeOffset.Now;
            LastSavedCount = items.Count;
            return true;
        }
        catch (Exception ex)
        {
            _lastError = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Lists recording names that were referenced before but are not referenced now, using ordinal
    /// comparison. For example, previous {a, b} and current {b} give [a].
    /// </summary>
    private static IReadOnlyList<string> Orphans(IReadOnlyList<InteractionLog> previous, IReadOnlyList<InteractionLog> current)
    {
        var kept = current
            .Select(static item => item.AudioFileName)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        List<string> removed = [];
        removed.AddRange(previous
            .Select(static item => item.AudioFileName)
            .OfType<string>()
            .Where(name => !kept.Contains(name)));
        return removed;
    }
}
