/*
 * Mirrors clipboard text to a backend through a persisted queue of pending changes. A one-second
 * dispatcher timer watches the clipboard sequence number and queues new, non-sensitive text as
 * "copy" changes, while RemoveClipAsync queues "remove" changes. FetchClipItemsAsync sends the
 * oldest pending change in each backend call, one pull at a time, until the queue is empty. A
 * generation counter is bumped whenever the owner or settings revision changes or state is reset,
 * and any pull started under an older generation discards its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Zendalin.App;
using Zendalin.Core;
using Zendalin.Core.Pro;
using Zendalin.Core.Settings;
using Zendalin.Net;
using Zendalin.Platform;

namespace Zendalin.App;

internal sealed class CloudClipboardSync
{
    private const string OwnerKey = "zendalin.clipboard.sync.owner";
    private const string PendingKey = "zendalin.clipboard.sync.pending";
    private const string RevisionKey = "zendalin.clipboard.settingsRevision";

    /// <summary>
    /// Matched text is never queued: one-time-code phrases in several languages, whole-word OTP or
    /// PIN keywords, private key headers, and text that is only 4 to 8 digits. Without Multiline,
    /// that digit rule needs the whole text to be the code.
    /// </summary>
    private static readonly Regex SensitivePattern = new(
        @"验证码|驗證碼|动态密码|動態密碼|校验码|校驗碼|一次性密[码碼]|認証コード|確認コード|인증\s*번호|인증\s*코드|mã\s+(?:xác\s+minh|xác\s+thực)|\b(?:otp|pin|verification[ -]code|one[ -]time[ -](?:password|code)|security[ -]code)\b|PIN[码碼]|^\s*[0-9]{4,8}\s*$|-----BEGIN [^-]*PRIVATE KEY-----",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly AppServices _services;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Limits pulls to one at a time; Poll checks CurrentCount to skip a tick instead of waiting
    /// behind a running pull.
    /// </summary>
    private readonly SemaphoreSlim _pull = new(1);
    private bool _pullNeeded;
    private uint _sequence;
    /// <summary>
    /// A pull captures this value at its start and returns nothing if it changed meanwhile.
    /// </summary>
    private long _settingsGeneration;
    /// <summary>
    /// Pushed 15 seconds ahead after a failed tick; until then copies are still queued but not
    /// pulled.
    /// </summary>
    private DateTimeOffset _retryPushAfter;

    public CloudClipboardSync(AppServices services) => _services = services;

    public string? Account => AccountKey.Of(_services.Tokens.Get());
    private string? ConsentOwner => Account is { } account
        ? _services.Config.BaseUrl.GetLeftPart(UriPartial.Authority) + "|" + account
        : null;

    public bool Enabled
    {
        get
        {
            if (ConsentOwner is null) return false;
            var prefs = _services.Preferences.Load();
            return SettingsSyncPreference.IsEnabled(prefs)
                && FeatureGate.IsOn(FeatureGate.Feature.ClipboardSync, _services.Entitlements.Current)
                && FeatureGate.IsOn(FeatureGate.Feature.SettingsSync, _services.Entitlements.Current);
        }
    }

    public void Start()
    {
        _sequence = CloudClipboardInput.GetClipboardSequenceNumber();
        SyncConsentOwner();
        // Startup has no Copy event; any record that survived a restart still needs one safe reconcile.
        _pullNeeded = LoadPending().Count > 0;
        _timer.Tick += Poll;
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        _timer.Tick -= Poll;
    }

    public void ResetSyncState()
    {
        _settingsGeneration++;
        _pullNeeded = false;
        _sequence = CloudClipboardInput.GetClipboardSequenceNumber();
        // Clearing the owner to "" makes the next SyncConsentOwner see a mismatch and record the
        // owner again.
        _services.Preferences.Update(p => p.With(OwnerKey, "").With(PendingKey, "[]"));
    }

    // Called before any remote loading starts. It closes the old owner's gate and discards queued
    // writes/reads from that account; no successful pull runs until the new owner is recorded.
    public bool SyncConsentOwner()
    {
        if (!Enabled || ConsentOwner is not { } owner) return false;
        var prefs = _services.Preferences.Load();
        string revision = prefs.String("zendalin.settings.sync.revision", "0") ?? "0";
        // A new settings revision resets the queue even when the owner is unchanged.
        if (prefs.String(OwnerKey, "") != owner || prefs.String(RevisionKey, "0") != revision)
        {
            _settingsGeneration++;
            _pullNeeded = false;
            _sequence = CloudClipboardInput.GetClipboardSequenceNumber();
            _services.Preferences.Update(p => p.With(OwnerKey, owner).With(RevisionKey, revision).With(PendingKey, "[]"));
        }
        return true;
    }

    private List<CloudClipChange> LoadPending()
    {
        // Malformed stored JSON gives an empty queue instead of throwing.
        try { return JsonSerializer.Deserialize<List<CloudClipChange>>(_services.Preferences.Load().String(PendingKey, "[]") ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    private void SavePending(List<CloudClipChange> changes)
    {
        // Only the newest 20 are stored, but the flag uses the full count: 25 changes store 20 and
        // set it true.
        _services.Preferences.Update(p => p.With(PendingKey, JsonSerializer.Serialize(changes.TakeLast(20))));
        _pullNeeded = changes.Count > 0;
    }

    public async Task<IReadOnlyList<CloudClipItem>> FetchClipItemsAsync()
    {
        if (!SyncConsentOwner() || Account is not { } account) return [];
        long generation = _settingsGeneration;
        await _pull.WaitAsync();
        try
        {
            // Each round trip sends one change; a null pending change just fetches the current
            // items.
            while (Enabled && Account == account && generation == _settingsGeneration)
            {
                var pending = LoadPending().FirstOrDefault();
                var latest = await _services.Backend.ClipboardAsync(account, pending);
                if (!Enabled || Account != account || generation != _settingsGeneration) return [];
                if (pending is null) return latest;
                // Reloading keeps any change queued while the request was in flight.
                var queued = LoadPending();
                queued.Remove(pending);
                SavePending(queued);
                // Items are returned only once the queue drains; otherwise the loop sends the next
                // change.
                if (queued.Count == 0) return latest;
            }
            return [];
        }
        finally
        {
            _pull.Release();
        }
    }

    private async void Poll(object? sender, EventArgs e)
    {
        try
        {
            var sequence = CloudClipboardInput.GetClipboardSequenceNumber();
            if (sequence != _sequence || _pullNeeded)
            {
                // While sync is off, the sequence is still consumed, so copies made then are never
                // queued later.
                if (!SyncConsentOwner()) { _sequence = sequence; return; }
                if (sequence != _sequence)
                {
                    var text = CloudClipboardInput.Read();
                    // Consume only the sequence our private read confirms, then re-read once.
                    if (CloudClipboardInput.GetClipboardSequenceNumber() != sequence) return;
                    _sequence = sequence;
                    if (!string.IsNullOrWhiteSpace(text) && text.Length <= 100_000 && !SensitivePattern.IsMatch(text))
                    {
                        var changes = LoadPending();
                        // A repeated copy moves to the end with a fresh timestamp instead of
                        // appearing twice.
                        changes.RemoveAll(c => c.Text == text);
                        changes.Add(new CloudClipChange("copy", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), text));
                        SavePending(changes);
                    }
                }
                if (_pull.CurrentCount == 0 || _retryPushAfter > DateTimeOffset.UtcNow || !_pullNeeded) return;
                await FetchClipItemsAsync();
            }
        }
        catch (Exception) { _retryPushAfter = DateTimeOffset.UtcNow.AddSeconds(15); }
    }

    public async Task RemoveClipAsync(string id)
    {
        if (!SyncConsentOwner()) return;
        var changes = LoadPending();
        // An earlier change for the same id is replaced, so only one "remove" per id is queued.
        changes.RemoveAll(c => c.Id == id);
        changes.Add(new CloudClipChange("remove", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, id));
        SavePending(changes);
        await FetchClipItemsAsync();
    }
}
