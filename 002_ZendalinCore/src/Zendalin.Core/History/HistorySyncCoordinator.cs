using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;

namespace Zendalin.Core.History;

// Integration facade over store + prefs + ledger.
public sealed class HistorySyncCoordinator
{
    private readonly JsonFileHistoryStore _store;
    private readonly IPreferenceStore _prefs;
    private readonly Func<Entitlements> _entitlements;
    private readonly string _ownDeviceId;
    private readonly Func<CancellationToken, Task<InteractionLogsPage>> _fetch;
    private readonly Func<string, CancellationToken, Task> _deleteOne;
    private readonly Func<double, CancellationToken, Task> _clearAll;
    private readonly Action? _onGateRejected;

    // Serializes syncs so only one cycle runs at a time.
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Bumped on account switch. A sync captures it at start and stops before any further write
    /// once it differs, so a reset ledger is never overwritten with the previous account's state.
    /// </summary>
    private long _epoch;
    private string? _lastError;

    public HistorySyncCoordinator(
        JsonFileHistoryStore store,
        IPreferenceStore prefs,
        Func<Entitlements> entitlements,
        string ownDeviceId,
        Func<CancellationToken, Task<InteractionLogsPage>> fetch,
        Func<string, CancellationToken, Task> deleteOne,
        Func<double, CancellationToken, Task> clearAll,
        Action? onGateRejected = null)
    {
        _store = store;
        _prefs = prefs;
        _entitlements = entitlements;
        _ownDeviceId = ownDeviceId;
        _fetch = fetch;
        _deleteOne = deleteOne;
        _clearAll = clearAll;
        _onGateRejected = onGateRejected;
    }

    // Returns false once a sign-out raced in.
    private bool EpochMatches(long epoch) => SyncActive && Interlocked.Read(ref _epoch) == epoch;

    // --- state -----------------------------------------------------------

    public bool SyncEnabledByUser
    {
        // Defaults to on when the key has never been written.
        get => _prefs.Load().Bool("zendalin.windows.history.sync", true);
        set => _prefs.Update(s => s.With("zendalin.windows.history.sync", value));
    }

    // THE effective gate — the only thing sync actions consult. OFF without
    // entitlements or when the feature gate is closed, even if the stored preference is ON.
    public bool SyncActive =>
        SyncEnabledByUser &&
        _entitlements() is { } ent &&
        FeatureGate.IsOn(FeatureGate.Feature.HistorySync, ent);

    // The ledger lives behind a single prefs key and is re-read on every use.
    public HistorySyncLedger Ledger =>
        HistorySyncLedger.Parse(_prefs.Load().String("zendalin.windows.history.sync.ledger", null));

    public string? LastError
    {
        get => _lastError;
        private set => _lastError = value;
    }

    // Invalidates any running sync and resets the ledger for a different account.
    public void ResetForAccountSwitch(DateTimeOffset now)
    {
        Interlocked.Increment(ref _epoch);
        WriteLedger(Ledger.ResetForAccountSwitch(now.ToUnixTimeMilliseconds()));
    }

    // --- local edits that owe the server an update -----------------------

    // Remove exactly one local row. A delete propagates only for rows with a request id
    // that are not failed; other rows delete purely locally.
    // Returns the row that was removed (null if absent).
    public InteractionLog? Delete(int id)
    {
        var row = _store.Delete(id);
        // Gated on the user preference, not SyncActive, so deletes made while entitlements are
        // missing still queue for a later sync. Failed rows and rows with an empty id never queue.
        if (SyncEnabledByUser && row is { IsFailed: false, RequestId: { Length: > 0 } rid })
            WriteLedger(Ledger.WithPendingDelete(rid));
        return row;
    }

    public void ClearAll(DateTimeOffset now)
    {
        _store.Clear();
        // The local store is cleared even with sync off; only the ledger update is skipped.
        if (!SyncEnabledByUser) return;
        // Never move the watermark backwards.
        var cleared = Ledger.ClearedAtMs is { } c ? Math.Max(c, now.ToUnixTimeMilliseconds()) : now.ToUnixTimeMilliseconds();
        // A foreground clear supersedes any pending per-row deletions.
        WriteLedger(Ledger with { PendingDeletes = Array.Empty<string>(), ClearedAtMs = cleared, PendingClearAll = true });
    }

    // --- sync ------------------------------------------------------------

