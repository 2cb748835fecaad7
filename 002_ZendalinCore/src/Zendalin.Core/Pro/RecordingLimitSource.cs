namespace Zendalin.Core.Pro;

using System;
using System.Threading;
using Zendalin.Core.Preferences;

/// <summary>
/// The hop gate's one reader of the recording limit — the live server snapshot -> cached limit
/// copy -> fallback chain, and the single writer of that copy's field.
/// <para>
/// The field has a single writer — <see cref="OnQuotaChanged"/>. <see cref="MaxSeconds"/> keeps
/// only the read side.
/// </para>
/// <para>
/// Why the cached copy sits between the live snapshot and the fallback: when a Pro client's quota
/// cannot be read mid-hop, the fallback alone could grade it at Free's limit. The copy's key
/// carries the tier, so a Pro copy never answers for a Free client.
/// </para>
/// </summary>
public sealed class RecordingLimitSource
{
    private const string ProTier = "pro";

    private readonly IPreferenceStore _prefs;
    private readonly Func<QuotaSnapshot?> _live;
    private readonly Func<string?> _account;
    private readonly Lock _lock = new();
    private CachedRecordingLimit? _cached;
    /// <summary>
    /// The remembered tier, used only when no live snapshot gives one.
    /// </summary>
    private bool _cachedIsPro;

    public RecordingLimitSource(IPreferenceStore prefs, Func<QuotaSnapshot?> live, Func<string?> account)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(account);
        _prefs = prefs;
        _live = live;
        _account = account;

        // Seed the held copy and the fallback tier from the stored preferences, so a restart with the
        // quota not yet read still grades a cached-Pro client at the Pro fallback.
        var snapshot = prefs.Load();
        _cached = CachedRecordingLimit.Read(snapshot);
        // A missing or unparseable flag seeds Free.
        _cachedIsPro = snapshot.Bool(Keys.IsPro, fallback: false);
    }

    /// <summary>The ceiling in seconds for the current account — never nonpositive, never null. The
    /// resolution itself is the pure <see cref="Resolve"/>.</summary>
    public int MaxSeconds()
    {
        // Both callbacks run outside the lock, so a slow provider never holds it. The two fields
        // are then copied together under it as one consistent pair.
        var snapshot = _live();
        var account = _account();
        CachedRecordingLimit? cached;
        bool cachedIsPro;
        lock (_lock)
        {
            cached = _cached;
            cachedIsPro = _cachedIsPro;
        }
        // Example with no live snapshot: copy {a, pro, 1800}, account a and flag true gives 1800.
        // With flag false the tier is free, the copy does not match, and the result is 60.
        return Resolve(snapshot, cached, account, cachedIsPro);
    }

    /// <summary>
    /// The rungs in the reader's order: the live limit; the cached copy under the current account
    /// and tier; the fallback for the tier. Pure.
    /// </summary>
    public static int Resolve(QuotaSnapshot? snapshot, CachedRecordingLimit? cached, string? account, bool cachedIsPro)
    {
        // 1. Live answer with a positive limit.
        if (RecordingTimeLimit.MaxSeconds(snapshot?.Entitlements?.RecordingMaxSeconds) is { } maxSeconds)
            return maxSeconds;

        // 2. The tier: the live one if present, else the one the local flag remembers.
        var tier = snapshot?.Tier ?? (cachedIsPro ? ProTier : "free");

        // 3. The held copy, under the same account and tier.
        if (cached is { } copy
            && !string.IsNullOrEmpty(account)
            && copy.Account == account
            && copy.Tier == tier
            && RecordingTimeLimit.MaxSeconds(copy.Seconds) is { } seconds)
            return seconds;

        // 4. The fallback, keyed to the tier.
        return RecordingTimeLimit.FallbackSeconds(tier == ProTier);
    }

    /// <summary>
    /// The single mutation boundary. A null quota clears the held copy and the tier flag; otherwise
    /// the tier flag follows the quota and a quota carrying a limit replaces a different held copy.
    /// </summary>
    public void OnQuotaChanged(QuotaSnapshot? quota)
    {
        if (quota == null)
        {
            // Memory is cleared first, then the store. Cleared writes an empty string rather than
            // removing the key.
            lock (_lock)
            {
                _cached = null;
                _cachedIsPro = false;
            }
            _prefs.Update(CachedRecordingLimit.Cleared);
            return;
        }

        bool changed;
        // The account callback is read before taking the lock. FromQuota gives null without an
        // account or a positive limit; then the held copy stays and only the tier flag moves.
        var fresh = CachedRecordingLimit.FromQuota(quota, _account());
        lock (_lock)
        {
            _cachedIsPro = quota.Tier == ProTier;
            // Record equality: the same account, tier and seconds count as unchanged.
            changed = fresh != null && fresh != _cached;
            if (changed) _cached = fresh;
        }
        // Mirror after the state lock. A copy equal to the held one moves nothing, so the store is
        // not touched.
        if (changed) _prefs.Update(value => fresh!.WriteTo(value));
    }

    private static class Keys
    {
        public const string IsPro = "zendalin.windows.cache.isPro";
    }
}
