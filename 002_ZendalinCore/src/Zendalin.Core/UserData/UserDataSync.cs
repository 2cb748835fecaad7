/*
 * Runs background sync passes for per-account user data and forwards each trigger to a separate
 * settings-sync bridge. Request turns triggers into flag sets, throttling Activated and Used.
 * Schedule merges those flags into a single run loop, so at most one pass runs at a time. Each
 * pass may refresh the quota, then picks the kinds whose remote revisions differ from the stored
 * ledger and runs their syncers in parallel. A generation counter, bumped by Stop, discards any
 * pass that began before it. Retryable failures schedule a delayed Retry request with growing
 * delays.
 */
using System.Globalization;
using Zendalin.Core.Preferences;
using Zendalin.Core.Settings;
using Zendalin.Core.Pro;

namespace Zendalin.Core.UserData;

/// <summary>Orchestrates the user-data sync pass. Per-kind failures are isolated.</summary>
public sealed class UserDataSync
{
    private readonly IPreferenceStore _prefs;
    private readonly Func<string?> _account;
    private readonly Func<bool> _canSync;
    private readonly IReadOnlyDictionary<UserDataKind, Func<CancellationToken, Task<bool>>> _syncers;
    private readonly SettingsSyncBridge _settings;
    private readonly Func<CancellationToken, Task<bool>>? _refreshQuota;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Guards every mutable field below. Counters and flags are read and written only under it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// _running is true while a loop task exists. _rerun marks a request that arrived mid-pass, so
    /// the loop runs one more iteration.
    /// </summary>
    private bool _running;
    private bool _rerun;
    private Extra _pendingExtra;
    /// <summary>
    /// A pass captures this value at its start and drops its results if Stop has changed it since.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Counts in-flight quota refreshes made by passes. While it is non-zero, OnQuota only stores
    /// revisions, because the refreshing pass reads _latestRevs right afterwards.
    /// </summary>
    private int _quotaRefreshes;
    /// <summary>
    /// Each scheduled retry holds the value it was given. Any increment cancels that retry.
    /// </summary>
    private int _retrySeq;
    private int _retryAttempt;
    private Task _idle = Task.CompletedTask;
    private DateTimeOffset? _activatedAt;
    private DateTimeOffset? _usedCheckedAt;
    private UserDataRevs? _latestRevs;
    private UserDataRevs? _appliedRevs;
    public static readonly TimeSpan ActivationMinInterval = SettingsSyncCoordinator.ActivationMinInterval;
    public static readonly TimeSpan UsedMinInterval = TimeSpan.FromSeconds(30);
    public static readonly IReadOnlyList<TimeSpan> RetryDelays = SettingsSyncCoordinator.RetryDelays;

    /// <summary>
    /// A syncer that reports success without doing any work.
    /// </summary>
    public static Task<bool> PageRefreshOnly(CancellationToken ct) => Task.FromResult(true);

    public UserDataSync(IPreferenceStore prefs, Func<string?> account, Func<bool> canSync, IReadOnlyDictionary<UserDataKind, Func<CancellationToken, Task<bool>>> syncers, SettingsSyncBridge? settings = null, Func<CancellationToken, Task<bool>>? refreshQuota = null, Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTimeOffset>? now = null)
    {
        _prefs = prefs;
        _account = account;
        _canSync = canSync;
        // Settings is handled by the bridge, not by a per-kind syncer, so any Settings entry is
        // dropped.
        _syncers = syncers.Where(static x => x.Key != UserDataKind.Settings).ToDictionary(static x => x.Key, static x => x.Value);
        _settings = settings ?? SettingsSyncBridge.None;
        _refreshQuota = refreshQuota;
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _usedCheckedAt = LoadUsedCheckedAt(prefs);
    }

    public IReadOnlyCollection<UserDataKind> Kinds
    {
        get
        {
            List<UserDataKind> kinds = [];
            // Keeps the order of UserDataKinds.All, limited to kinds that have a syncer.
            kinds.AddRange(UserDataKinds.All.Where(_syncers.ContainsKey));
            return [.. kinds];
        }
    }