    // One full cycle. `true` = converged; `false` = bailed (signed out, failed, or a
    // sync was already in flight — the cycle is dropped rather than queued).
    public async Task<bool> SyncNowAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        if (!SyncActive) return false;
        // A zero timeout returns false at once if the lock is held.
        if (!await _lock.WaitAsync(0, ct).ConfigureAwait(false)) return false;
        try
        {
            var start = Interlocked.Read(ref _epoch);

            // Rows created before sync was first activated stay protected.
            if (Ledger.ProtectBeforeMs == null)
                WriteLedger(Ledger with { ProtectBeforeMs = now.ToUnixTimeMilliseconds() });

            if (Ledger.PendingClearAll)
            {
                try
                {
                    // With no recorded watermark, the server clear uses this cycle's time.
                    await _clearAll(Ledger.ClearedAtMs ?? now.ToUnixTimeMilliseconds(), ct).ConfigureAwait(false);
                }
                catch (Exception e) { RecordFailure(e); return false; }
                // Checked before the ledger write, so a cycle invalidated during the call writes
                // nothing.
                if (!EpochMatches(start)) return false;
                WriteLedger(Ledger with { PendingClearAll = false });
            }

            // A failed delete is recorded and skipped, and its id stays queued for the next cycle.
            // The loop carries on with the remaining ids.
            foreach (var requestId in Ledger.PendingDeletes.ToList())
            {
                if (!EpochMatches(start)) return false;
                try
                {
                    await _deleteOne(requestId, ct).ConfigureAwait(false);
                    if (!EpochMatches(start)) return false;
                    // Remove the acknowledged id by REREADING the live ledger and
                    // subtracting — never write back this cycle's queue snapshot,
                    // which would erase an id queued while the delete ran.
                    var live = Ledger;
                    WriteLedger(live with { PendingDeletes = live.PendingDeletes.Where(id => id != requestId).ToList() });
                }
                catch (Exception e) { RecordFailure(e); }
            }

            if (!EpochMatches(start)) return false;
            InteractionLogsPage page;
            try
            {
                page = await _fetch(ct).ConfigureAwait(false);
            }
            catch (Exception e) { RecordFailure(e); return false; }
            if (!EpochMatches(start)) return false;

            // Read AFTER the fetch, through the live ledger.
            var ledger = Ledger;
            // Remote cleared-all watermark trimmed ledger-gated.
            if (HistorySyncMerge.ShouldApplyRemoteClear(page.ClearedAtMs, ledger.ClearedAtMs) &&
                page.ClearedAtMs is { } serverCleared)
            {
                _store.RemoveEntriesAtOrBefore((long)serverCleared, ledger);
                // The watermark is raised from a fresh read with Max, so it never moves backwards.
                var liveLedger = Ledger;
                WriteLedger(liveLedger with { ClearedAtMs = liveLedger.ClearedAtMs is { } lc ? Math.Max(lc, serverCleared) : serverCleared });
            }

            // Stale deletion FIRST — scoped to what was actually fetched.
            var stale = HistorySyncMerge.RequestIdsToRemove(page.Logs, ToLocalEntries(_store.Load()), Ledger, HistorySyncMerge.FetchedKinds, now);
            // Stale rows are removed first, and EntriesToAdd gets a reloaded store, so the append
            // decision sees the trimmed and enriched rows.
            if (stale.Count > 0) _store.RemoveByRequestIds(stale);

            // Heal synced metadata onto already-present rows.
            _store.EnrichSyncedMetadata(page.Logs);

            // Then append whatever the server has that we don't have.
            var retention = _store.Retention;
            var cutoff = HistoryRetention.Cutoff(retention, now);
            var toAdd = HistorySyncMerge.EntriesToAdd(
                page.Logs,
                ToLocalEntries(_store.Load()),
                Ledger,
                cutoff,
                retention == HistoryRetentionPeriod.Off);
            // Appended rows are stamped with this device's id.
            _store.AppendSynced(toAdd, _ownDeviceId);
            return true;
        }
        catch (Exception e) { RecordFailure(e); return false; }
        finally { _lock.Release(); }
    }

    private void RecordFailure(Exception e)
    {
        // Only the latest failure is kept, formatted as "TypeName: message".
        LastError = e.GetType().Name + ": " + e.Message;
        if (FeatureGate.IsRejection(e))
        {
            // A throwing callback is swallowed so it can't replace LastError or escape the sync's
            // own catch.
            try { _onGateRejected?.Invoke(); } catch (Exception) { /* keep the low-level diagnostic */ }
        }
    }

    private void WriteLedger(HistorySyncLedger value)
        => _prefs.Update(s => s.With("zendalin.windows.history.sync.ledger", value.Serialize()));

    private static IReadOnlyList<HistorySyncLocalEntry> ToLocalEntries(IReadOnlyList<InteractionLog> rows)
    {
        var outList = new List<HistorySyncLocalEntry>();
        foreach (var row in rows) outList.Add(HistorySyncLocalEntry.From(row));
        return outList;
    }
}
