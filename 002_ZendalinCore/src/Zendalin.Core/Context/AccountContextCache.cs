using System.Text.Json;
using Zendalin.Core.Preferences;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;

namespace Zendalin.Core.Context;

/// <summary>A generic per-user, per-account snapshot cache with conditional refresh and persistence.</summary>
/// <remarks>The current account is rechecked under the lock before storing and again inside the preference update. Account changes clear in-flight state and discard stale results. An unchanged snapshot revision, or a normal refresh observed within <c>UserDataSync.UsedMinInterval</c>, does not perform a network read. A forced refresh skips that freshness check. If the cache has a newer requested revision after a refresh completes, it performs another refresh using that latest revision. Completion events are raised after the Preferences.Update call has returned.</remarks>
public sealed partial class AccountContextCache : IDisposable
{
    /// <summary>
    /// Persisted snapshots live under this key; changing it stops restoring caches saved under the
    /// old key.
    /// </summary>
    public const string CacheKey = "zendalin.windows.context.cache";

    private readonly object gate = new();
    private readonly IPreferenceStore prefs;
    private readonly Func<string?> account;
    private readonly Func<UserDataKind, CancellationToken, Task<string>> fetch;
    private readonly Func<DateTimeOffset> now;
    private readonly CancellationTokenSource disposal = new();
    private Persisted? persisted;
    private string? activeAccount;
    private long generation;
    private bool disposed;
    private Action<UserDataKind>? changed;

    private readonly Dictionary<UserDataKind, Entry> entries = [];
    private readonly Dictionary<UserDataKind, Flight> flights = [];
    private readonly Dictionary<UserDataKind, long?> wantedRevisions = [];
    private readonly Dictionary<UserDataKind, long> mutations = [];
    private readonly Dictionary<UserDataKind, Exception> errors = [];

    /// <summary>JSON cache backed by the central preference store.</summary>
    /// <param name="prefs">Centralized preference store persisting the cache.</param>
    /// <param name="account">Returns the normalized current account, or null.</param>
    /// <param name="fetch">Reads a kind's JSON body for the current account.</param>
    /// <param name="now">Optional clock (defaults to UTC now).</param>
    public AccountContextCache(IPreferenceStore prefs, Func<string?> account, Func<UserDataKind, CancellationToken, Task<string>> fetch, Func<DateTimeOffset>? now = null)
    {
        this.prefs = prefs;
        this.account = account;
        this.fetch = fetch;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // A missing or undecodable stored value leaves persisted null, so nothing is restored.
        try { persisted = JsonSerializer.Deserialize<Persisted>(prefs.Load().String(CacheKey, "")); } catch (JsonException) { }
    }

    /// <summary>Raised on the thread that completed the write, after the change is committed.</summary>
    public event Action<UserDataKind>? Changed
    {
        // Retries the CompareExchange until no other thread swapped the delegate in between, so
        // concurrent subscriptions are not lost.
        add { var handler = changed; Action<UserDataKind>? updated; do { updated = handler; handler = System.Threading.Interlocked.CompareExchange(ref changed, updated + value, updated); } while (handler != updated); }
        remove { var handler = changed; Action<UserDataKind>? updated; do { updated = handler; handler = System.Threading.Interlocked.CompareExchange(ref changed, updated - value, updated); } while (handler != updated); }
    }

    /// <summary>Clears an abandoned or restored account.</summary>
    public void Reset()
    {
        lock (gate)
        {
            // Bumping generation makes in-flight fetches discard their results. The persisted
            // snapshot is kept, so the next touch by the same account restores it.
            generation++;
            activeAccount = null;
            entries.Clear();
            flights.Clear();
            wantedRevisions.Clear();
            mutations.Clear();
            errors.Clear();
        }
    }

