/*
 * Reads account data from the backend's /me endpoints and from the /config document, turning each
 * response body into a core model type. Most reads go through SendBackendRequestAsync and pass the
 * returned string to a static Parse or ParseList. The quota and remote-config reads build their
 * own requests so they control headers and error handling. Pro offer and pricing are both parsed
 * from the same remote config JSON.
 */
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.I18n;
using Zendalin.Core.Pay;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sync;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    public async Task<IReadOnlyList<UserMemory>> GetMemoriesAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/memories", null, ct, null);
        return UserMemory.ParseList(body);
    }

    /// <summary>
    /// Unlike GetPhrasesAsync, this fetches the body through GetArrayBodyAsync with the "phrases"
    /// key before parsing.
    /// </summary>
    public async partial Task<PhraseList> GetPhraseSnapshotAsync(CancellationToken ct)
    {
        var body = await GetArrayBodyAsync("/me/phrases", "phrases", ct);
        return PhraseList.Parse(body);
    }

    public async Task<PhraseList> GetPhrasesAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/phrases", null, ct, null);
        return PhraseList.Parse(body);
    }

    public async Task<PhraseList> SavePhrasesAsync(PhraseList list, CancellationToken ct = default)
    {
        // Each phrase becomes an anonymous object, so the JSON carries lowercase id, name and body
        // fields, wrapped as { "phrases": [...] }.
        var phrases = list.Phrases.Select(phrase => new { id = phrase.Id, name = phrase.Name, body = phrase.Body });
        var body = await SendBackendRequestAsync(HttpMethod.Post, "/me/phrases", JsonSerializer.Serialize(new { phrases }, UnicodeJsonOptions), ct, null);
        // The backend's response is parsed, so the caller gets the list the server returned rather
        // than the one it sent.
        return PhraseList.Parse(body);
    }

    public async Task<IReadOnlyList<string>> GetPresetOrderAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/preset-order", null, ct, null);
        return ParseStringListOrNull(body, "ids");
    }

    public async partial Task<RemoteProOffer> GetProOfferAsync(CancellationToken ct)
    {
        var body = await GetRemoteConfigJsonAsync(ct);
        return RemoteProOffer.ParseConfig(body);
    }

    public async partial Task<RemoteProPricing> GetProPricingAsync(CancellationToken ct)
    {
        var body = await GetRemoteConfigJsonAsync(ct);
        return RemoteProPricing.ParseConfig(body);
    }

    public async partial Task<QuotaSnapshot> GetQuotaAsync(CancellationToken ct)
    {
        // The session token is read once and sent in the auth headers.
        var token = sessionTokenStore.SessionToken();
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/me/quota"));
        ApplyAuthHeaders(request, token);
        using var response = await SendRequestAsync(http, request, ct, HttpCompletionOption.ResponseContentRead);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // On a non-success status, any error detail in the body is folded into the thrown
            // exception.
            throw CreateBackendException(response, BackendError.TryParse(body));
        }

        using var document = ParseJsonDocument(body, response.StatusCode);
        try
        {
            return QuotaSnapshot.Parse(document.RootElement);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A body that parses as JSON but not as a quota snapshot becomes a BackendException
            // with the response status and no error detail; cancellation is excluded so it still
            // propagates unchanged.
            throw new BackendException((int)response.StatusCode, null);
        }
    }

    public async partial Task<RemoteConfigDocument> GetRemoteConfigAsync(CancellationToken ct)
    {
        // Interlocked.Increment gives each call its own increasing number even when calls overlap,
        // and that number is stored on the returned document.
        var syncSequence = Interlocked.Increment(ref remoteConfigSequence);
        // The language tag is read before the await, so the document records the language in
        // effect when the request started.
        var languageTag = L.LanguageTag;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/config"));
        // Passing null sends only the common headers, without a session token.
        ApplyCommonHeaders(request, null);
        using var response = await SendRequestAsync(http, request, ct, HttpCompletionOption.ResponseContentRead);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateBackendException(response, BackendError.TryParse(body));
        }

        var document = new RemoteConfigDocument(
            body,
            response.RequestMessage?.RequestUri ?? request.RequestUri,
            languageTag,
            response.Headers.TryGetValues("X-Zendalin-Sync", out var syncValues) ? syncValues.FirstOrDefault() : null,
            syncSequence);

        try
        {
            // The body is parsed only to check its root; malformed JSON is ignored, and the
            // document is still returned without raising remoteConfigReceived.
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.ValueKind == JsonValueKind.Object)
            {
                remoteConfigReceived?.Invoke(document);
            }
        }
        catch (JsonException)
        {
        }

        return document;
    }

    public async Task<IReadOnlyList<Skill>> GetSkillsAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/skills", null, ct, null);
        return Skill.ParseList(body);
    }

    public async Task<IReadOnlyList<Soul>> GetSoulsAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/souls", null, ct, null);
        return Soul.ParseList(body);
    }

    public async Task<UserStats> GetStatsAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/stats", null, ct, null);
        return UserStats.Parse(body);
    }

    public async Task<IReadOnlyList<Soul>> GetSystemSoulsAsync(CancellationToken ct = default)
    {
        var body = await SendBackendRequestAsync(HttpMethod.Get, "/me/system-souls", null, ct, null);
        return Soul.ParseList(body);
    }
}