    public event Action<UserDataSyncOutcome>? Completed;

    /// <summary>Completes after the current pass and any request it promotes have stopped.</summary>
    public Task Idle { get { using (_gate.EnterScope()) return _idle; } }

    /// <summary>Requests a pass for the given trigger.</summary>
    public void Request(UserDataSyncTrigger trigger)
    {
        bool due;
        switch (trigger)
        {
            case UserDataSyncTrigger.Startup:
                Try(() => _settings.Request(SettingsSyncTrigger.Startup));
                break;

            case UserDataSyncTrigger.SignedIn:
                Try(() => _settings.Request(SettingsSyncTrigger.SignedIn));
                lock (_gate) _appliedRevs = null;
                break;

            case UserDataSyncTrigger.Activated:
                if (!CanSync())
                {
                    Try(() => _settings.Request(SettingsSyncTrigger.Activated));
                    return;
                }
                lock (_gate)
                {
                    var now = _now();
                    // Due on the first activation, after the interval has elapsed, or when the
                    // clock has moved backwards (now earlier than the last check).
                    due = _activatedAt is not DateTimeOffset checkedAt || now - checkedAt >= ActivationMinInterval || now < checkedAt;
                    if (due) _activatedAt = now;
                }
                // When throttled, settings is still told directly. When due, the settings request
                // is deferred into the pass so it runs after the quota refresh.
                if (!due) { Try(() => _settings.Request(SettingsSyncTrigger.Activated)); return; }
                this.Schedule(Extra.FetchQuota | Extra.PullHistory | Extra.SettingsActivated);
                return;

            case UserDataSyncTrigger.Used:
                if (!CanSync() || !TryMarkUsed()) return;
                Try(() => _settings.Request(SettingsSyncTrigger.Used));
                this.Schedule(Extra.FetchQuota);
                return;
        }
        // Startup, SignedIn and the remaining triggers such as RemoteChanged and Retry end here as
        // a plain pass.
        if (!CanSync()) return;
        this.Schedule(Extra.None);
    }

