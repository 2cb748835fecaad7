/*
 * These methods read the signed-in account's data from backend paths and turn each response into
 * the matching model through that type's own parser. Most calls go through the shared helpers. The
 * phrase save is the only write: it posts a JSON body and parses the reply. GetQuotaAsync and
 * DownloadConfigAsync build their requests by hand, read the whole body, and raise a
 * BackendException on a non-success status before they parse anything. Each config download gets a
 * rising generation number and the current language tag, and it goes to an optional filter before
 * it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core;
using Zendalin.Core.I18n;
using Zendalin.Core.Pay;
using Zendalin.Core.Profile;
using Zendalin.Core.Receipts;
using Zendalin.Core.Settings;
using Zendalin.Core.Sync;
using Zendalin.Core.Update;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    public async Task<IReadOnlyList<UserMemory>> ListMemoriesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return UserMemory.ParseList(await this.SendForStringAsync(HttpMethod.Get, "/me/memories", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<PhraseList> ListPhrasesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return PhraseList.Parse(await this.SendForStringAsync(HttpMethod.Get, "/me/phrases", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<PhraseList> SavePhrasesAsync(PhraseList list, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The body is built by concatenation, so the serialized phrase array becomes the value of
        // "phrases". A null list passes null to SerializeStrings. The server's reply, not the
        // input, becomes the returned list.
        return PhraseList.Parse(await this.PostJsonAsync("/me/phrases", "{\"phrases\":" + PhraseList.SerializeStrings(list?.Phrases) + "}", cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<Soul>> ListSoulsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return Soul.ParseList(await this.SendForStringAsync(HttpMethod.Get, "/me/souls", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<Skill>> ListSkillsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return Skill.ParseList(await this.SendForStringAsync(HttpMethod.Get, "/me/skills", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<Soul>> ListSystemSoulsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return Soul.ParseList(await this.SendForStringAsync(HttpMethod.Get, "/me/system-souls", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<UserStats> GetStatsAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return UserStats.Parse(await this.SendForStringAsync(HttpMethod.Get, "/me/stats", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<string>> ListPresetOrderAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // The order comes back as the string array under the "ids" key of the response object.
        return ZendalinBackendClient.ReadStringArray(await this.SendForStringAsync(HttpMethod.Get, "/me/preset-order", null, cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false), "ids");
    }

    public async Task<RemoteProOffer> ProOfferAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // Offer and pricing both parse the config JSON, and each call fetches that JSON again
        // through GetConfigJsonAsync.
        return RemoteProOffer.ParseConfig(await this.GetConfigJsonAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<RemoteProPricing> ProPricingAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return RemoteProPricing.ParseConfig(await this.GetConfigJsonAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    /// <summary>GET /me/quota</summary>
    /// <exception cref="T:Zendalin.Core.BackendException">服务端拒绝时携带状态码与错误码。</exception>
    public async Task<QuotaSnapshot> GetQuotaAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // The session token is read once, before the request is built, and AttachSession puts it
        // on this request.
        string sessionToken = this._session.SessionToken();
        using HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(this._options.BaseUrl, "/me/quota"));
        this.AttachSession(httpRequestMessage, sessionToken);
        using HttpResponseMessage response = await SendRequestAsync(this._httpClient, httpRequestMessage, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(continueOnCapturedContext: false);
        // The body is read before the status check so that an error response can be parsed into a
        // BackendError.
        string text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (!response.IsSuccessStatusCode)
        {
            throw ToBackendException(response, BackendError.TryParse(text));
        }
        using JsonDocument json = ParseJson(text, response.StatusCode);
        try
        {
            return QuotaSnapshot.Parse(json.RootElement);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any parse failure except cancellation becomes a BackendException that carries the
            // success status code and no error detail. Cancellation still propagates unchanged.
            throw new BackendException((int)response.StatusCode, null);
        }
    }

    public async Task<RemoteConfigDocument> DownloadConfigAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // Interlocked.Increment gives overlapping downloads distinct, increasing numbers. For
        // example, two concurrent calls starting from 0 receive 1 and 2.
        long generation = Interlocked.Increment(ref this._configGeneration);
        // The tag is captured before the await, so the document records the language in effect
        // when the request was sent.
        string text = L.LanguageTag;
        using HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(this._options.BaseUrl, "/config"));
        // No session token is read for this request, and headers are attached with null.
        AttachHeaders(httpRequestMessage, null);
        using HttpResponseMessage asJson = await SendRequestAsync(this._httpClient, httpRequestMessage, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(continueOnCapturedContext: false);
        string text2 = await asJson.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (!asJson.IsSuccessStatusCode)
        {
            throw ToBackendException(asJson, BackendError.TryParse(text2));
        }
        // The document keeps the URI of the request that produced the response and falls back to
        // the original request's URI. It keeps only the first X-Zendalin-Sync header value, or
        // null.
        RemoteConfigDocument remoteConfigDocument = new RemoteConfigDocument(text2, asJson.RequestMessage?.RequestUri ?? httpRequestMessage.RequestUri, text, asJson.Headers.TryGetValues("X-Zendalin-Sync", out var values) ? values.FirstOrDefault() : null, generation);
        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(text2, default(JsonDocumentOptions));
            // The filter runs only when the root is a JSON object. Invalid JSON is swallowed, and
            // the document is still returned without going through the filter.
            if (jsonDocument.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The filter is optional. When it is null the document is returned as downloaded.
                this._incomingConfigFilter?.Invoke(remoteConfigDocument);
            }
        }
        catch (JsonException)
        {
        }
        return remoteConfigDocument;
    }
}
