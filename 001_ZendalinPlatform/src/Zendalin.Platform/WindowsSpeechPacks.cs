/*
 * Keeps Vosk speech-recognition packs for Windows locales downloaded, verified and installed under
 * a root folder, choosing packs from an embedded catalog that a cached or freshly fetched catalog
 * may widen. PrepareAsync shares one task per pack, and Prepare runs these one at a time behind a
 * semaphore: it refreshes the catalog, installs the pack into a folder named by its SHA-256, and
 * points a per-pack ".active" file at that folder. Install streams and hashes the archive,
 * extracts a filtered copy, checks that the native library can open the model, and only then moves
 * the staging folder into place. Failures back off per hash, and Prepare falls back to whatever
 * install is already active.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zendalin.Core.Pro;

namespace Zendalin.Platform;

public sealed class WindowsSpeechPacks
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching for catalog JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    // Static so HttpClient's pool — and the 60-second idle grace below — persist.
    private static readonly HttpClient DownloadClient = new(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Restarted after every received chunk in Install, so it limits silence on the wire rather
    /// than the whole download.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Wait after the first failure of a hash: 600000 ms is 10 minutes; from the second failure on,
    /// RepeatBackoffMs (one hour) applies.
    /// </summary>
    private const long FirstBackoffMs = 600000L;
    private const long RepeatBackoffMs = 3600000L;

    private readonly string root;
    private readonly Uri catalogUrl;
    private readonly HttpClient api;
    /// <summary>
    /// Locale to pack map from the embedded catalog; it fixes which locales are offered and which
    /// pack id each must keep.
    /// </summary>
    private readonly Dictionary<string, SpeechPack> built;
    /// <summary>
    /// Replaced whole, never mutated; any later catalog must map every built-in locale to the same
    /// pack id.
    /// </summary>
    private Dictionary<string, SpeechPack> live;
    /// <summary>
    /// Starts at the default minimum, so the first Prepare fetches the catalog.
    /// </summary>
    private DateTimeOffset manifestRetryAt;
    private bool swept;
    private readonly SemaphoreSlim swap = new(1);
    private readonly object gate = new();
    private readonly Dictionary<string, Task<string>> tasks = [];
    /// <summary>
    /// Keyed by archive hash: failure count and Environment.TickCount64 of the last failure.
    /// </summary>
    private readonly Dictionary<string, (int, long)> failures = [];

    // Rough transfer progress, by locale group and percentage.
    public event Action<string[], int?, long>? TransferProgress;

    /// <summary>
    /// Optional supplier of test overrides; Effective uses an entry only if it passes the same
    /// hash, size and URL rules as catalog packs.
    /// </summary>
    public Func<IReadOnlyList<SpeechPackTestRef>>? Testing { get; set; }

    /// <summary>
    /// Clears all backoff, so the next install of any hash is tried at once.
    /// </summary>
    public void RetryNow()
    {
        lock (gate) failures.Clear();
    }

    private SpeechPack? Effective(SpeechPack builtIn)
    {
        var overrides = Testing?.Invoke();
        var o = overrides?.FirstOrDefault(x => x.Id == builtIn.Id);
        // Rejects a missing override, one equal to the offered hash, or one whose fields would
        // fail Parse's rules; null means use the offered pack.
        if ((o == null || o.Sha256 == builtIn.Sha256 || !IsSha256(o.Sha256))
            || o.Bytes is < 1 or > 167772160
            || o.Url != $"https://downloads.example/speech-packs/{o.Sha256}.zip")
            return null;
        // Keeps the built-in Id and Locales, so the override still writes the same ".active" file.
        return builtIn with { Sha256 = o.Sha256, Bytes = o.Bytes, Url = o.Url };
    }

    public WindowsSpeechPacks(string root, Uri apiBase, HttpClient api)
    {
        this.root = root;
        this.api = api;
        catalogUrl = new Uri(apiBase, "config/speech-packs");
        using var s = typeof(WindowsSpeechPacks).Assembly.GetManifestResourceStream("Zendalin.SpeechPacks.json")!;
        using var r = new StreamReader(s);
        built = Parse(r.ReadToEnd());
        live = built;
        // A cached catalog that is unreadable, malformed or incompatible is ignored and the
        // built-in map stays live.
        try { live = Compatible(File.ReadAllText(Path.Combine(root, "catalog.json"))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
    }

    private static Dictionary<string, SpeechPack> Parse(string json)
    {
        var c = JsonSerializer.Deserialize<SpeechCatalog>(json, JsonOpts);
        // The 100-pack limit counts packs of every platform, including those skipped below.
        if (c is not { Schema: 1, Revision: > 0, Packs.Length: <= 100 }) throw new InvalidDataException();
        var m = new Dictionary<string, SpeechPack>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in c.Packs)
        {
            if (p == null) throw new InvalidDataException();
            if (p.Platform != "windows") continue;
            if (!System.Text.RegularExpressions.Regex.IsMatch(p.Id ?? "", "^windows-[a-z]{2}$") || !IsSha256(p.Sha256)
                || p.Bytes is < 1 or > 167772160 || p.Url != $"https://downloads.example/speech-packs/{p.Sha256}.zip"
                || p.Locales is not { Length: >= 1 and <= 16 }) throw new InvalidDataException();
            foreach (var l in p.Locales)
                if (string.IsNullOrWhiteSpace(l) || !m.TryAdd(l, p)) throw new InvalidDataException();
        }
        return m;
    }

    private Dictionary<string, SpeechPack> Compatible(string json)
    {
        var m = Parse(json);
        // Every built-in locale must still map to the same pack id, so the live map can only add
        // locales or change a pack's hash, size and URL; Prepare relies on this when it indexes
        // live by a built-in locale.
        if (!built.All(x => m.TryGetValue(x.Key, out var p) && p.Id == x.Value.Id)) throw new InvalidDataException();
        return m;
    }

    /// <summary>
    /// Lowercase hex only, matching the Convert.ToHexStringLower output compared in Install and the
    /// folder names.
    /// </summary>
    private static bool IsSha256(string? s) => s is { Length: 64 } && s.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>
    /// Locale lookup is case-insensitive through the map's comparer.
    /// </summary>
    public bool Offered(string locale) => Environment.Is64BitProcess && built.ContainsKey(locale);

    public string? Installed(string locale)
    {
        if (!built.TryGetValue(locale, out var pack)) return null;
        try
        {
            // The ".active" file holds only the hash, which names the install folder; a folder
            // without its "ready" marker counts as not installed.
            var active = File.ReadAllText(Path.Combine(root, pack.Id + ".active"));
            var dir = Path.Combine(root, active);
            return IsSha256(active) && File.Exists(Path.Combine(dir, "ready")) ? dir : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public Task<string> PrepareAsync(string locale)
    {
        if (!Offered(locale)) return Task.FromException<string>(new NotSupportedException());
        // Tasks are keyed by pack id, so locales sharing a pack share one preparation.
        var id = built[locale].Id;
        lock (gate)
        {
            // One shared preparation runs for a pack at a time.
            if (tasks.TryGetValue(id, out var task) && !task.IsCompleted) return task;
            // A completed task, failed or not, is replaced, so calling again after a failure
            // retries.
            return tasks[id] = Task.Run(() => Prepare(locale));
        }
    }

    private async Task<string> Prepare(string locale)
    {
        await swap.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(root);
            // Once per instance, deletes staging folders left behind by interrupted installs.
            if (!swept)
            {
                swept = true;
                try { foreach (var d in Directory.GetDirectories(root, "install-*")) { try { Directory.Delete(d, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            if (DateTimeOffset.UtcNow >= manifestRetryAt)
            {
                // Set before the request, so a failed fetch is also not retried for five minutes.
                manifestRetryAt = DateTimeOffset.UtcNow.AddMinutes(5);
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    using var r = await api.GetAsync(catalogUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                    r.EnsureSuccessStatusCode();
                    // With a limit, buffering throws HttpRequestException for a body over 64 KiB;
                    // the whole fetch shares the three-second token.
                    await r.Content.LoadIntoBufferAsync(64 * 1024, cts.Token).ConfigureAwait(false);
                    var json = await r.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    var widened = Compatible(json);
                    // The cache is written only after the catalog passes the compatibility check.
                    Atomic(Path.Combine(root, "catalog.json"), json);
                    live = widened;
                }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidDataException or JsonException) { }
            }

            var p = live[locale];
            var testingPack = Effective(p);
            if (testingPack != null)
            {
                var dir = Path.Combine(root, testingPack.Sha256);
                try
                {
                    if (!File.Exists(Path.Combine(dir, "ready")))
                        await Install(testingPack, dir).ConfigureAwait(false);
                    // Rewrites the pointer only when it does not already name this folder.
                    if (Installed(locale) != dir) Atomic(Path.Combine(root, testingPack.Id + ".active"), testingPack.Sha256);
                    return dir;
                }
                catch
                {
                    // The hosted sha is discardable testing state — anything short
                    // of a verified install falls back to the offered pack.
                }
            }
            var original = Path.Combine(root, p.Sha256);
            if (!File.Exists(Path.Combine(original, "ready")))
                await Install(p, original).ConfigureAwait(false);
            if (Installed(locale) != original) Atomic(Path.Combine(root, p.Id + ".active"), p.Sha256);
            return original;
        }
        catch when (Installed(locale) != null)
        {
            return Installed(locale)!;
        }
        finally
        {
            swap.Release();
        }
    }

    private async Task Install(SpeechPack p, string dir)
    {
        lock (gate)
        {
            // Example: after two failures, Item1 is 2, so attempts within 3600000 ms of the last
            // one throw without touching the network.
            if (failures.TryGetValue(p.Sha256, out var entry) && Environment.TickCount64 - entry.Item2 < (entry.Item1 <= 1 ? FirstBackoffMs : RepeatBackoffMs))
                throw new IOException("Speech pack install is backing off after a failure");
        }
        // A unique staging folder keeps a partial download out of the hash-named folder until it
        // is complete.
        var staging = Directory.CreateDirectory(Path.Combine(root, "install-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var zip = Path.Combine(staging, "archive.zip");
            // 60 s past the last byte.
            using var cts = new CancellationTokenSource(StallTimeout);
            using var resp = await DownloadClient.GetAsync(p.Url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // A declared length that differs from the catalog size is rejected before any bytes
            // are read.
            if (resp.Content.Headers.ContentLength is { } n && n != p.Bytes) throw new InvalidDataException();
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            using var output = File.Create(zip);
            using var input = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            var buf = new byte[64 * 1024];
            int read;
            int lastPercent = -1;
            while ((read = await input.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
            {
                // Caps the body at the catalog size even when no Content-Length was sent.
                if (output.Position + read > p.Bytes) throw new InvalidDataException();
                await output.WriteAsync(buf.AsMemory(0, read), cts.Token).ConfigureAwait(false);
                cts.CancelAfter(StallTimeout);
                hash.AppendData(buf, 0, read);
                // Example: Bytes 200 and Position 150 give 75; the event fires only when the
                // integer percentage changes.
                var percent = (int)(output.Position * 100 / p.Bytes);
                if (percent != lastPercent) TransferProgress?.Invoke(p.Locales, percent, p.Bytes);
                lastPercent = percent;
            }
            // Size and hash are both checked after the stream ends, so a short or altered archive
            // is rejected.
            if (output.Position != p.Bytes || Convert.ToHexStringLower(hash.GetHashAndReset()) != p.Sha256) throw new InvalidDataException();
            // Closed before extraction, since ZipFile.OpenRead opens the same path.
            output.Close();
            Extract(zip, staging);
            File.Delete(zip);
            // Loads the extracted model once through the native library to prove it opens, then
            // frees it.
            var model = VoskModelNew(staging);
            if (model == IntPtr.Zero) throw new InvalidDataException("Cannot open speech model");
            VoskModelFree(model);
            File.WriteAllText(Path.Combine(staging, "ready"), "");
            // The "ready" marker is written first, so the moved folder is complete the moment it
            // appears.
            Directory.Move(staging, dir);
            lock (gate) failures.Remove(p.Sha256);
        }
        catch
        {
            // Increments the count and restarts the backoff clock for this hash, then rethrows for
            // Prepare.
            lock (gate) failures[p.Sha256] = ((failures.TryGetValue(p.Sha256, out var f) ? f.Item1 : 0) + 1, Environment.TickCount64);
            throw;
        }
        finally
        {
            // A null percentage tells listeners the transfer ended, whatever the outcome.
            TransferProgress?.Invoke(p.Locales, null, p.Bytes);
            // After a successful move the staging path no longer exists, so only failed attempts
            // are deleted here.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static void Atomic(string path, string text)
    {
        var tmp = path + "." + Guid.NewGuid().ToString("N");
        // The move replaces the target in one step, so readers see the old or the new text; the
        // finally removes the temp file if the write or move failed, and File.Delete does nothing
        // once it has been moved.
        try { File.WriteAllText(tmp, text); File.Move(tmp, path, true); }
        finally { File.Delete(tmp); }
    }

    private static void Extract(string zip, string dest)
    {
        using var a = ZipFile.OpenRead(zip);
        // 256L << 20 is 268435456 bytes, reduced by each kept entry's length.
        var budget = 256L << 20;
        if (a.Entries.Count > 500) throw new InvalidDataException();
        string? prefix = null;
        foreach (var e in a.Entries)
        {
            if (e.Name.Length == 0) continue; // directory
            var segs = e.FullName.Split('/');
            // Each segment must start with a letter or digit, which rules out "." and ".."
            // segments; entries must lie inside a folder.
            if (segs.Length < 2 || segs.Any(s => !System.Text.RegularExpressions.Regex.IsMatch(s, @"\A[A-Za-z0-9][A-Za-z0-9_.-]*\z"))) throw new InvalidDataException();
            prefix ??= segs[0];
            // All entries must share the first entry's top folder, which is dropped when paths are
            // rebuilt under dest.
            if (prefix != segs[0] || e.Length > budget) throw new InvalidDataException();
            // Only these subfolders of the model are extracted; other entries are skipped without
            // reading.
            var keep = segs[1] is "am" or "conf" or "graph" or "ivector" or "README";
            if (!keep) continue;
            var rel = Path.Combine(segs.Skip(1).ToArray());
            var target = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = e.Open();
            // CreateNew throws if the path already exists, so duplicate entries fail extraction.
            using var output = new FileStream(target, FileMode.CreateNew);
            var buf = new byte[64 * 1024];
            int read;
            while ((read = input.Read(buf, 0, buf.Length)) > 0)
            {
                // Decompressed output may not exceed the entry's declared length, nor fall short
                // of it below.
                if (output.Position + read > e.Length) throw new InvalidDataException();
                output.Write(buf, 0, read);
            }
            if (output.Length != e.Length) throw new InvalidDataException();
            budget -= e.Length;
        }
        // Without these two files the folder is not treated as a model.
        foreach (var m in new[] { "am/final.mdl", "conf/model.conf" })
            if (!File.Exists(Path.Combine(dest, m))) throw new InvalidDataException();
    }

    [DllImport("libvosk", EntryPoint = "vosk_model_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr VoskModelNew([MarshalAs(UnmanagedType.LPStr)] string path);
    [DllImport("libvosk", EntryPoint = "vosk_model_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void VoskModelFree(IntPtr model);

    /// <summary>
    /// Sha256 both verifies the download and names the install folder; Locales is passed to
    /// TransferProgress listeners.
    /// </summary>
    private sealed record SpeechPack(string Id, string Platform, string[] Locales, string Sha256, long Bytes, string Url);

    private sealed record SpeechCatalog(int Schema, long Revision, SpeechPack[] Packs);
}