    /// <summary>Advances the lifecycle generation and cancels in-flight refreshes.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            generation++;
        }

        // Cancellation faults pending fetches, and because disposed is already set, their results
        // and errors are dropped.
        disposal.Cancel();
    }

    /// <summary>
    /// Refreshes the kind when an account is signed in, unless the stored entry already matches the
    /// requested revision or is still fresh. Returns true when the stored entry matches the latest requested revision.
    /// </summary>
    public async Task<bool> RefreshAsync(UserDataKind kind, long? revision = null, bool force = false)
    {
        // Repeats while a newer revision was requested during the flight; force applies only to
        // the first pass.
        while (true)
        {
            string fetchAccount;
            long fetchGeneration;
            long? fetchRevision;
            Task<bool> completion;

            lock (gate)
            {
                // SyncAccount may wipe all in-memory state here if the account changed.
                if (disposed || SyncAccount() is not { } current)
                    return false;

                fetchAccount = current;
                fetchGeneration = generation;
                if (revision is { } requested)
                {
                    var currentRevision = wantedRevisions.GetValueOrDefault(kind);
                    // The wanted revision only rises. Requesting 3 after 5 keeps 5, and a null
                    // request leaves it unchanged.
                    wantedRevisions[kind] = Math.Max(requested, currentRevision ?? requested);
                }
                fetchRevision = wantedRevisions.GetValueOrDefault(kind);

                // Flights and freshness cannot cross a user or restore-snapshot boundary. A replacement
                // fetch after the await checks generation/account before storing.
                if (flights.TryGetValue(kind, out var flight))
                    completion = flight.Task;
                else
                {
                    // With a revision, a matching entry is enough. Without one, the entry must be
                    // no older than UsedMinInterval and not stamped in the future. Restored
                    // entries carry MinValue, so they always refetch.
                    if (!force && entries.TryGetValue(kind, out var existing)
                        && existing.Revision == fetchRevision
                        && (fetchRevision is not null
                            || now() >= existing.At && now() - existing.At < UserDataSync.UsedMinInterval))
                    {
                        return true;
                    }

                    // The id lets FetchAsync's finally remove only the flight it registered.
                    var id = Guid.NewGuid();
                    // Capture the epoch observed when a flight starts. A later mutation advances it and
                    // makes an older conditional response stale even when the account is unchanged.
                    var mutation = mutations.GetValueOrDefault(kind);
                    var flightAccount = fetchAccount;
                    var flightGeneration = fetchGeneration;
                    var flightRevision = fetchRevision;
                    // Task.Run makes FetchAsync wait on the gate until this lock is released, so
                    // the flight below is registered before any finally can remove it.
                    completion = Task.Run(() => FetchAsync(kind, flightAccount, flightGeneration, mutation, flightRevision, id));
                    flights[kind] = new Flight(id, completion);
                }
            }

            // A false from a flight shared with another caller also ends this call with false.
            if (!await completion.ConfigureAwait(false))
                return false;

            lock (gate)
            {
                // Re-resolving here turns an account change during the await into a generation
                // mismatch.
                SyncAccount();
                if (disposed || fetchGeneration != generation)
                    return false;
                var storedRevision = entries.GetValueOrDefault(kind)?.Revision;
                // If another request raised the wanted revision during the flight, the loop
                // fetches again.
                if (storedRevision == wantedRevisions.GetValueOrDefault(kind))
                    return true;
            }

            force = false;
        }
    }

    /// <summary>Reads a contract object, returning null when nothing is stored, the stored JSON cannot be decoded, or required fields are missing.</summary>
    public T? Read<T>(UserDataKind kind) where T : class
    {
        lock (gate)
        {
            // With no signed-in account, nothing is read, even if entries would match.
            if (SyncAccount() is null || !entries.TryGetValue(kind, out var entry)) return null;
            try
            {
                var value = JsonSerializer.Deserialize<T>(entry.Json);
                // Each known contract type is rejected when required members are null, so callers
                // never see partial objects.
                if (value is DictionaryContextData dictionary && (dictionary.Entries is null || dictionary.Sources is null || dictionary.Entries.Any(static entry => entry is null)))
                    return null;
                if (value is PhraseList phrases && (phrases.Phrases is null || phrases.Phrases.Any(static phrase => phrase is null || phrase.Id is null || phrase.Name is null || phrase.Body is null)))
                    return null;
                if (value is KnowledgeItem[] knowledge && knowledge.Any(static item => item is null || item.Id is null || item.Title is null))
                    return null;
                return value;
            }
            catch (JsonException) { return null; }
        }
    }

    public Exception? LastError(UserDataKind kind)
    {
        lock (gate)
        {
            SyncAccount();
            return errors.GetValueOrDefault(kind);
        }
    }

    /// <summary>Persists a store result (including a successful empty list).</summary>
    public void Store<T>(UserDataKind kind, T value)
    {
        lock (gate)
        {
            if (disposed || SyncAccount() is not { } owner) return;
            // Bumping the mutation epoch makes any flight started before this write discard its
            // response, so an older server read cannot overwrite it.
            mutations[kind] = mutations.GetValueOrDefault(kind) + 1;
            // Revision is null, so a later revisioned refresh will still fetch; an unrevisioned
            // one within UsedMinInterval will not.
            entries[kind] = new Entry(JsonSerializer.Serialize(value), null, now());
            PersistLocked(owner);
        }

        // Raised outside the lock so handlers can call back into the cache.
        RaiseChanged(kind);
    }

    // Re-resolve the account on every touch so an account change drops the active state.
    private string? SyncAccount()
    {
        var resolved = account();
        // The same account keeps all state; only a change clears it and bumps generation.
        if (activeAccount == resolved) return resolved;
        activeAccount = resolved;
        generation++;
        entries.Clear();
        flights.Clear();
        wantedRevisions.Clear();
        mutations.Clear();
        errors.Clear();
        // Only items saved for this same account are restored, and bodies that fail IsUsable are
        // skipped.
        if (resolved is not null && persisted?.Account == resolved && persisted.Items is { } items)
        {
            foreach (var (kind, json) in items)
                if (IsUsable(json)) entries[kind] = new Entry(json, null, DateTimeOffset.MinValue);
        }
        return resolved;
    }

    private async Task<bool> FetchAsync(UserDataKind kind, string fetchAccount, long fetchGeneration, long fetchMutation, long? fetchRevision, Guid id)
    {
        try
        {
            lock (gate)
            {
                // Early check to skip the network read when the flight is already stale.
                if (disposed || account() != fetchAccount || fetchGeneration != generation) return false;
            }
            // The disposal token lets Dispose cancel the network read itself.
            var json = await fetch(kind, disposal.Token).ConfigureAwait(false);
            // An unusable body fails the refresh without recording an error.
            if (!IsUsable(json)) return false;
            lock (gate)
            {
                // All four must hold. Dispose, an account switch, Reset, or a Store since the
                // flight began each drop this response.
                if (disposed || SyncAccount() != fetchAccount || fetchGeneration != generation || fetchMutation != mutations.GetValueOrDefault(kind)) return false;
                entries[kind] = new Entry(json, fetchRevision, now());
                errors.Remove(kind);
                PersistLocked(fetchAccount);
            }
            RaiseChanged(kind);
            return true;
        }
        catch (Exception failure)
        {
            // Errors are kept only while the account and generation are still current.
            lock (gate) { if (!disposed && account() == fetchAccount && fetchGeneration == generation) errors[kind] = failure; }
            return false;
        }
        finally
        {
            // A replacement flight may exist for a newer generation; never remove it.
            lock (gate) { if (flights.TryGetValue(kind, out var current) && current.Id == id) flights.Remove(kind); }
        }
    }

    private void PersistLocked(string owner)
    {
        // Also refreshes the in-memory persisted copy, so switching back to this account restores
        // from it.
        persisted = new Persisted(owner, entries.ToDictionary(static pair => pair.Key, static pair => pair.Value.Json));
        var json = JsonSerializer.Serialize(persisted);
        // The account is rechecked inside Update so one account's data is never written after a
        // switch to another.
        prefs.Update(snapshot => account() == owner ? snapshot.With(CacheKey, json) : snapshot);
    }

    private void RaiseChanged(UserDataKind kind)
    {
        // A throwing handler is swallowed, but it also stops handlers after it in the invocation
        // list.
        try { changed?.Invoke(kind); }
        catch (Exception) { }
    }

    // A fetched or restored body is kept only when it is whole JSON: an object, or a list (an empty one included).
    private static bool IsUsable(string json)
    {
        // Scalar JSON such as a number, string or null is rejected, not just malformed text.
        if (string.IsNullOrEmpty(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (JsonException) { return false; }
    }

    private sealed record Persisted(string Account, Dictionary<UserDataKind, string> Items);
    private sealed record Entry(string Json, long? Revision, DateTimeOffset At);
    private sealed record Flight(Guid Id, Task<bool> Task);
}
