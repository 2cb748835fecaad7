/*
 * Sends per-account requests to the backend and maps the replies. These cover display name,
 * dictionary deletions, settings pull and push, phrase mutations, announcements and a health
 * probe. Profile, dictionary, settings and phrase calls go through SendBackendRequestAsync, while
 * announcement calls build their requests here and check the status themselves. Replies that
 * cannot be parsed or are not acknowledged become a BackendException with status 200 and
 * "malformed_response". Queued dictionary deletions are pushed one at a time in list order, and
 * each is dropped from the queue only after the server echoes its mutation id.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Announcements;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi {

    public async Task<string> PatchDisplayNameAsync(string? displayName, CancellationToken cancellationToken = default) {
        string body = JsonSerializer.Serialize(new { displayName }, UnicodeJsonOptions);
        using JsonDocument doc = ParseJsonDocument(await SendBackendRequestAsync(HttpMethod.Patch, "/me", body, cancellationToken, null), HttpStatusCode.OK);
        // A missing property or a non-string value, such as JSON null, yields "" rather than null.
        return doc.RootElement.TryGetProperty("displayName", out JsonElement nameElement) && nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString() ?? "" : "";
    }

    private async Task PersistDictionaryDeletionAsync(DictionaryDeletion mutation) {
        // Each deletion is sent as a mutation with an empty added list and a single removed term.
        string body = JsonSerializer.Serialize(new { mutationId = mutation.MutationId, added = Array.Empty<string>(), removed = new[] { mutation.Term } }, UnicodeJsonOptions);
        using JsonDocument doc = ParseJsonDocument(await SendBackendRequestAsync(HttpMethod.Post, "/me/dictionary/mutations", body, CancellationToken.None, mutation.Account).ConfigureAwait(false), HttpStatusCode.OK);
        // A 200 reply counts only if it echoes the same mutation id as a string; anything else
        // throws so the caller keeps the entry.
        if (!doc.RootElement.TryGetProperty("mutationId", out JsonElement ackId)
            || ackId.ValueKind != JsonValueKind.String
            || ackId.GetString() != mutation.MutationId)
            throw new BackendException(200, new("malformed_response", "Dictionary mutation was not acknowledged"));
    }

    private async Task<bool> PushDictionaryDeletionsAsync(List<DictionaryDeletion> entries, bool persisted, string account) {
        // ToList snapshots the matching entries, so removing from entries inside the loop does not
        // break enumeration.
        foreach (DictionaryDeletion entry in entries.Where(e => e.Account == account).ToList()) {
            // Checked before every push: if the session has switched to another account, the loop
            // stops and the rest stay queued.
            if (account != AccountKey.Of(sessionTokenStore.Get())) return false;
            try { await PersistDictionaryDeletionAsync(entry).ConfigureAwait(false); }
            catch { return false; }
            entries.Remove(entry);
            // Once a write returns false, persisted stays false and later removals happen only in
            // memory. For example, with three entries, a failed write after the second leaves the
            // third removed without being written.
            if (persisted) persisted = await WriteDictionaryDeletionsAsync(entries).ConfigureAwait(false);
        }
        // True when every entry for this account was pushed, including when none matched.
        return true;
    }

    public async Task<RemoteSettings> PullSettingsAsync(string account, CancellationToken cancellationToken) {
        string json = await SendBackendRequestAsync(HttpMethod.Get, "/me/settings", null, cancellationToken, account);
        // Only JsonException is mapped; other exceptions from parsing propagate unchanged.
        try { return RemoteSettings.Parse(json); } catch (JsonException) { throw new BackendException(200, new("malformed_response", "")); }
    }

    public async Task<SettingsPushResult> PushSettingsAsync(string account, string mutationId, IReadOnlyDictionary<string, string> changes, CancellationToken cancellationToken) {
        string body = SettingsWire.PushBody(mutationId, changes);
        string json = await SendBackendRequestAsync(HttpMethod.Post, "/me/settings", body, cancellationToken, account);
        try { return SettingsPushResult.Parse(json); } catch (JsonException) { throw new BackendException(200, new("malformed_response", "")); }
    }


    /// <summary>
    /// Returns the body together with the status code so callers can tell which success status they
    /// got.
    /// </summary>
    private async Task<(string, HttpStatusCode)> SendRawRequestAsync(string path, object request, CancellationToken cancellationToken)
    {
        using HttpRequestMessage httpRequest = new(HttpMethod.Post, new Uri(backendConfig.BaseUrl, path));
        // Serializes with default options, not UnicodeJsonOptions, and adds no common headers or
        // session token.
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendRequestAsync(http, httpRequest, cancellationToken, HttpCompletionOption.ResponseContentRead);
        string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw CreateBackendException(response, BackendError.TryParse(responseText));
        return (responseText, response.StatusCode);
    }

    private async partial Task<bool> WaitToRetryAsync(
        string requestLabel,
        HttpResponseMessage response,
        string? errorBody,
        int attempt,
        CancellationToken cancellationToken,
        CancellationToken delayCancellationToken)
    {
        NetworkRetryPolicy.Failure retryFailure =
            NetworkRetryPolicy.ClassifyHttp(
                (int)response.StatusCode,
                NetworkRetryPolicy.ErrorCodeFromBody(errorBody));
        // Returns false when the policy allows no further attempt or the caller's token is already
        // cancelled.
        if (!NetworkRetryPolicy.ShouldRetry(retryFailure, attempt, false, cancellationToken.IsCancellationRequested))
            return false;
        // The wait comes from the failure class and any Retry-After value on the response.
        int delayMs = NetworkRetryPolicy.DelayMs(
            retryFailure,
            ReadRetryAfter(response));
        TraceRetry(NetworkLog.RetryLine(requestLabel, retryFailure, delayMs));
        await retryDelay(TimeSpan.FromMilliseconds(delayMs), delayCancellationToken).ConfigureAwait(false);
        // Throws if the delay token was cancelled during the wait, in case retryDelay returns
        // without throwing.
        delayCancellationToken.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>Non-throwing classifier for a connectivity probe.</summary>
    public async partial Task<NetworkRetryPolicy.Failure?> ProbeAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The probe is capped at 5 seconds on top of the caller's own token.
        timeout.CancelAfter(5000);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/health"));
            using HttpResponseMessage response = await longRunningHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // Only headers are awaited, and the body is never read.
            return null; // any HTTP status = the backend is reachable
        }
        catch (Exception exception)
        {
            // Passes the caller's cancellation state, not the timeout's, so a 5-second timeout is
            // classified differently from the caller cancelling.
            return NetworkRetryPolicy.Classify(exception, cancellationToken.IsCancellationRequested);
        }
    }

    public async partial Task<AnnouncementList> GetAnnouncementsAsync(string placement, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/me/announcements?placement=" + UrlEncode(placement)));
        // Common headers go first, and then the session token is attached.
        ApplyCommonHeaders(request, null);
        AttachSessionToken(request);
        using HttpResponseMessage response = await SendRequestAsync(http, request, ct, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        string responseText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw CreateBackendException(response, BackendError.TryParse(responseText));
        return AnnouncementList.Parse(responseText);
    }

    public async partial Task<byte[]> DownloadAnnouncementImageAsync(AnnouncementImage image, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(backendConfig.BaseUrl, image.Url));
        using HttpResponseMessage response = await SendRequestAsync(http, request, ct, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw CreateBackendException(response, null);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async partial Task PostAnnouncementEventsAsync(
        IReadOnlyList<AnnouncementEvent> events,
        CancellationToken cancellationToken)
    {
        // An empty batch sends no request.
        if (events.Count == 0) return;

        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(backendConfig.BaseUrl, "/me/announcements/events"))
        {
            Content = new StringContent(
                AnnouncementEventQueue.RequestBody(events),
                Encoding.UTF8,
                "application/json"),
        };
        ApplyCommonHeaders(request, null);
        AttachSessionToken(request);
        using HttpResponseMessage response = await SendRequestAsync(http, request, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, to build the error.
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw CreateBackendException(response, BackendError.TryParse(responseText));
        }
    }

    public async Task<PhraseList> MutatePhrasesAsync(
        string mutationId,
        IReadOnlyList<PhraseOp> ops,
        CancellationToken cancellationToken = default)
    {
        // Arguments are validated before any network call.
        if (!PhraseMutation.IsValidMutationId(mutationId))
            throw new ArgumentException("mutationId must be 1-64 visible ASCII characters", nameof(mutationId));
        ArgumentNullException.ThrowIfNull(ops);
        int operationCount = ops.Count;
        // For example, 0 or 201 operations are rejected, while 1 through 200 are accepted.
        if (operationCount is < 1 or > 200)
            throw new ArgumentException("ops must contain 1-200 operations", nameof(ops));
        string requestJson = JsonSerializer.Serialize(new
        {
            mutationId,
            ops = ops.Select(PhraseOps.ToWire).ToArray(),
        }, UnicodeJsonOptions);
        string responseJson = await SendBackendRequestAsync(
            HttpMethod.Post,
            "/me/phrases/mutations",
            requestJson,
            cancellationToken,
            null);
        // A response with no phrase list becomes a malformed_response error rather than a null
        // result.
        return PhraseList.ParseMutationResult(responseJson) ??
            throw new BackendException(200, new("malformed_response", "Phrase mutation response has no phrases"));
    }
}
