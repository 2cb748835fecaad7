/*
 * Sends a user's dictionary and knowledge edits to the backend and reads streamed ask and dictate
 * replies. A dictionary write either replaces the whole list or posts an added/removed diff
 * against baseTerms, and in that case the reply must echo back the mutation id. Queued dictionary
 * deletions are read, trimmed, persisted and pushed while outboxGate is held. Both stream readers
 * feed raw bytes to an SseByteParser, fold each event into local state through a local Feed
 * function and flush the parser at end of stream. They then raise any stream error or a
 * server-busy error before building their result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sse;

namespace Zendalin.Net;

/// <summary>
/// Talks to the backend's HTTP API.
/// </summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    /// <summary>
    /// PUT /me/dictionary replaces the term list; as a mutation it goes to
    /// POST /me/dictionary/mutations with the added and removed terms and a
    /// mutation id the backend must echo back.
    /// </summary>
    public async Task<IReadOnlyList<string>> PutDictionaryAsync(IReadOnlyList<string> terms, CancellationToken ct = default, IReadOnlyList<string>? baseTerms = null, bool asMutation = false)
    {
        string? mutationId = asMutation ? Guid.NewGuid().ToString("N") : null;
        // Ordinal set difference. For terms [a, b] and baseTerms [b, c], added is [a] and removed
        // is [c]; "A" and "a" count as different terms. A null baseTerms makes every term added
        // and none removed.
        var added = asMutation ? terms.Except(baseTerms ?? Array.Empty<string>(), StringComparer.Ordinal).ToArray() : null;
        var removed = asMutation ? (baseTerms ?? Array.Empty<string>()).Except(terms, StringComparer.Ordinal).ToArray() : null;
        // The body always carries terms and baseTerms. In replace mode mutationId, added and
        // removed are null.
        var body = JsonSerializer.Serialize(new { terms, baseTerms, mutationId, added, removed }, UnicodeJsonOptions);
        var response = await SendBackendRequestAsync(asMutation ? HttpMethod.Post : HttpMethod.Put, asMutation ? "/me/dictionary/mutations" : "/me/dictionary", body, ct, null);
        // Only mutation requests check the echo. A reply with no mutationId, or with a different
        // one, raises malformed_response with status 200 even though the HTTP call succeeded.
        if (mutationId != null)
        {
            using var doc = ParseJsonDocument(response, HttpStatusCode.OK);
            if (!doc.RootElement.TryGetProperty("mutationId", out var ack) || ack.GetString() != mutationId)
                throw new BackendException(200, new BackendError("malformed_response", "Dictionary mutation was not acknowledged"));
        }
        // In both modes the returned list comes from the reply's "terms" property.
        return ParseStringArrayProperty(response, "terms");
    }

    /// <summary>PUT /me/knowledge — the knowledge rows and the deleted ids in one request.</summary>
    public async Task<IReadOnlyList<KnowledgeItem>> PutKnowledgeAsync(IReadOnlyList<KnowledgeItem> items, CancellationToken ct = default, IReadOnlyList<string>? deletedIds = null)
    {
        // A null deletedIds is sent as an empty array, so the field is always present in the body.
        var body = JsonSerializer.Serialize(new { items = items.Select(ToKnowledgeWire).ToList(), deletedIds = deletedIds ?? Array.Empty<string>() }, UnicodeJsonOptions);
        return KnowledgeItem.ParseList(await SendBackendRequestAsync(HttpMethod.Put, "/me/knowledge", body, ct, null));
    }

    /// <summary>Core item → the backend's JSON shape.</summary>
    private static object ToKnowledgeWire(KnowledgeItem i) => new
    {
        id = i.Id,
        kind = KnowledgeItem.ToWire(i.Kind),
        title = i.Title,
        addedAt = i.AddedAt,
        source = i.Source,
        url = i.Url,
        extractedText = i.ExtractedText,
        extractedByteCount = i.ExtractedByteCount,
        fileName = i.FileName,
        pageCount = i.PageCount,
        summary = i.Summary,
    };

    /// <summary>
    /// Queues a dictionary deletion for the signed-in account (at most 128 kept)
    /// and tries to deliver the queue.
    /// </summary>
    public async Task<bool> QueueDictionaryDeletionAsync(string term)
    {
        // The trimmed term is used both for the blank check and for duplicate matching, so " foo "
        // and "foo" are the same entry.
        string trimmed = term.Trim();
        string? account = Zendalin.Core.AccountKey.Of(sessionTokenStore.Get());
        // Returns false without any I/O when the term is blank or no account key can be derived
        // from the stored session token.
        if (trimmed.Length == 0 || account == null) return false;

        // The gate is held across the read, the modify, the write and the push, so concurrent
        // calls of this method do not overwrite each other's additions.
        await outboxGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (entries, persisted) = await ReadDictionaryDeletionsAsync().ConfigureAwait(false);
            // A term already queued for the same account is not added again, but the existing
            // queue is still pushed.
            if (!entries.Any(e => e.Term == trimmed && e.Account == account))
            {
                entries.Add(new DictionaryDeletion(Guid.NewGuid().ToString("N"), trimmed, account));
                // Drops entries with no account and keeps the newest 128. With 130 entries, the
                // two oldest are discarded.
                entries = entries.Where(static e => e.Account is not null).TakeLast(128).ToList();
                // When the queue was not read as persisted, the write is skipped. Otherwise the
                // write's outcome becomes the persisted flag passed to the push.
                if (persisted) persisted = await WriteDictionaryDeletionsAsync(entries).ConfigureAwait(false);
            }
            return await PushDictionaryDeletionsAsync(entries, persisted, account).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that an exception from reading, writing or pushing does not
            // leave the gate held.
            outboxGate.Release();
        }
    }

    /// <summary>
    /// Stream a `POST /ask` response: every SSE event is folded into the
    /// accumulator, then a stream error is raised, an empty stream reads as
    /// server busy, and the rest becomes the result.
    /// </summary>
    private static async Task<AskResult> ReadAskResponseAsync(HttpResponseMessage response, AskCallbacks callbacks, CancellationToken ct)
    {
        AskAnswer? answer = null;
        AskTranscription? transcription = null;
        // Starts as an empty list rather than null, so the busy check can read Count directly.
        IReadOnlyList<AskVariant> variants = new List<AskVariant>();
        string? hint = null;
        AskQuotaEvent? quota = null;
        bool needsScreen = false;
        AskStreamError? streamError = null;
        var parser = new SseByteParser();
        await using (var stream = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                parser.Append(buffer.AsSpan(0, read));
                // Drain(false) yields only the events completed so far; partial data stays
                // buffered until more bytes arrive.
                foreach (var ev in parser.Drain(false)) Feed(ev);
            }
            // Drain(true) at end of stream flushes whatever the parser still holds.
            foreach (var ev in parser.Drain(true)) Feed(ev);
        }

        // A stream error takes precedence over any answer or variants already received.
        if (streamError != null)
            throw new BackendException(streamError.Status, new BackendError(streamError.Code, streamError.Message)
                .WithMessageLang(streamError.Lang));
        // Only a transcription, quota or answer chunks, with no answer, variants, hint or screen
        // request, still counts as empty and reads as a 502 server_busy.
        if (answer == null && variants.Count == 0 && hint == null && !needsScreen)
            throw new BackendException(502, new BackendError("server_busy", BackendException.ServiceUnavailableMessage));
        // Answer may be null here when only variants, a hint or a screen request arrived.
        // RequestId is the first X-Request-Id header value, or null when the header is absent.
        return new AskResult(answer!, variants, hint, quota, needsScreen)
        {
            Transcription = transcription,
            RequestId = response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null,
        };

        void Feed(SseEvent ev)
        {
            // A later event of the same kind overwrites an earlier one. Parsed values of any other
            // type are ignored, and string payloads are routed by event name.
            switch (AskEventParser.Parse(ev))
            {
                case AskTranscription t:
                    transcription = t;
                    callbacks.OnTranscription?.Invoke(t);
                    break;
                case AskAnswer a:
                    answer = a;
                    break;
                case List<AskVariant> v:
                    variants = v;
                    break;
                case AskNeedScreen:
                    needsScreen = true;
                    break;
                case AskQuotaEvent q:
                    quota = q;
                    break;
                case AskStreamError e:
                    streamError = e;
                    break;
                // Chunks go only to the callback and are not accumulated; the result's answer
                // comes from the answer event.
                case string text when ev.Event == "answer_chunk":
                    callbacks.OnAnswerChunk?.Invoke(text);
                    break;
                case string text when ev.Event == "hint":
                    hint = text;
                    break;
                case string text when ev.Event == "effort_decided":
                    callbacks.OnEffortDecided?.Invoke(text);
                    break;
                case string text when ev.Event == "search_status":
                    callbacks.OnSearchStatus?.Invoke(text);
                    break;
            }
        }
    }

    /// <summary>
    /// Stream a `POST /dictate` response: every SSE event is folded into the
    /// accumulator; a stream error is raised and a missing result reads as
    /// server busy.
    /// </summary>
    private static async Task<DictateResult> ReadDictateStreamAsync(HttpResponseMessage response, Action<string>? onPartial, string requestId, CancellationToken ct)
    {
        DictateResult? result = null;
        AskStreamError? error = null;
        var parser = new SseByteParser();
        await using (var stream = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                parser.Append(buffer.AsSpan(0, read));
                foreach (var ev in parser.Drain(false)) Feed(ev);
            }
            foreach (var ev in parser.Drain(true)) Feed(ev);
        }

        if (error != null)
            throw new BackendException(error.Status, new BackendError(error.Code, error.Message)
                .WithMessageLang(error.Lang));
        // The error check comes first, so a stream carrying both a result and an error throws.
        return result
               ?? throw new BackendException(502, new BackendError("server_busy", BackendException.ServiceUnavailableMessage));

        void Feed(SseEvent ev)
        {
            // Corrected events are handled here before DictateStream.Parse and never reach it.
            if (ev.Event == "corrected")
            {
                // A correction without "before" replaces the whole text of the result.
                try
                {
                    using var doc = JsonDocument.Parse(ev.Data);
                    // The correction applies only once a result exists, so a correction arriving
                    // earlier is dropped. A correction that has a "before" value is ignored, and
                    // malformed JSON is swallowed.
                    if (result is not null && doc.RootElement.ValueKind == JsonValueKind.Object
                        && GetStringProperty(doc.RootElement, "before") is null
                        && GetStringProperty(doc.RootElement, "after") is { } after)
                        result = result with { Text = after };
                }
                catch (JsonException) { }
                return;
            }
            // requestId is handed to the parser along with each event.
            switch (DictateStream.Parse(ev, requestId))
            {
                case string delta:
                    onPartial?.Invoke(delta);
                    break;
                case DictateResult parsed:
                    result = parsed;
                    break;
                case AskStreamError streamError:
                    error = streamError;
                    break;
            }
        }
    }

    /// <summary>POST /me/knowledge/{id}/refetch</summary>
    public async Task<KnowledgeItem> RefetchKnowledgeAsync(string id, CancellationToken ct = default)
    {
        // The id is URL-encoded so that it stays a single path segment; the body is an empty JSON
        // object.
        var response = await SendBackendRequestAsync(HttpMethod.Post, "/me/knowledge/" + UrlEncode(id) + "/refetch", "{}", ct, null);
        return KnowledgeItem.ParseItemResponse(response);
    }
}
