/*
 * Reads a dictation server-sent-event stream into one result, and sends small authenticated JSON
 * calls for knowledge items, skill and soul order, sign-in codes and the active soul. The
 * knowledge, reorder and active-soul calls go through RequestAsync, which picks a token, builds
 * the request and turns a failed status into an exception. RequestAsync sends through SendAsync,
 * which adds a locale header, reports the sync header for responses from the configured host, and
 * lets renewal headers update the stored token after a successful bearer call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core;
using Zendalin.Core.Dictate;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sse;
using Zendalin.Core.Sync;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    /// <summary>
    /// Reads the body in 8 KiB chunks and passes each parsed event to Feed. If an error event was
    /// seen, it is thrown even when a done result also arrived. If no usable done event came, the
    /// result is a 502 server_busy error.
    /// </summary>
    private static async Task<DictateResult> ReadDictateStreamAsync(StreamState state, string? before, Action<string>? onText, HttpResponseMessage res, CancellationToken ct)
    {
        DictateResult? result = null;
        BackendError? terminal = null;
        var parser = new SseByteParser();

        void Feed(SseEvent e)
        {
            switch (e.Event)
            {
                case "done" when DictateResult.Decode(e.Data) is { } parsed:
                    result = parsed;
                    break;
                // A correction applies only after a done result and only when Before is null. For
                // example, done with Text "helo" and then corrected with After "hello" gives
                // "hello". A corrected event that arrives before done is dropped.
                case "corrected" when DictateCorrected.Decode(e.Data) is { } c && c.Before is null && result is not null:
                    result = result with { Text = c.After };
                    break;
                // Only the last error event is kept. It is thrown after the whole stream has been
                // read, not when it arrives.
                case "error" when BackendError.TryParse(e.Data) is { } err:
                    terminal = err;
                    break;
            }
        }

        await using (var body = await res.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[8 * 1024];
            while (true)
            {
                int n = await body.ReadAsync(buffer, ct);
                if (n > 0)
                {
                    parser.Append(buffer.AsSpan(0, n));
                    foreach (var e in parser.Drain(false))
                        Feed(e);
                }
                else
                {
                    break;
                }
            }
            // After the read loop ends, Drain runs once more with true so the parser can hand out
            // whatever it still holds.
            foreach (var e in parser.Drain(true))
                Feed(e);
        }

        if (terminal is not null)
            throw new BackendException(terminal.Status, new BackendError(terminal.Code, terminal.Message).WithMessageLang(terminal.Lang));

        return result ?? throw new BackendException(502, new BackendError("server_busy", BackendException.ServiceUnavailableMessage));
    }

    public async Task<KnowledgeItem> RefetchKnowledgeAsync(string id, CancellationToken ct) =>
        KnowledgeItem.ParseItemResponse(await RequestAsync(HttpMethod.Post, "/me/knowledge/" + EscapeSegment(id) + "/refetch", "{}", ct));

    public async Task ReorderSkillsAsync(IReadOnlyList<int> ids, CancellationToken ct)
    {
        // Uses default serializer options, unlike the soul calls below.
        string body = JsonSerializer.Serialize(new { ids });
        await RequestAsync(HttpMethod.Post, "/me/skills/reorder", body, ct);
    }

    public async Task ReorderSoulsAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        string body = JsonSerializer.Serialize(new { ids }, JsonOptions);
        await RequestAsync(HttpMethod.Post, "/me/souls/reorder", body, ct);
    }

    public async Task RequestEmailCodeAsync(string email, CancellationToken ct)
    {
        await PostAsync("/auth/email/request-code", new { email }, ct);
    }

    public async Task RequestSmsCodeAsync(string phone, CancellationToken ct)
    {
        await PostAsync("/auth/sms/request-code", new { phone }, ct);
    }

    public async Task SetActiveSoulAsync(string soulId, CancellationToken ct)
    {
        // The property name soul_id is written literally.
        string body = JsonSerializer.Serialize(new { soul_id = soulId }, JsonOptions);
        await RequestAsync(HttpMethod.Put, "/me/active-soul", body, ct);
    }

    private async Task<string> RequestAsync(HttpMethod method, string path, string? body, CancellationToken ct, string? accountKey = null)
    {
        // With an accountKey, the call is dropped as cancelled before sending if the stored token
        // now belongs to another account. Otherwise that stored token is used as is, instead of
        // SessionToken().
        StoredToken stored = _tokens.Get();
        if (accountKey != null && AccountKey.Of(stored) != accountKey)
            throw new OperationCanceledException();
        string token = accountKey == null ? _tokens.SessionToken() : stored.Token;

        using var req = new HttpRequestMessage(method, new Uri(_config.BaseUrl, path));
        Authorize(req, token);
        AddStandardHeaders(req, null);
        if (body != null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var res = await SendAsync(_http, req, ct, HttpCompletionOption.ResponseContentRead);
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // The envelope format is tried first, then the plain error format. Either may be null
            // when passed to Raise.
            BackendError? err = ParseEnvelopeError(raw) ?? BackendError.TryParse(raw);
            throw Raise(res, err);
        }
        return raw;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, CancellationToken ct, HttpCompletionOption completion)
    {
        AuthenticationHeaderValue? auth = request.Headers.Authorization;
        // The sent bearer token is captured before sending so renewal can compare against it.
        // Other schemes give null, which skips renewal.
        string? sentToken = auth != null && auth.Scheme == BearerScheme ? auth.Parameter : null;
        if (!request.Headers.Contains("X-Zendalin-Locale"))
            request.Headers.TryAddWithoutValidation("X-Zendalin-Locale", L.LanguageTag);

        HttpResponseMessage response = await client.SendAsync(request, completion, ct).ConfigureAwait(false);

        Uri? uri = response.RequestMessage?.RequestUri ?? request.RequestUri;
        // Uses the response's request URI when available, so the host check follows the final
        // request. The callback gets null when the header is absent, and its exceptions are
        // swallowed so they cannot fail the call.
        if (uri is not null && RemoteConfigRefresh.HostKey(uri) == RemoteConfigRefresh.HostKey(_config.BaseUrl))
        {
            try
            {
                _onSyncHeader?.Invoke(uri, response.Headers.TryGetValues("X-Zendalin-Sync", out IEnumerable<string>? values) ? values.FirstOrDefault() : null);
            }
            catch (Exception) { }
        }

        if (response.IsSuccessStatusCode && sentToken != null)
        {
            try
            {
                // Renewal runs only after success. IO, access and cryptographic errors are ignored
                // so the response is still returned.
                SessionRenewal.ApplyHeaders(_tokens, sentToken,
                    name => response.Headers.TryGetValues(name, out IEnumerable<string>? found) ? found.FirstOrDefault() : null);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
        }

        return response;
    }
}
