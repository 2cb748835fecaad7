/*
 * Turns sync triggers into serialized runs of SettingsSyncEngine.RunAsync. Request filters each
 * trigger through canSync and a rule for that trigger, then either starts a debounce task or calls
 * Launch. Launch starts RunLoopAsync on the thread pool, or sets queued if a run is already
 * active. After each run, ScheduleRetry updates the failure streak and may start a delayed Retry
 * request, and then Completed fires. All counters and flags are guarded by one lock, and
 * generation numbers let newer requests or Stop void delayed tasks that are still waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Settings;

// Sync timing policy: local writes are a 2-second debounce, activation is a
// catch-up gated on a 30-second minimum interval, and a remote revision this
// client does not already know requests a run. Runs are serialized in the
// coordinator so overlapping callers cannot interleave two sync runs; a
// request during a run becomes exactly one queued catch-up. Failed retryable
// runs retry on the backoff ladder.
public sealed class SettingsSyncCoordinator
{
    public static readonly TimeSpan LocalChangeDebounce = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ActivationMinInterval = TimeSpan.FromSeconds(30);
    public static readonly IReadOnlyList<TimeSpan> RetryDelays = [TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)];

    private readonly SettingsSyncEngine engine;
    /// <summary>
    /// Checked before any request is honoured and again at the start of each run; an exception from
    /// it counts as false.
    /// </summary>
    private readonly Func<bool> canSync;
    /// <summary>
    /// Always called with CancellationToken.None, so pending waits are never cancelled; generation
    /// checks void them instead.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<DateTimeOffset> now;
    private readonly object gate = new();
    /// <summary>
    /// The task of the latest loop started by Launch, so awaiting Idle waits for the current run
    /// and any queued passes.
    /// </summary>
    private Task idle = Task.CompletedTask;
    private bool running;
    private bool queued;
    /// <summary>
    /// Each local change takes a new number; after the debounce, only the wait whose number is
    /// still current runs. Changes at 0 s and 1 s get 1 and 2; at 2 s the first wakes, sees 1≠2 and
    /// returns, and at 3 s the second launches.
    /// </summary>
    private int localGeneration;
    private int retryGeneration;
    private int failureStreak;
    private DateTimeOffset? lastAttempted;
    private long? lastObservedRemoteRevision;

    public SettingsSyncCoordinator(SettingsSyncEngine engine, Func<bool> canSync, Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTimeOffset>? now = null)
    {
        this.engine = engine;
        this.canSync = canSync;
        this.delay = delay ?? Task.Delay;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    // Fires after every completed run (including skipped ones); handlers must
    // marshal to the UI thread.
    public event Action<SettingsSyncOutcome>? Completed;

    public Task Idle { get { lock (gate) return idle; } }

    public void Request(SettingsSyncTrigger trigger)
    {
        if (!ShouldAttempt())
        {
            return;
        }
        switch (trigger)
        {
            case SettingsSyncTrigger.LocalChange:
                int generation;
                lock (gate) generation = ++localGeneration;
                _ = RunAfterDelayAsync(generation);
                return;
            case SettingsSyncTrigger.Activated:
                lock (gate)
                {
                    // lastAttempted is stamped when a pass starts, so an activation 20 s after a
                    // pass began is ignored, while one 31 s after proceeds.
                    if (lastAttempted is { } attempted && now() - attempted < ActivationMinInterval) return;
                }
                break;
            case SettingsSyncTrigger.Used:
                // Use only prompts a run while the latest runs have failed.
                lock (gate) { if (failureStreak == 0) return; }
                break;
        }
        Launch();
    }

    // A revision seen just before, or one the engine already knows (such as
    // this client's own write), starts no run; any other revision requests one.
    public void OnRemoteRevision(long? revision)
    {
        if (revision is not { } value) return;
        lock (gate)
        {
            // A repeated revision is dropped before the engine is asked.
            if (lastObservedRemoteRevision == value) return;
            lastObservedRemoteRevision = value;
        }
        long known;
        // If the engine cannot report its revision, the notice is ignored.
        try { known = engine.KnownRevision(); }
        catch (Exception) { return; }
        if (known != value) Request(SettingsSyncTrigger.RemoteChanged);
    }

    public void OnPreferencesWritten(Zendalin.Core.Preferences.PreferenceSnapshot before, Zendalin.Core.Preferences.PreferenceSnapshot after)
    {
        // Writes made while remote values are being applied are not treated as local edits, which
        // would push them straight back.
        if (SettingsSyncEngine.IsApplyingRemote || WindowsSettingAdapters.ChangedIds(before, after).Count == 0) return;
        Request(SettingsSyncTrigger.LocalChange);
    }

    // Sign-out/disable: stop retries and discard pending debounces.
    public void Stop()
    {
        lock (gate)
        {
            // Bumping both generations makes sleeping debounce and retry tasks return when they
            // wake; a run already in progress is not touched.
            localGeneration++;
            retryGeneration++;
            failureStreak = 0;
            lastObservedRemoteRevision = null;
        }
    }

    private bool ShouldAttempt()
    {
        try { return canSync(); } catch (Exception) { return false; }
    }

    private async Task RunAfterDelayAsync(int generation)
    {
        try { await delay(LocalChangeDebounce, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { return; }
        lock (gate) { if (generation != localGeneration) return; }
        if (ShouldAttempt()) Launch();
    }

    private void Launch()
    {
        lock (gate)
        {
            if (running)
            {
                queued = true;
                return;
            }
            running = true;
            queued = false;
            idle = Task.Run(RunLoopAsync);
        }
    }

    private async Task RunLoopAsync()
    {
        for (; ; )
        {
            lock (gate)
            {
                // Clearing here means any request made during this pass queues exactly one further
                // pass.
                queued = false;
                lastAttempted = now();
            }
            SettingsSyncOutcome outcome;
            try
            {
                outcome = ShouldAttempt()
                    ? await engine.RunAsync(CancellationToken.None).ConfigureAwait(false)
                    : SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
            }
            catch (Exception) { outcome = SettingsSyncOutcome.Of(SettingsSyncStatus.Failed, retryable: true); }
            ScheduleRetry(outcome);
            try { Completed?.Invoke(outcome); } catch (Exception) { }
            lock (gate)
            {
                if (queued) continue;
                running = false;
                return;
            }
        }
    }

    private void ScheduleRetry(SettingsSyncOutcome outcome)
    {
        int generation;
        TimeSpan wait;
        lock (gate)
        {
            if (outcome.Status != SettingsSyncStatus.Failed || !outcome.Retryable)
            {
                // Only Synced resets the streak and voids pending retries; Skipped or a
                // non-retryable failure leaves both as they are.
                if (outcome.Status == SettingsSyncStatus.Synced) { failureStreak = 0; retryGeneration++; }
                return;
            }
            // The ladder index is capped: streaks 0, 1 and 2 wait 15 s, 1 min and 5 min, and a
            // streak of 3 or more waits 15 min.
            wait = RetryDelays[Math.Min(failureStreak, RetryDelays.Count - 1)];
            failureStreak++;
            generation = ++retryGeneration;
        }
        _ = RetryLaterAsync(generation, wait);
    }

    private async Task RetryLaterAsync(int generation, TimeSpan wait)
    {
        try { await delay(wait, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { return; }
        lock (gate) { if (generation != retryGeneration) return; }
        // Goes through Request, so canSync is checked again and the run joins the same
        // serialization.
        Request(SettingsSyncTrigger.Retry);
    }
}