    private bool TryMarkUsed()
    {
        DateTimeOffset now;
        lock (_gate)
        {
            now = _now();
            // Measures from the later of the last Used and the last activation. Example: activated
            // at 12:00:00, then Used at 12:00:20 gives 20s < 30s, so it is dropped; Used at
            // 12:00:40 is accepted.
            DateTimeOffset? checkedAt = DateTimeOffset.Compare(_usedCheckedAt ?? DateTimeOffset.MinValue, _activatedAt ?? DateTimeOffset.MinValue) < 0 ? _activatedAt : _usedCheckedAt;
            if (checkedAt is { } seen && now >= seen && now - seen < UsedMinInterval) return false;
            _usedCheckedAt = now;
        }
        // Stored as invariant-culture Unix milliseconds so the throttle survives restarts. A
        // failed write is ignored, and the in-memory time still applies.
        try { _prefs.Update(x => x.With("zendalin.windows.userDataSync.usedCheckedAt", now.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))); } catch (Exception) { }
        return true;
    }

    private static DateTimeOffset? LoadUsedCheckedAt(IPreferenceStore prefs)
    {
        // A missing or unparsable value yields null, so the first Used after load is never
        // throttled.
        try { return long.TryParse(prefs.Load().String("zendalin.windows.userDataSync.usedCheckedAt", null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds) ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Records the remote revisions and requests a pass when they differ from the last applied ones.</summary>
    public void OnQuota(UserDataRevs? revs)
    {
        Try(() => _settings.OnRemoteRevision(revs?.Settings));
        if (revs == null) return;
        lock (_gate)
        {
            _latestRevs = revs;
            if (_quotaRefreshes > 0) return;
            // Revisions equal to those a pass already took are ignored.
            if (_appliedRevs != null && _appliedRevs.Equals(revs)) return;
        }
        Request(UserDataSyncTrigger.RemoteChanged);
    }

    /// <summary>Invalidates queued and in-flight work and stops settings sync.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            // Unchecked wraparound is harmless because these counters are only compared for
            // equality.
            unchecked { _generation++; }
            unchecked { _retrySeq++; }
            _retryAttempt = 0;
            _pendingExtra = Extra.None;
            _latestRevs = null;
            _appliedRevs = null;
            _activatedAt = null;
            _usedCheckedAt = null;
        }
        Try(_settings.Stop);
    }

    private bool CanSync()
    {
        try { return _canSync(); }
        catch (Exception) { return false; }
    }

    private static void Try(Action action) { try { action(); } catch (Exception) { } }

    private void Schedule(Extra extra)
    {
        lock (_gate)
        {
            _pendingExtra |= extra;
            // Flags are OR-ed, so requests made during a pass merge into the next iteration.
            if (_running) { _rerun = true; return; }
            _running = true;
            _rerun = false;
            _idle = Task.Run(RunLoopAsync);
        }
    }

    private async Task RunLoopAsync()
    {
        while (true)
        {
            Extra extra;
            // Taking and clearing the flags together means any request after this point sets
            // _rerun and gets its own iteration.
            lock (_gate) { extra = _pendingExtra; _pendingExtra = Extra.None; _rerun = false; }
            UserDataSyncOutcome outcome;
            try { outcome = await RunPassAsync(extra).ConfigureAwait(false); }
            catch (Exception) { outcome = UserDataSyncOutcome.Skipped; }
            ScheduleRetry(outcome);
            try { Completed?.Invoke(outcome); } catch (Exception) { }
            // The exit test shares the lock with Schedule, so a request can never slip in between
            // the check and _running becoming false.
            lock (_gate) { if (!_rerun) { _running = false; break; } }
        }
    }

    private async Task<UserDataSyncOutcome> RunPassAsync(Extra extra)
    {
        // With no account or sync disabled, the pass is Skipped, but a deferred activation is
        // still passed to settings.
        if (!CanSync() || _account() is not { } account) { if (extra.HasFlag(Extra.SettingsActivated)) Try(() => _settings.Request(SettingsSyncTrigger.Activated)); return UserDataSyncOutcome.Skipped; }
        long pass; lock (_gate) pass = _generation;
        if (extra.HasFlag(Extra.FetchQuota) && _refreshQuota is { } refreshQuota) { lock (_gate) _quotaRefreshes++; try { await refreshQuota(CancellationToken.None).ConfigureAwait(false); } catch (Exception) { } finally { lock (_gate) _quotaRefreshes--; } }
        if (extra.HasFlag(Extra.SettingsActivated)) Try(() => _settings.Request(SettingsSyncTrigger.Activated));
        UserDataRevs? revs;
        // _appliedRevs is set before syncing, so a matching OnQuota arriving during the pass does
        // not request a duplicate pass.
        lock (_gate) { if (pass != _generation) return UserDataSyncOutcome.Skipped; revs = _latestRevs; if (revs != null) _appliedRevs = revs; }
        // Abandons the pass if the signed-in account changed during the quota refresh.
        if (!string.Equals(_account(), account, StringComparison.Ordinal)) return UserDataSyncOutcome.Skipped;
        var ledger = UserDataSyncLedger.Load(_prefs.Load(), account);
        // With no known revisions, no kind is chosen by revision; only History can still be added.
        var kinds = revs == null ? [] : new HashSet<UserDataKind>(revs.ChangedKinds(ledger, _syncers.Keys));
        // History runs only when PullHistory is set, and is removed otherwise even if its revision
        // changed.
        if (extra.HasFlag(Extra.PullHistory) && _syncers.ContainsKey(UserDataKind.History)) kinds.Add(UserDataKind.History); else kinds.Remove(UserDataKind.History);
        // Nothing to do counts as a clean Done, which also resets retry backoff.
        if (kinds.Count == 0) return new(UserDataSyncStatus.Done, [], [], false);
        // Kinds run concurrently in UserDataKinds.All order. SyncKindAsync catches its own
        // exceptions, so WhenAll does not fault.
        var results = await Task.WhenAll(UserDataKinds.All.Where(kinds.Contains).ToList().Select(kind => SyncKindAsync(kind, revs?.Of(kind), account, pass))).ConfigureAwait(false);
        if (!IsCurrent(account, pass)) return UserDataSyncOutcome.Skipped;
        // Retryable only if at least one failure was not a feature-gate rejection.
        return new(UserDataSyncStatus.Done, [.. results.Where(r => r.Item2 == KindResult.Synced).Select(r => r.Item1)], [.. results.Where(r => r.Item2 == KindResult.Failed).Select(r => r.Item1)], results.Any(r => r.Item2 == KindResult.Failed && r.Item3));
    }

    private async Task<(UserDataKind, KindResult, bool)> SyncKindAsync(UserDataKind kind, long? revision, string account, long pass)
    {
        try
        {
            var synced = await _syncers[kind](CancellationToken.None).ConfigureAwait(false);
            // A false result or a stale pass yields NotDone. It is neither reported as failed nor
            // retried, and the ledger is not updated.
            if (!synced || !IsCurrent(account, pass)) return (kind, KindResult.NotDone, false);
            // The ledger is updated only when the remote revision for this kind is known.
            if (revision is long current) UserDataSyncLedger.Record(_prefs, _account, account, kind, current);
            return (kind, KindResult.Synced, false);
        }
        catch (Exception ex) { return (kind, KindResult.Failed, !FeatureGate.IsRejection(ex)); }
    }

    /// <summary>
    /// Current means no Stop has happened since the pass began and the same account is still signed
    /// in.
    /// </summary>
    private bool IsCurrent(string account, long pass) { lock (_gate) if (pass != _generation) return false; return string.Equals(_account(), account, StringComparison.Ordinal); }

    private void ScheduleRetry(UserDataSyncOutcome outcome)
    {
        int seq; TimeSpan delay;
        lock (_gate)
        {
            // Skipped passes leave the backoff state and any pending retry unchanged.
            if (outcome.Status != UserDataSyncStatus.Done) return;
            if (!outcome.Retryable)
            {
                // A pass with no failures resets backoff and cancels any pending retry.
                // Non-retryable failures keep both as they are.
                if (outcome.Failed.Count == 0) { _retryAttempt = 0; unchecked { _retrySeq++; } }
                return;
            }
            // The index is clamped at the last delay. Example: with three delays, attempts 0, 1
            // and 2 use each in turn, and attempt 5 uses the last.
            delay = RetryDelays[Math.Min(_retryAttempt, RetryDelays.Count - 1)];
            _retryAttempt++;
            seq = unchecked(++_retrySeq);
        }
        // Fire-and-forget; the returned task is not awaited.
        this.RetryAfterAsync(seq, delay);
    }

    private async Task RetryAfterAsync(int seq, TimeSpan delay)
    {
        try
        {
            await _delay(delay, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception) { return; }
        // Dropped if Stop, a clean pass or a newer retry has changed the sequence since this retry
        // was scheduled.
        lock (_gate) if (seq != _retrySeq) return;
        Request(UserDataSyncTrigger.Retry);
    }

    /// <summary>
    /// NotDone is separate from Failed, so unfinished kinds never count toward retries.
    /// </summary>
    private enum KindResult { Synced, NotDone, Failed }

    /// <summary>
    /// Extra work merged into a pass: a quota refresh, a forced History pull, and a deferred
    /// settings activation.
    /// </summary>
    [Flags] private enum Extra { None = 0, FetchQuota = 1, PullHistory = 2, SettingsActivated = 4 }
}
