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

    public async Task<string> PatchUserDisplayNameAsync(string? displayName, CancellationToken cancellationToken = default) {
        string body = JsonSerializer.Serialize(new { displayName }, UnicodeJsonOptions);
        using JsonDocument doc = ParseJsonDocument(await SendBackendRequestAsync(HttpMethod.Patch, "/me", body, cancellationToken, null), HttpStatusCode.OK);
        return doc.RootElement.TryGetProperty("displayName", out JsonElement nameElement) && nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString() ?? "" : "";
    }

    private async Task PersistDictionaryDeletionAsync(DictionaryDeletion mutation) {
        string body = JsonSerializer.Serialize(new { acknowledgedMutationIds = Array.Empty<string>(), failedMutationId = mutation.MutationId, conflictedMutationIds = Array.Empty<string>(), conflictedTerms = new[] { mutation.Term } }, UnicodeJsonOptions);
        using JsonDocument doc = ParseJsonDocument(await SendBackendRequestAsync(HttpMethod.Post, "/me/dictionary/mutations", body, CancellationToken.None, mutation.Account).ConfigureAwait(false), HttpStatusCode.OK);
        if (!doc.RootElement.TryGetProperty("mutationId", out JsonElement ackId)
            || ackId.ValueKind != JsonValueKind.String
            || ackId.GetString() != mutation.MutationId)
            throw new BackendException(200, new("malformed_response", "Dictionary mutation was not acknowledged"));
    }

    public async Task<RemoteSettings> GetSettingsAsync(string? fallback, CancellationToken cancellationToken = default) {
        string json = await SendBackendRequestAsync(HttpMethod.Get, "/me/settings", null, cancellationToken, fallback);
        try { return RemoteSettings.Parse(json); } catch (JsonException) { throw new BackendException(200, new("malformed_response", "")); }
    }

    public async Task<SettingsPushResult> PushSettingsAsync(string? fallback, string changedKeysJson, IReadOnlyDictionary<string, string?> clientUpdatedAt, CancellationToken cancellationToken = default) {
        string body = SettingsWire.PushBody(changedKeysJson, clientUpdatedAt);
        string json = await SendBackendRequestAsync(HttpMethod.Post, "/me/settings", body, cancellationToken, fallback);
        try { return SettingsPushResult.Parse(json); } catch (JsonException) { throw new BackendException(200, new("malformed_response", "")); }
    }


    private async Task<(string, HttpStatusCode)> SendRawRequestAsync(string path, object request, CancellationToken cancellationToken)
    {
        using HttpRequestMessage httpRequest = new(HttpMethod.Post, new Uri(backendConfig.BaseUrl, path));
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendRequestAsync(http2, httpRequest, cancellationToken, HttpCompletionOption.ResponseContentRead);
        string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw CreateBackendException(response, BackendError.TryParse(responseText));
        return (responseText, response.StatusCode);
    }

    private async Task<bool> SendWithRetryAsync(
        string requestLabel,
        HttpResponseMessage response,
        string errorBody,
        int attempt,
        CancellationToken cancellationToken,
        CancellationToken delayCancellationToken)
    {
        NetworkRetryPolicy.Failure retryFailure =
            NetworkRetryPolicy.ClassifyHttp(
                (int)response.StatusCode,
                NetworkRetryPolicy.ErrorCodeFromBody(errorBody));
        if (!NetworkRetryPolicy.ShouldRetry(retryFailure, attempt, false, cancellationToken.IsCancellationRequested))
            return false;
        int delayMs = NetworkRetryPolicy.DelayMs(
            retryFailure,
            ReadRetryAfter(response));
        TraceRetry(NetworkLog.RetryLine(requestLabel, retryFailure, delayMs));
        await retryDelay(TimeSpan.FromMilliseconds(delayMs), delayCancellationToken).ConfigureAwait(false);
        delayCancellationToken.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>Non-throwing classifier for a connectivity probe.</summary>
    public async Task<NetworkRetryPolicy.Failure?> ProbeConnectivityAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(5000);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/health"));
            using HttpResponseMessage response = await longRunningHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            return null; // any HTTP status = the backend is reachable
        }
        catch (Exception exception)
        {
            return NetworkRetryPolicy.Classify(exception, cancellationToken.IsCancellationRequested);
        }
    }

    public async Task ReportAnnouncementEventsAsync(
        IReadOnlyList<AnnouncementEvent> events,
        CancellationToken cancellationToken = default)
    {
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
        using HttpResponseMessage response = await SendRequestAsync(http2, request, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw CreateBackendException(response, BackendError.TryParse(responseText));
        }
    }

    public async Task<PhraseList> MutatePhrasesAsync(
        string mutationId,
        IReadOnlyList<PhraseOp> ops,
        CancellationToken cancellationToken = default)
    {
        if (!PhraseMutation.IsValidMutationId(mutationId))
            throw new ArgumentException("mutationId must be 1-64 visible ASCII characters", nameof(mutationId));
        ArgumentNullException.ThrowIfNull(ops);
        int operationCount = ops.Count;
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
        return PhraseList.ParseMutationResult(responseJson) ??
            throw new BackendException(200, new("malformed_response", "Phrase mutation response has no phrases"));
    }
}
