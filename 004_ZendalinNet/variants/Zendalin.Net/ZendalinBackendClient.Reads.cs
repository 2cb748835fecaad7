using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Zendalin.Core;
using Zendalin.Core.Cards;
using Zendalin.Core.History;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sync;
using Zendalin.Core.Update;

namespace Zendalin.Net;

/// <summary>
/// HTTP client for the Zendalin sync backend.
/// </summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    /// <summary>
    /// <c>GET /cards/font</c> — the remote card-font settings, fetched without cache.
    /// </summary>
    public async Task<RemoteCardFont> GetCardFontAsync(
        CancellationToken cancellationToken)
    {
        // Linked source: the request stops on either caller cancellation or CardFontTimeout,
        // whichever comes first.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(CardFontTimeout);

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_options.BaseUrl, "/cards/font"));
            // no-cache asks any cache on the path to revalidate, so a stale font setting is not
            // served.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            ApplyUserIdHeader(request, null);

            // ResponseContentRead buffers the whole body before returning, and that buffering is
            // also bounded by the timeout token.
            using var response = await SendAsync(_http, request, timeout.Token, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);

            // The body is read before the status check so that a failed response's error payload
            // can go into the exception.
            if (!response.IsSuccessStatusCode)
                throw ToApiException(response, BackendError.TryParse(body));

            return CardFontResponse.Parse(body);
        }
    }

    /// <summary><c>GET /changelog</c> — the published changelog.</summary>
    public async Task<IReadOnlyList<ChangelogEntry>> GetChangelogAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_options.BaseUrl, "/changelog"));
        ApplyUserIdHeader(request, null);

        using var response = await SendAsync(_http, request, cancellationToken, HttpCompletionOption.ResponseContentRead);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw ToApiException(response, BackendError.TryParse(body));

        return ChangelogEntry.ParseList(body);
    }

    /// <summary>
    /// The raw JSON of the remote settings document — for callers that only need the body.
    /// </summary>
    public async Task<string> GetRemoteConfigJsonAsync(
        CancellationToken cancellationToken = default)
    {
        // Fetches and parses the full document; only its Json text is returned.
        RemoteConfigDocument document = await GetRemoteConfigAsync(cancellationToken);
        return document.Json;
    }

    /// <summary>The cursor context configuration.</summary>
    public async Task<CursorContextConfig> GetCursorContextConfigAsync(
        CancellationToken cancellationToken = default)
    {
        string body = await GetCursorContextJsonAsync(cancellationToken);
        return CursorContextConfig.ParseConfig(body);
    }

    /// <summary><c>GET /me/usage/daily</c> — per-day usage buckets for the last <paramref name="days"/> days.</summary>
    public async Task<IReadOnlyList<DailyUsageBucket>> GetDailyUsageAsync(
        int days,
        CancellationToken cancellationToken = default)
    {
        // days goes into the query unchecked, so the server decides the range it accepts.
        string body = await SendAsync(HttpMethod.Get, $"/me/usage/daily?days={days}", null, cancellationToken, null);
        return DailyUsageBucket.ParseList(body);
    }

    /// <summary>Feedback dictionary (words you've saved for recognition). See backend <c>/me/dictionary</c>.</summary>
    public async Task<IReadOnlyList<string>> ListDictionaryAsync(
        CancellationToken cancellationToken = default)
    {
        string body = await SendAsync(HttpMethod.Get, "/me/dictionary", null, cancellationToken, null);
        // Only the "terms" property of the response is read.
        return ParseStringList(body, "terms");
    }

    /// <summary>
    /// Details for each dictionary term. Parallel to <see cref="ListDictionaryAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<DictionaryTermDetail>> ListDictionaryDetailAsync(
        CancellationToken cancellationToken = default)
    {
        string body = await SendAsync(HttpMethod.Get, "/me/dictionary/detail", null, cancellationToken, null);
        return DictionaryTermDetail.ParseList(body);
    }

    /// <summary>Dictionary terms read through the <c>terms</c> list of <c>/me/dictionary</c>.</summary>
    public async Task<IReadOnlyList<string>> ListDictionaryTermsAsync(
        CancellationToken cancellationToken = default)
    {
        // Same endpoint and property as ListDictionaryAsync, but fetched through GetListJsonAsync.
        string body = await GetListJsonAsync("/me/dictionary", "terms", cancellationToken);
        return ParseStringList(body, "terms");
    }

    /// <summary>
    /// Account's interaction log, limited to dictate, ask and variants.
    /// </summary>
    public async Task<InteractionLogsPage> ListInteractionLogsAsync(
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // Invariant formatting keeps the number in plain digits under any culture. The kinds
        // filter is fixed, so other log kinds are never requested.
        string body = await SendAsync(
            HttpMethod.Get,
            "/me/interaction-logs?limit=" + limit.ToString(CultureInfo.InvariantCulture) + "&kinds=dictate,ask,variants",
            null,
            cancellationToken,
            null);

        return ServerInteractionLog.Parse(body);
    }

    /// <summary><c>GET /me/invites</c> — the account's invite snapshot.</summary>
    public async Task<InviteSnapshot> GetInvitesAsync(
        CancellationToken cancellationToken = default)
    {
        string body = await SendAsync(HttpMethod.Get, "/me/invites", null, cancellationToken, null);
        return InviteSnapshot.Parse(body);
    }

    /// <summary><c>GET /me/knowledge</c> — the account's knowledge items.</summary>
    public async Task<IReadOnlyList<KnowledgeItem>> ListKnowledgeItemsAsync(
        CancellationToken cancellationToken = default)
    {
        string body = await SendAsync(HttpMethod.Get, "/me/knowledge", null, cancellationToken, null);
        return KnowledgeItem.ParseList(body);
    }

    /// <summary>Knowledge items read through the <c>items</c> list of <c>/me/knowledge</c>.</summary>
    public async Task<IReadOnlyList<KnowledgeItem>> ListKnowledgeItemListAsync(
        CancellationToken cancellationToken = default)
    {
        // Reads the "items" list of the same endpoint as ListKnowledgeItemsAsync; both parse with
        // KnowledgeItem.ParseList.
        string body = await GetListJsonAsync("/me/knowledge", "items", cancellationToken);
        return KnowledgeItem.ParseList(body);
    }
}
