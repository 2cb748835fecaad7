/*
 * Holds the current remote configuration document. At construction it restores a validated copy
 * from preferences, and afterwards it replaces that copy only through Accept, which checks host,
 * language and JSON shape and rejects older request ids. Observe starts a refresh when a response
 * header carries a config hash other than the accepted one. OnUseAsync and RefreshAsync start one
 * after a quiet period, when no document is current, or once the fallback interval has passed. All
 * mutable state sits behind gate, and at most one fetch runs at a time; callers that arrive
 * meanwhile share its task.
 */
using System.Globalization;
using System.Text.Json;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Sync;

/// <summary>
/// Keeps the remote configuration document current. Each fetched document is validated
/// fully before it becomes current and is cached for the next launch. A refresh starts
/// when a response header reports a new config hash, or when the fallback interval has
/// passed. Failures never change the current document.
/// </summary>
public sealed class RemoteConfigRefresh : IDisposable
{
    /// <summary>
    /// Required length of a hash slice in the sync header; values of any other length are ignored
    /// by Parse.
    /// </summary>
    public const int HashLength = 12;
    public const int MinRetrySeconds = 60;
    /// <summary>
    /// Seconds without a recognized sync header after which OnUseAsync forces a refresh.
    /// </summary>
    public const int QuietProbeSeconds = 300;
    public const string HeaderName = "X-Zendalin-Sync";
    public const string CacheKey = "zendalin.windows.config.cache";
    public static readonly string[] Domains = ["config", "me", "dict"];
    public static readonly TimeSpan FallbackInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Completed with the host key and the current language, so each origin and language keeps its
    /// own last-attempt time.
    /// </summary>
    private const string AttemptKeyPrefix = "zendalin.windows.config.attempt.";

    private readonly object gate = new();
    private readonly IPreferenceStore prefs;
    private readonly Uri origin;
    private readonly Func<string> language;
    private readonly Func<CancellationToken, Task<RemoteConfigDocument>> fetch;
    private readonly Func<DateTimeOffset> now;
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Non-null only while a refresh runs; the refresh task clears it in its finally block under
    /// gate.
    /// </summary>
    private Task<bool>? inFlight;
    private DateTimeOffset? lastAttempt;
    /// <summary>
    /// Set only by Accept in this process and never restored from the cache, so the first unforced
    /// refresh after launch is not held back by the fallback interval.
    /// </summary>
    private DateTimeOffset? lastAccepted;
    /// <summary>
    /// Last time a response carried any recognized slice, or OnUseAsync started a forced probe.
    /// </summary>
    private DateTimeOffset? quietProbe;
    private RemoteConfigDocument? current;
    private string? acceptedHash;
    /// <summary>
    /// Starts at zero on each launch, even when a cached document is restored.
    /// </summary>
    private long acceptedRequestId;
    private bool disposed;

    public RemoteConfigRefresh(
        IPreferenceStore prefs, Uri origin, Func<string> language,
        Func<CancellationToken, Task<RemoteConfigDocument>> fetch,
        Func<DateTimeOffset>? now = null)
    {
        this.prefs = prefs;
        this.origin = origin;
        this.language = language;
        this.fetch = fetch;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        try
        {
            // A missing entry gives an empty string, which Deserialize rejects with JsonException;
            // the catch then treats it as no cache, and the attempt time below is not read either.
            var decoded = JsonSerializer.Deserialize<RemoteConfigDocument>(prefs.Load().String(CacheKey, ""));
            if (decoded != null && Validates(decoded))
            {
                current = decoded;
                acceptedHash = Parse(decoded.SyncHeader).GetValueOrDefault("config");
            }
            // The value is whole Unix seconds written by StartRefresh, parsed culture-invariantly
            // so a locale decimal separator cannot misread it.
            if (double.TryParse(
                prefs.Load().String(AttemptKey, null),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                lastAttempt = DateTimeOffset.UnixEpoch.AddSeconds(seconds);
            }
        }
        catch (Exception e) when (e is JsonException or ArgumentException or FormatException)
        {
            // A corrupt cache behaves exactly like no cache.
        }
    }

    /// <summary>
    /// Evaluated on each use, so after a language change the attempt time is read and written under
    /// a different entry.
    /// </summary>
    private string AttemptKey => AttemptKeyPrefix + HostKey(origin) + "." + language();
    public RemoteConfigDocument? Current { get { lock (gate) return current; } }

    /// <summary>The running refresh, or a completed task when none is running.</summary>
    public Task<bool> Idle { get { lock (gate) return inFlight ?? Task.FromResult(true); } }

    /// <summary>Fires after a newer document became current.</summary>
    public event Action<RemoteConfigDocument>? Changed;

    /// <summary>
    /// Authority includes a non-default port, so the same host on another port counts as a
    /// different origin; letter case is ignored.
    /// </summary>
    public static string HostKey(Uri origin) => origin.Authority.ToLowerInvariant();

    /// <summary>
    /// Only known, well-formed slices are recognized: a value that is not a hex hash of
    /// the expected length counts as no hash rather than a change.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(string? header)
    {
        var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var segment in (header ?? "").Split(';'))
        {
            // Splits at the first '=' only; a segment without one, such as an empty trailing
            // segment, is skipped.
            var parts = segment.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }
            var key = parts[0].Trim();
            var value = parts[1].Trim().ToLowerInvariant();
            // Example: "config=ABCDEF012345; dict=12ab" yields only config mapped to abcdef012345,
            // because the dict value has four characters.
            if (Domains.Contains(key) && value.Length == HashLength
                && value.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9'))
            {
                // When a key repeats, the first occurrence wins.
                parsed.TryAdd(key, value);
            }
        }
        return parsed;
    }

