using System.Text.Json;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Settings;

/// <summary>
/// Settings sync: pulls the remote values, resolves each setting against the device's own
/// ledger base, adopts the remote's changes and pushes the local ones.
///
/// One pass: resolve every setting against its base, ask about shrinking adoptions first
/// (outside the preference transaction), then adopt in a SINGLE preference transaction — the
/// ledger base, the revision and the adopted values advance together, so an adoption is
/// either fully visible or invisible.
/// </summary>
public sealed class SettingsSyncEngine
{
    /// <summary>True on this thread while an adoption transaction is in flight.</summary>
    [ThreadStatic]
    private static bool _applyingRemote;

    /// <summary>
    /// ThreadStatic, so only code on the thread running the adoption transaction sees true; other
    /// threads see false even during an adoption.
    /// </summary>
    public static bool IsApplyingRemote => _applyingRemote;

    private Zendalin.Core.Preferences.IPreferenceStore _prefs;

    private ISettingsSyncApi _api;

    private Func<string?> _account;

    private Func<SettingShrinkPrompt, CancellationToken, Task<ShrinkDecision>>? _confirmShrink;

    private readonly IReadOnlyList<SettingAdapter> _adapters;

    private readonly Func<string> _newMutationId;

    public SettingsSyncEngine(IPreferenceStore prefs, ISettingsSyncApi api,
        Func<string?> account,
        Func<SettingShrinkPrompt, CancellationToken, Task<ShrinkDecision>>? confirmShrink = null,
        Func<string>? newMutationId = null, IReadOnlyList<SettingAdapter>? adapters = null)
    {
        _prefs = prefs;
        _api = api;
        _account = account;
        _confirmShrink = confirmShrink;
        _adapters = adapters ?? WindowsSettingAdapters.All;
        // By default every new mutation id is a fresh GUID string.
        _newMutationId = newMutationId ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>The account still owns the store, and the version the pass began at is
    /// still current.</summary>
    private bool IsCurrent(string account, long version, PreferenceSnapshot? snapshot = null)
        => _account() == account && SettingsSyncPreference.VersionIfEnabled(snapshot ?? _prefs.Load()) == version;

    /// <summary>The server revision the device has already accounted for.</summary>
    public long KnownRevision() => SettingsSyncLedger.Load(_prefs.Load(), _account()).Rev;

    /// <summary>One pass. Failures of the remote calls come back as an outcome.</summary>
    public async Task<SettingsSyncOutcome> RunAsync(CancellationToken ct = default)
    {
        RemoteSettings? remote;

        // 1. account + version snapshot
        string? account = _account();
        if (account is null) return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        // VersionIfEnabled gives null when there is no version, and the pass is skipped.
        if (SettingsSyncPreference.VersionIfEnabled(_prefs.Load()) is not { } startVersion)
        {
            return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        }
        // localNow keeps the values at pass start; the transaction reads them again, so the
        // resolver sees both and can tell an edit made during the pass.
        PreferenceSnapshot snapshot = _prefs.Load();
        Dictionary<string, string> localNow = _adapters.ToDictionary(
            ad => ad.Id, ad => ad.Read(snapshot), StringComparer.Ordinal);

        try
        {
            // 2. one remote read covering every setting
            remote = await _api.PullSettingsAsync(account, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return OutcomeOf(ex);
        }

        // The account or sync version may have changed during the pull; a stale pass adopts and
        // pushes nothing.
        if (!IsCurrent(account, startVersion) || ct.IsCancellationRequested)
        {
            return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        }

        // 3. map the remote values to engine inputs
        Dictionary<string, (string Payload, bool Valid)> server = MapRemote(remote);

        // 4. user confirmation for every shrinking remote adoption, asked OUTSIDE the
        //    preference transaction. The transaction re-checks each answer; a stale one
        //    resolves to "decline".
        Dictionary<string, (SettingShrinkPrompt Prompt, ShrinkDecision Decision)>
            shrinkDecisions = await ConfirmShrinksAsync(account, startVersion, server, localNow, ct).ConfigureAwait(false);

        if (!IsCurrent(account, startVersion) || ct.IsCancellationRequested)
        {
            return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        }

        // 5. adopt under a preference transaction
        var adopted = new List<AdoptedSetting>();
        var pushSet = new SortedDictionary<string, string>(StringComparer.Ordinal);
        bool stale = false;
        try
        {
            // Set before Update so writes made inside the transaction see it; the finally clears
            // it even when Update throws.
            _applyingRemote = true;
            _prefs.Update(store =>
            {
                // Cleared on entry so that, if the store runs this callback more than once, only
                // the last run's adoptions and pushes remain.
                adopted.Clear();
                pushSet.Clear();
                if (!IsCurrent(account, startVersion, store) || ct.IsCancellationRequested)
                {
                    stale = true;
                    return store;
                }
                SettingsSyncLedger ledger = SettingsSyncLedger.Load(store, account);
                PreferenceSnapshot doc = store;
                var newBase = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (SettingAdapter ad in _adapters)
                {
                    string key = ad.Id;
                    string localValue = ad.Read(store);
                    bool found = server.TryGetValue(key, out var rv);
                    // An explicit value equal to the default does not count as customized.
                    bool customized = ad.IsExplicit(store) &&
                        localValue != SettingValues.Default(ad.Definition);
                    var resolution = SettingsSyncResolver.Resolve(
                        ledger.BaseKnown(key), ledger.BaseOf(key), localNow[key], localValue,
                        customized, found, found ? rv.Payload : null, !found || rv.Valid);
                    if (resolution.AdoptRemote && ad.Shrinks(localValue, resolution.Value))
                    {
                        // An answer counts only if its prompt showed the same local and remote
                        // values the transaction now sees; any other case resolves to Decline.
                        ShrinkDecision decision =
                            shrinkDecisions.TryGetValue(key, out var d) && d.Prompt.Local == localValue &&
                                d.Prompt.Remote == resolution.Value
                                ? d.Decision
                                : ShrinkDecision.Decline;
                        // Defer leaves the setting untouched: no write, no push and no base
                        // change, so the same shrink comes up again on a later pass.
                        if (decision == ShrinkDecision.Defer) continue;
                        if (decision == ShrinkDecision.Decline)
                        {
                            // Decline keeps the local value and pushes it, while the remote value
                            // is recorded as the base.
                            pushSet[key] = localValue;
                            newBase[key] = resolution.Value;
                            continue;
                        }
                    }
                    if (resolution.AdoptRemote)
                    {
                        doc = ad.Write(doc, resolution.Value);
                        adopted.Add(new AdoptedSetting(key, ad.Definition.Apply, localValue,
                            resolution.Value));
                        newBase[key] = resolution.Value;
                    }
                    else if (resolution.Push) pushSet[key] = resolution.Value;
                    else if (resolution.Base == SettingBaseUpdate.Record) newBase[key] = resolution.Value;
                }
                // Base, revision and adopted values are saved in this one transaction, so they
                // become visible together.
                ledger = ledger.WithBase(newBase) with { Rev = remote.Rev };
                PreferenceSnapshot result = ledger.SaveTo(doc);
                // When nothing changed, the input store is returned as it was.
                return PreferenceSnapshot.ChangedKeys(store, result).Count == 0 ? store : result;
            });
        }
        finally { _applyingRemote = false; }

        // 6. an overlapping local-version change superseded this pass: discard the push set
        //    and report a skip.
        if (stale) return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        if (pushSet.Count == 0)
        {
            return new SettingsSyncOutcome(SettingsSyncStatus.Synced, adopted, Array.Empty<string>());
        }

        // 7. push the resolved set
        SettingsSyncOutcome push = await PushAsync(account, startVersion, pushSet, ct).ConfigureAwait(false);

        // A push that succeeded is still reported as a skip when the pass went stale meanwhile.
        if (!IsCurrent(account, startVersion) || ct.IsCancellationRequested)
        {
            return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        }
        // A failed push still reports the adoptions already committed.
        return push.Status != SettingsSyncStatus.Synced
            ? push with { Adopted = adopted }
            : new SettingsSyncOutcome(SettingsSyncStatus.Synced, adopted, push.Pushed);
    }

    /// <summary>Maps server values to engine inputs. A value of an unknown setting is
    /// skipped; a value that does not canonicalize or is not valid here is marked
    /// invalid.</summary>
    private Dictionary<string, (string Payload, bool Valid)> MapRemote(RemoteSettings remote)
    {
        var result = new Dictionary<string, (string Payload, bool Valid)>(StringComparer.Ordinal);
        foreach (RemoteSetting item in remote.Items)
        {
            SettingAdapter? ad = _adapters.FirstOrDefault(a => a.Id == item.Key);
            if (ad is null) continue;
            // A reset maps to the setting's default value.
            string? payload = item.IsResetToDefault ? SettingValues.Default(ad.Definition) : SettingValues.Canonicalize(ad.Definition, item.ValueJson);
            // An invalid value keeps its raw JSON as payload and is flagged invalid; a reset's
            // default must also pass IsValidHere.
            result[item.Key] = payload is not null && ad.IsValidHere(payload)
                ? (payload, true)
                : (item.ValueJson, false);
        }
        return result;
    }

    /// <summary>Asks the user about every shrinking remote adoption, in adapter order.
    /// Read-only: no ledger write, no local commit, no push. A prompt that fails resolves
    /// to "defer".</summary>
    private async Task<Dictionary<string, (SettingShrinkPrompt Prompt, ShrinkDecision Decision)>> ConfirmShrinksAsync(string account, long version, Dictionary<string, (string Payload, bool Valid)> server, Dictionary<string, string> localNow, CancellationToken ct)
    {
        var decisions = new Dictionary<string, (SettingShrinkPrompt Prompt, ShrinkDecision Decision)>(StringComparer.Ordinal);
        // The ledger and values are read once; the transaction re-checks each answer against fresh
        // values.
        PreferenceSnapshot snapshot = _prefs.Load();
        SettingsSyncLedger ledger = SettingsSyncLedger.Load(snapshot, account);
        foreach (SettingAdapter ad in _adapters)
        {
            // Stops asking once the pass is stale; RunAsync then skips before adopting.
            if (!IsCurrent(account, version) || ct.IsCancellationRequested) break;
            if (!server.TryGetValue(ad.Id, out var rv)) continue;
            string localValue = ad.Read(snapshot);
            var resolution = SettingsSyncResolver.Resolve(
                ledger.BaseKnown(ad.Id), ledger.BaseOf(ad.Id), localNow[ad.Id], localValue,
                ad.IsExplicit(snapshot) && localValue != SettingValues.Default(ad.Definition), true, rv.Payload, rv.Valid);
            if (!resolution.AdoptRemote || !ad.Shrinks(localValue, resolution.Value)) continue;
            var prompt = new SettingShrinkPrompt(ad.Id, localValue, resolution.Value);
            ShrinkDecision decision;
            try
            {
                // With no confirmation callback every shrink is deferred.
                decision = _confirmShrink is null ? ShrinkDecision.Defer :
                    await _confirmShrink(prompt, ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { decision = ShrinkDecision.Defer; }
            decisions[ad.Id] = (prompt, decision);
        }
        return decisions;
    }

    /// <summary>One push attempt. The pending mutation id is reused while its changes are
    /// unchanged; a mutation_conflict retries once with a fresh id.</summary>
    private async Task<SettingsSyncOutcome> PushAsync(string account,
        long version, IReadOnlyDictionary<string, string> changes, CancellationToken ct)
    {
        // pushSet is sorted ordinally, so only the first MaxChangesPerPush keys in that order go
        // out; any keys past the limit are not pushed in this call.
        var batch = changes.Take(SettingsWire.MaxChangesPerPush)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // The pending id is stored before the request, so a later pass with the same batch sends
        // the same id.
        string? mutationId = PreparePending(account, version, batch, false);
        if (mutationId is null) return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);

        SettingsPushResult result;
        try
        {
            result = await _api.PushSettingsAsync(account, mutationId, batch, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (BackendException ex) when (ex.Error?.Code == "mutation_conflict")
        {
            // Retry once under a fresh mutation id.
            mutationId = PreparePending(account, version, batch, true);
            if (mutationId is null) return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
            try
            {
                result = await _api.PushSettingsAsync(account, mutationId, batch, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception hit)
            {
                // Any failure of the retry, including a second conflict, ends the push; there is
                // no third attempt.
                return OutcomeOf(hit);
            }
        }
        catch (Exception ex)
        {
            return OutcomeOf(ex);
        }

        if (!IsCurrent(account, version) || ct.IsCancellationRequested)
        {
            return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        }
        // Record the pushed values as bases and clear the pending push.
        List<string> pushed = result.Applied.Concat(result.Rejected.Select(r => r.Item1))
            .Where(batch.ContainsKey).Distinct(StringComparer.Ordinal).ToList();
        bool consumed = false;
        _prefs.Update(store =>
        {
            if (!IsCurrent(account, version, store) || ct.IsCancellationRequested) return store;
            SettingsSyncLedger l = SettingsSyncLedger.Load(store, account);
            l = l.WithBase(pushed.Select(key => new KeyValuePair<string, string>(key, batch[key])))
                with { Pending = null, Rev = Math.Max(l.Rev, result.Rev) };
            consumed = true;
            return l.SaveTo(store);
        });
        // Only applied keys are reported as pushed; a stale store leaves the pending push in place
        // and reports a skip.
        return consumed
            ? new SettingsSyncOutcome(SettingsSyncStatus.Synced, Array.Empty<AdoptedSetting>(),
                result.Applied.Where(batch.ContainsKey).ToList())
            : SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
    }

    /// <summary>Stores the pending push and returns its mutation id, or null when the pass is
    /// no longer current.</summary>
    private string? PreparePending(string account, long version, IReadOnlyDictionary<string, string> changes,
        bool force)
    {
        string? mutationId = null;
        _prefs.Update(store =>
        {
            // A stale store gets no write and yields a null id.
            if (!IsCurrent(account, version, store)) return store;
            SettingsSyncLedger ledger = SettingsSyncLedger.Load(store, account);
            // Reuse the pending id while its changes are the same, unless a fresh one is forced.
            if (!force && ledger.Pending is { } reusable && reusable.SameChanges(changes))
            {
                mutationId = reusable.MutationId;
                return store;
            }
            mutationId = _newMutationId();
            return (ledger with { Pending = new PendingSettingsPush(mutationId, changes) }).SaveTo(store);
        });
        return mutationId;
    }

    private static SettingsSyncOutcome OutcomeOf(Exception e)
    {
        // A cancellation not requested through ct also ends as a skip, not a failure.
        if (e is OperationCanceledException) return SettingsSyncOutcome.Of(SettingsSyncStatus.Skipped);
        // A feature-gate rejection reports FeatureOff instead of Failed.
        if (FeatureGate.IsRejection(e)) return SettingsSyncOutcome.Of(SettingsSyncStatus.FeatureOff);
        return SettingsSyncOutcome.Of(SettingsSyncStatus.Failed, IsRetryable(e));
    }

    /// <summary>Whether a failure is worth retrying: anything but a backend client
    /// error.</summary>
    public static bool IsRetryable(Exception ex) => ex is not BackendException be ||
        be.StatusCode >= 500 || be.StatusCode is 408 or 429 || be.StatusCode == 0;
}
