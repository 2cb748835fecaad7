/*
 * Holds the shared state of the backend client: the HTTP clients, backend config, session token
 * store, device identity and two single-slot gates, all set by the constructor before any call
 * runs. Requests get auth headers through AttachSessionToken when the token store can produce a
 * token. Retry waits report through a trace sink whose exceptions are swallowed. Dictate, ask and
 * translate calls are each wrapped in RunWithTimeoutAsync. A dictate reply becomes a DictateResult
 * built from its JSON text plus timing and quota headers. Both events swap their handler lists
 * with compare-and-swap loops, so subscribers can be added or removed from any thread without a
 * lock.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.Ask;
using Zendalin.Core.Auth;
using Zendalin.Core.Cards;
using Zendalin.Core.Dictate;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pay;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;
using Zendalin.Core.Settings;
using Zendalin.Core.Sync;
using Zendalin.Core.Update;
namespace Zendalin.Net;
/// <summary>The HTTP client every backend call goes through.</summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    private const int MaxBodyBytes = 4_000_000;
    private const string DictateEndpoint = "dictate";
    private const string AskEndpoint = "ask";
    /// <summary>
    /// Wait used between retry attempts; the constructor falls back to Task.Delay, so a caller can
    /// substitute a delay that completes at once.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> retryDelay;
    private Action<string>? retryTraceSink;
    private Action<Uri, string>? syncHeaderObserved;
    private Action<RemoteConfigDocument>? remoteConfigReceived;
    private long remoteConfigSequence;
    /// <summary>
    /// Starts as the same instance as longRunningHttp; the two differ only after UseLongRunningHttp
    /// is called.
    /// </summary>
    private HttpClient http;
    private BackendConfig backendConfig;
    private ISessionTokenStore sessionTokenStore;
    private string? learningOutboxPath;
    private readonly DeviceIdentity device;
    /// <summary>
    /// Defaults to a function that always returns false, so history sync counts as not opted out
    /// unless the caller supplies a check.
    /// </summary>
    private readonly Func<bool> historySyncOptOutCheck;
    private HttpClient longRunningHttp;
    public const string HistorySyncOptOutHeader = "X-Zendalin-History-Sync";
    public const string HistorySyncOptOutValue = "off";
    private const string BearerScheme = "Bearer";
    /// <summary>
    /// Both gates are created with one slot, so at most one caller holds each gate at a time.
    /// </summary>
    private readonly SemaphoreSlim outcomesGate;
    private readonly SemaphoreSlim outboxGate;

    public partial Task<AnnouncementList> GetAnnouncementsAsync(string placement = "app", CancellationToken ct = default);

    public partial Task PostAnnouncementEventsAsync(IReadOnlyList<AnnouncementEvent> events, CancellationToken ct = default);

    public partial Task<byte[]> DownloadAnnouncementImageAsync(AnnouncementImage image, CancellationToken ct = default);

    private void AttachSessionToken(HttpRequestMessage request)
    {
        string token;
        try
        {
            // Only SessionTokenException is caught here; any other exception from the store
            // propagates out of the request setup.
            token = sessionTokenStore.SessionToken();
        }
        catch (SessionTokenException)
        {
            // With no token available the request still goes out, just without auth headers.
            return;
        }
        ApplyAuthHeaders(request, token);
    }

    /// <summary>
    /// Unlike the two events, this is a plain field assignment, so setting it replaces any earlier
    /// sink rather than adding to it.
    /// </summary>
    public Action<string>? RetryTraceSink
    {
        get => retryTraceSink;
        set => retryTraceSink = value;
    }

    private partial Task<bool> WaitToRetryAsync(string requestLabel, HttpResponseMessage response, string? errorBody, int attempt, CancellationToken cancellationToken, CancellationToken delayCancellationToken);

    /// <summary>RFC: a delay-seconds value or an HTTP-date. Null means no server opinion.</summary>
    private static string? ReadRetryAfter(HttpResponseMessage response) =>
        response.Headers.NonValidated.TryGetValues("Retry-After", out HeaderStringValues values)
            ? values.FirstOrDefault()
            : null;

    /// <summary>Tracing must never turn a retry into a failure; a throwing sink is simply ignored.</summary>
    private void TraceRetry(string line)
    {
        // The property is read once, and a null sink means nothing is traced.
        try { RetryTraceSink?.Invoke(line); }
        catch (Exception _) { }
    }

    public partial Task<RemoteCardFont> GetCardFontAsync(CancellationToken ct = default);

    public partial Task DownloadCardFontAsync(RemoteCardFont font, string destination, CancellationToken ct = default);

    public partial Task<IReadOnlyList<ChangelogEntry>> GetChangelogAsync(CancellationToken ct = default);

    public partial Task<IReadOnlyList<CloudClipItem>> ClipboardAsync(string account, CloudClipChange? change, CancellationToken ct = default);

    public event Action<Uri, string>? SyncHeaderObserved
    {
        add
        {
            // Delegates are immutable, so Combine builds a new list; CompareExchange publishes it
            // only if no other thread changed the field since it was read, otherwise the loop
            // retries with the fresh value.
            Action<Uri, string>? current, updated;
            do
            {
                current = syncHeaderObserved;
                updated = (Action<Uri, string>?)Delegate.Combine(current, value);
            } while (Interlocked.CompareExchange(ref syncHeaderObserved, updated, current) != current);
        }
        remove
        {
            Action<Uri, string>? current, updated;
            do
            {
                current = syncHeaderObserved;
                // Removing a handler that was never added leaves the list unchanged, and removing
                // the last one leaves the field null.
                updated = (Action<Uri, string>?)Delegate.Remove(current, value);
            } while (Interlocked.CompareExchange(ref syncHeaderObserved, updated, current) != current);
        }
    }

    /// <summary>
    /// Same lock-free add and remove pattern as SyncHeaderObserved, applied to remote config
    /// subscribers.
    /// </summary>
    public event Action<RemoteConfigDocument>? RemoteConfigReceived
    {
        add
        {
            Action<RemoteConfigDocument>? current, updated;
            do
            {
                current = remoteConfigReceived;
                updated = (Action<RemoteConfigDocument>?)Delegate.Combine(current, value);
            } while (Interlocked.CompareExchange(ref remoteConfigReceived, updated, current) != current);
        }
        remove
        {
            Action<RemoteConfigDocument>? current, updated;
            do
            {
                current = remoteConfigReceived;
                updated = (Action<RemoteConfigDocument>?)Delegate.Remove(current, value);
            } while (Interlocked.CompareExchange(ref remoteConfigReceived, updated, current) != current);
        }
    }

    public partial Task<RemoteProPricing> GetProPricingAsync(CancellationToken ct = default);

    public partial Task<RemoteProOffer> GetProOfferAsync(CancellationToken ct = default);

    public partial Task<CursorContextConfig> GetCursorContextAsync(CancellationToken ct = default);

    public partial Task<CapsuleGlow> GetCapsuleGlowAsync(CancellationToken ct = default);

    private partial Task<string> GetRemoteConfigJsonAsync(CancellationToken ct);

    public partial Task<RemoteConfigDocument> GetRemoteConfigAsync(CancellationToken ct = default);

    private partial Task<string> GetArrayBodyAsync(string path, string propertyName, CancellationToken ct);

    public partial Task<IReadOnlyList<string>> GetDictionarySnapshotAsync(CancellationToken ct = default);

    public partial Task<PhraseList> GetPhraseSnapshotAsync(CancellationToken ct = default);

    public partial Task<IReadOnlyList<KnowledgeItem>> GetKnowledgeSnapshotAsync(CancellationToken ct = default);

    public ZendalinBackendClient(
        HttpClient http,
        BackendConfig config,
        ISessionTokenStore tokens,
        DeviceIdentity? device = null,
        Func<bool>? historySyncOptedOut = null,
        Func<TimeSpan, CancellationToken, Task>? retryDelay = null,
        string? learningOutboxPath = null)
    {
        this.http = http;
        backendConfig = config;
        sessionTokenStore = tokens;
        this.learningOutboxPath = learningOutboxPath;
        // Task.Delay's (TimeSpan, CancellationToken) overload matches the delegate type, so the
        // method group serves as the default.
        this.retryDelay = retryDelay ?? Task.Delay;
        // Without a supplied identity, each client instance gets its own ephemeral device
        // identity.
        this.device = device ?? DeviceIdentity.Ephemeral();
        historySyncOptOutCheck = historySyncOptedOut ?? (() => false);
        // Long-running calls share the normal client until a separate one is supplied.
        longRunningHttp = http;
        outcomesGate = new SemaphoreSlim(1, 1);
        outboxGate = new SemaphoreSlim(1, 1);
    }

    public void UseLongRunningHttp(HttpClient client)
    {
        // Rejecting null keeps longRunningHttp always usable.
        ArgumentNullException.ThrowIfNull(client);
        longRunningHttp = client;
    }

    private static partial Task<T> RunWithTimeoutAsync<T>(Func<Task<T>> operation, CancellationToken ct);

    public partial Task RequestPhoneCodeAsync(string phone, CancellationToken ct = default);

    public partial Task<StoredToken> VerifyPhoneAsync(string phone, string code, CancellationToken ct = default);

    public partial Task RequestEmailCodeAsync(string email, CancellationToken ct = default);

    public partial Task<StoredToken> VerifyEmailAsync(string email, string code, CancellationToken ct = default);

    public partial Task<BindOutcome> BindPhoneAsync(string phone, string code, bool confirmMerge = false, CancellationToken ct = default);

    public partial Task<BindOutcome> BindEmailAsync(string email, string code, bool confirmMerge = false, CancellationToken ct = default);

    private partial Task<BindOutcome> BindAccountAsync(string path, object payload, bool confirmMerge, CancellationToken ct);

    public partial Task<QuotaSnapshot> GetQuotaAsync(CancellationToken ct = default);

    public partial Task<AlipayOrder> CreateAlipayOrderAsync(string plan, CancellationToken ct = default);

    public partial Task<AlipayOrderStatus> GetAlipayOrderStatusAsync(string outTradeNo, CancellationToken ct = default);

    /// <summary>
    /// Allows 60 seconds plus half the audio length, clamped to between 60 and 300 seconds.
    /// </summary>
    public static TimeSpan DictateTimeout(int? durationMs)
    {
        // A null duration counts as zero, giving the 60-second floor.
        double seconds = (durationMs ?? 0) / 1000.0;
        // For example, 30000 ms is 30 s, so 60 + 15 gives 75 s; 480000 ms gives 60 + 240 = 300 s,
        // and anything longer stays capped at 300 s. Zero or negative durations fall to 60 s.
        return TimeSpan.FromSeconds(Math.Min(300.0, Math.Max(60.0, 60.0 + seconds * 0.5)));
    }

    public partial Task<NetworkRetryPolicy.Failure?> ProbeAsync(CancellationToken ct = default);

    /// <summary>
    /// The same token is passed both to the timeout wrapper and to the dictate call itself.
    /// </summary>
    public Task<DictateResult> DictateAsync(byte[] wav, int? durationMs, DictateContext context, CancellationToken ct = default) =>
        RunWithTimeoutAsync(() => ProcessDictateAsync(wav, durationMs, context, ct), ct);

    private partial Task<DictateResult> ProcessDictateAsync(byte[] audio, int? durationMs, DictateContext context, CancellationToken ct);

    private static DictateResult ParseDictateResponse(HttpResponseMessage response, string body, string? requestId)
    {
        using JsonDocument document = ParseJsonDocument(body, response.StatusCode);
        // The JsonDocument is disposed when the method returns, so every value is copied out as a
        // string or bool before then.
        JsonElement root = document.RootElement;
        // A missing or non-string text field fails the call with the response status code, even on
        // a 2xx reply.
        if (!root.TryGetProperty("text", out JsonElement text) || text.ValueKind != JsonValueKind.String)
            throw new BackendException((int)response.StatusCode, null);
        // Returns the first raw value of a header, or null when it is absent; timing and quota
        // parsing both use this lookup.
        Func<string, string?> header = name =>
            response.Headers.NonValidated.TryGetValues(name, out HeaderStringValues values)
                ? values.FirstOrDefault()
                : null;
        DictateTiming timing = DictateTiming.FromHeaders(header);
        QuotaHeaderSnapshot quota = QuotaHeaderSnapshot.FromHeaders(header);
        // The text element is already known to be a JSON string here, and the empty-string
        // fallback keeps the result non-null.
        return new DictateResult(text.GetString() ?? "", timing, quota)
        {
            RequestId = requestId,
            SnippetName = root.TryGetProperty("snippetName", out JsonElement snippet) && snippet.ValueKind == JsonValueKind.String
                ? snippet.GetString()
                : null,
            NotEdit = IsFlagSet(document.RootElement, "notEdit"),
            Truncated = IsFlagSet(document.RootElement, "truncated"),
        };
    }

    /// <summary>
    /// Forwards every argument unchanged into AskInternalAsync under the same timeout wrapper that
    /// dictation uses.
    /// </summary>
    public Task<AskResult> AskAsync(
        byte[] wav,
        int? durationMs,
        AskContext context,
        AskCallbacks? callbacks = null,
        AskImageParts? images = null,
        bool forceScreen = false,
        bool canCaptureScreen = false,
        CancellationToken ct = default) =>
        RunWithTimeoutAsync(() => AskInternalAsync(wav, durationMs, context, callbacks, images, forceScreen, canCaptureScreen, ct), ct);

    private partial Task<AskResult> AskInternalAsync(
        byte[] audio,
        int? durationMs,
        AskContext context,
        AskCallbacks? callbacks,
        AskImageParts? images,
        bool forceScreen,
        bool canCaptureScreen,
        CancellationToken ct);

    /// <summary>
    /// A null callbacks argument is replaced with a fresh AskCallbacks, so AskKeyboardAsync always
    /// receives a non-null instance.
    /// </summary>
    public Task<AskResult> TranslateTextAsync(string requestJson, AskCallbacks? callbacks = null, CancellationToken ct = default) =>
        RunWithTimeoutAsync(() => AskKeyboardAsync(requestJson, callbacks ?? new AskCallbacks(), ct), ct);
}
