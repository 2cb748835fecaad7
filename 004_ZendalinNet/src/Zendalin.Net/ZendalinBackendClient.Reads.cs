/*
 * Implements the client's read calls, each sending an HTTP GET to the backend and turning the
 * response text into a typed result. The card font and changelog calls build their own request,
 * add the common headers, send it through SendRequestAsync, check the status themselves and throw
 * an exception built from the parsed error body. The other calls pass a path to
 * SendBackendRequestAsync or GetArrayBodyAsync and give the returned text to a static parser.
 * Cursor context and capsule glow both parse the same remote config JSON.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Cards;
using Zendalin.Core.History;
using Zendalin.Core.Overlay;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sync;
using Zendalin.Core.Update;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    public async partial Task<RemoteCardFont> GetCardFontAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token fires on either the caller's cancellation or ConnectTimeout, whichever
        // comes first. Because the body read below also uses it, the timeout covers reading the
        // response too, not only connecting.
        linkedSource.CancelAfter(ConnectTimeout);
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/cards/font"));
        // No-cache makes caches revalidate, so a changed font descriptor is seen instead of a
        // stored copy.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true
        };
        ApplyCommonHeaders(request, null);
        using HttpResponseMessage response = await SendRequestAsync(http, request, linkedSource.Token, HttpCompletionOption.ResponseContentRead).ConfigureAwait(continueOnCapturedContext: false);
        // The body is read before the status check so that a failed response's text can be handed
        // to BackendError.TryParse.
        string text = await response.Content.ReadAsStringAsync(linkedSource.Token).ConfigureAwait(continueOnCapturedContext: false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateBackendException(response, BackendError.TryParse(text));
        }

        // Only reached on a success status, so the parser always gets a success body.
        return CardFontResponse.Parse(text);
    }

    /// <summary>Streams the font file at <c>font.Url</c> into <paramref name="destination"/>, at most <c>font.Bytes</c> bytes.</summary>
    public async partial Task DownloadCardFontAsync(RemoteCardFont font, string destination, CancellationToken ct)
    {
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, font.Url);
        using HttpResponseMessage response = await SendRequestAsync(longRunningHttp, request, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext: false);
        if (!response.IsSuccessStatusCode)
        {
            // No error body is parsed here, since the content is left as a stream.
            throw CreateBackendException(response, null);
        }

        // With ResponseHeadersRead the body is not buffered, so the font is read from the network
        // as it is copied.
        await using Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        // font.Bytes is passed as the cap on how much is written to destination.
        await CardFontStore.CopyCappedAsync(body, destination, font.Bytes, ct).ConfigureAwait(continueOnCapturedContext: false);
    }

    public async partial Task<IReadOnlyList<ChangelogEntry>> GetChangelogAsync(CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(backendConfig.BaseUrl, "/changelog"));
        ApplyCommonHeaders(request, null);
        using HttpResponseMessage response = await SendRequestAsync(http, request, cancellationToken, HttpCompletionOption.ResponseContentRead);
        string text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateBackendException(response, BackendError.TryParse(text));
        }

        return ChangelogEntry.ParseList(text);
    }

    private async partial Task<string> GetRemoteConfigJsonAsync(CancellationToken cancellationToken)
    {
        return (await GetRemoteConfigAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Json;
    }

    public async partial Task<CursorContextConfig> GetCursorContextAsync(CancellationToken cancellationToken)
    {
        // Parses the same remote config JSON that GetCapsuleGlowAsync uses, each with its own
        // parser.
        return CursorContextConfig.ParseConfig(await GetRemoteConfigJsonAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async partial Task<CapsuleGlow> GetCapsuleGlowAsync(CancellationToken ct)
    {
        return CapsuleGlow.ParseConfig(await GetRemoteConfigJsonAsync(ct).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<DailyUsageBucket>> GetDailyUsageAsync(int days, CancellationToken cancellationToken = default(CancellationToken))
    {
        // For example, days = 7 requests "/me/usage/daily?days=7".
        return DailyUsageBucket.ParseList(await SendBackendRequestAsync(HttpMethod.Get, $"/me/usage/daily?days={days}", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<string>> GetDictionaryAsync(CancellationToken ct = default(CancellationToken))
    {
        // Takes the string array under the "terms" property of the response object.
        return ParseStringArrayProperty(await SendBackendRequestAsync(HttpMethod.Get, "/me/dictionary", null, ct).ConfigureAwait(continueOnCapturedContext: false), "terms");
    }

    public async Task<IReadOnlyList<DictionaryTermDetail>> GetDictionaryDetailAsync(CancellationToken ct = default(CancellationToken))
    {
        return DictionaryTermDetail.ParseList(await SendBackendRequestAsync(HttpMethod.Get, "/me/dictionary/detail", null, ct).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async partial Task<IReadOnlyList<string>> GetDictionarySnapshotAsync(CancellationToken ct)
    {
        // Fetches the same path as GetDictionaryAsync, but through GetArrayBodyAsync with the
        // property name "terms", then reads "terms" from the result.
        return ParseStringArrayProperty(await GetArrayBodyAsync("/me/dictionary", "terms", ct).ConfigureAwait(continueOnCapturedContext: false), "terms");
    }

    public async Task<InteractionLogsPage> GetInteractionLogsAsync(int limit = 50, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The limit is formatted with the invariant culture, so 50 gives
        // "/me/interaction-logs?limit=50&kinds=dictate,ask,variants"; the three kinds are fixed.
        return ServerInteractionLog.Parse(await SendBackendRequestAsync(HttpMethod.Get, string.Concat("/me/interaction-logs?limit=", limit.ToString(CultureInfo.InvariantCulture), "&kinds=dictate,ask,variants"), null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<InviteSnapshot> GetInvitesAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return InviteSnapshot.Parse(await SendBackendRequestAsync(HttpMethod.Get, "/me/invites", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async Task<IReadOnlyList<KnowledgeItem>> GetKnowledgeAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return KnowledgeItem.ParseList(await SendBackendRequestAsync(HttpMethod.Get, "/me/knowledge", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
    }

    public async partial Task<IReadOnlyList<KnowledgeItem>> GetKnowledgeSnapshotAsync(CancellationToken ct)
    {
        // GetArrayBodyAsync is told the array is under "items"; its text then goes to the same
        // parser GetKnowledgeAsync uses.
        return KnowledgeItem.ParseList(await GetArrayBodyAsync("/me/knowledge", "items", ct).ConfigureAwait(continueOnCapturedContext: false));
    }
}