    private bool Validates(RemoteConfigDocument document)
    {
        // Requires the same host key and the language current now, so a cache written for another
        // language is discarded at construction.
        if (document.Origin == null || !document.Origin.IsAbsoluteUri || string.IsNullOrWhiteSpace(document.Json)
            || HostKey(document.Origin) != HostKey(origin) || document.Language != language())
        {
            return false;
        }
        try
        {
            using var parsed = JsonDocument.Parse(document.Json);
            return parsed.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Validate and activate one document.</summary>
    public bool Accept(RemoteConfigDocument doc)
    {
        if (!Validates(doc))
        {
            return false;
        }
        Action<RemoteConfigDocument>? notify;
        lock (gate)
        {
            // Once a newer request has been accepted, a document from an older one is refused even
            // if that fetch finishes later. After Dispose, nothing is accepted.
            if (disposed || doc.RequestId < acceptedRequestId)
            {
                return false;
            }
            // Accepting the current document again reports success without rewriting the cache or
            // raising Changed. An equal request id with a different document still replaces it.
            if (doc.RequestId == acceptedRequestId && current == doc)
            {
                return true;
            }
            // If writing the cache throws, current and the other fields stay unchanged.
            prefs.Update(s => s.With(CacheKey, JsonSerializer.Serialize(doc)));
            acceptedRequestId = doc.RequestId;
            current = doc;
            acceptedHash = Parse(doc.SyncHeader).GetValueOrDefault("config");
            lastAccepted = now();
            notify = Changed;
        }
        // Handlers run outside gate, and their exceptions are swallowed, so a subscriber cannot
        // make the accept fail.
        try { notify?.Invoke(doc); } catch (Exception) { }
        return true;
    }

    /// <summary>One passive config probe per response, same host only.</summary>
    public void Observe(Uri origin, string? header)
    {
        if (HostKey(origin) != HostKey(this.origin))
        {
            return;
        }
        var observed = Parse(header);
        // A header with no recognized slice does not count as sync activity and leaves quietProbe
        // untouched.
        if (observed.Count == 0)
        {
            return;
        }
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            // Any recognized slice, even one without config, postpones the forced probe in
            // OnUseAsync.
            quietProbe = now();
            if (!observed.TryGetValue("config", out var hash) || hash == acceptedHash || inFlight != null)
            {
                return;
            }
            // Header-triggered refreshes are limited to one per 60 seconds. An attempt at 100 s
            // and a header at 130 s are 30 s apart, so nothing starts. A last attempt dated in the
            // future lifts the limit.
            if (lastAttempt is { } last && now() >= last && now() - last < TimeSpan.FromSeconds(MinRetrySeconds))
            {
                return;
            }
            StartRefresh();
        }
    }

    public Task<bool> RefreshAsync(bool force = false)
    {
        lock (gate)
        {
            if (disposed)
            {
                return Task.FromResult(false);
            }
            if (inFlight != null)
            {
                return inFlight;
            }
            // Unforced calls within six hours of the last accept return true without fetching.
            if (!force && lastAccepted is { } last && now() >= last && now() - last < FallbackInterval)
            {
                return Task.FromResult(true);
            }
            return StartRefresh();
        }
    }

    /// <summary>
    /// Called on each use: forces a refresh when no document is current or when no
    /// response has carried the sync header for 300 seconds.
    /// </summary>
    public Task<bool> OnUseAsync()
    {
        lock (gate)
        {
            if (disposed)
            {
                return Task.FromResult(false);
            }
            // The probe is due when nothing has been observed yet, when the clock went back, or
            // after 300 s; a probe at 0 s and a call at 299 s is not due.
            var probeDue = quietProbe is not { } probe || now() < probe
                || now() - probe >= TimeSpan.FromSeconds(QuietProbeSeconds);
            if (probeDue)
            {
                quietProbe = now();
            }
            // Calling RefreshAsync while holding gate works because the lock is reentrant.
            return RefreshAsync(force: probeDue || current == null);
        }
    }

    /// <summary>Requires the gate.</summary>
    private Task<bool> StartRefresh()
    {
        // Set before the task starts, so the limit in Observe sees this attempt at once.
        lastAttempt = now();
        inFlight = Task.Run(async () =>
        {
            // Record the attempt first, so a killed or failed probe still counts.
            prefs.Update(s => s.With(AttemptKey, lastAttempt!.Value.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture)));
            try
            {
                // Fetch failures, including cancellation by Dispose, return false and leave the
                // current document as it is.
                return Accept(await fetch(cts.Token).ConfigureAwait(false));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The caller holds gate while assigning inFlight, so this cannot clear it before
                // that assignment, even if the task finishes at once.
                lock (gate)
                {
                    inFlight = null;
                }
            }
        });
        return inFlight;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
        }
        cts.Cancel();
    }
}
