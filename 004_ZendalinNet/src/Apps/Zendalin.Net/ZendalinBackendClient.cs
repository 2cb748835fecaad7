using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Records;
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
    public async Task<IReadOnlyList<string>> UpdateDictionaryAsync(IReadOnlyList<string> terms, IReadOnlyList<string>? baseTerms, bool asMutation, CancellationToken ct)
    {
        string? mutationId = asMutation ? Guid.NewGuid().ToString("N") : null;
        var added = asMutation ? terms.Except(baseTerms ?? Array.Empty<string>(), StringComparer.Ordinal).ToArray() : null;
        var removed = asMutation ? (baseTerms ?? Array.Empty<string>()).Except(terms, StringComparer.Ordinal).ToArray() : null;
        var body = JsonSerializer.Serialize(new TermsDeltaWithBase<IReadOnlyList<string>, IReadOnlyList<string>?, string?, string[]?, string[]?>(terms, baseTerms, mutationId, added, removed), UnicodeJsonOptions);
        var response = await SendBackendRequestAsync(asMutation ? HttpMethod.Post : HttpMethod.Put, asMutation ? "/me/dictionary/mutations" : "/me/dictionary", body, ct, null);
        if (mutationId != null)
        {
            using var doc = ParseJsonDocument(response, HttpStatusCode.OK);
            if (!doc.RootElement.TryGetProperty("mutationId", out var ack) || ack.GetString() != mutationId)
                throw new BackendException(200, new BackendError("malformed_response", "Dictionary mutation was not acknowledged"));
        }
        return ParseStringArrayProperty(response, "terms");
    }

    /// <summary>PUT /me/knowledge — the knowledge rows and tags in one request.</summary>
    public async Task<IReadOnlyList<KnowledgeItem>> UpdateKnowledgeAsync(IReadOnlyList<KnowledgeItem> items, IReadOnlyList<string>? tags, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new ItemsDelta<List<object>, IReadOnlyList<string>>(items.Select<KnowledgeItem, object>(ToKnowledgeWire).ToList(), tags ?? Array.Empty<string>()), UnicodeJsonOptions);
        return KnowledgeItem.ParseList(await SendBackendRequestAsync(HttpMethod.Put, "/me/knowledge", body, ct, null));
    }

    /// <summary>
    /// Queues a dictionary deletion for the signed-in account (at most 128 kept)
    /// and tries to deliver the queue.
    /// </summary>
    public async Task<bool> QueueDictionaryDeletionAsync(string term)
    {
        var matcher = new TermAccountMatcher();
        matcher.Term3 = term.Trim();
        matcher.Account4 = Zendalin.Core.AccountKey.Of(sessionTokenStore.Get());
        if (matcher.Term3.Length == 0 || matcher.Account4 == null) return false;

        await outboxGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (entries, persisted) = await ReadDictionaryDeletionsAsync().ConfigureAwait(false);
            if (!entries.Any(matcher.Matches))
            {
                entries.Add(new DictionaryDeletion(Guid.NewGuid().ToString("N"), matcher.Term3, matcher.Account4));
                entries = entries.Where(EntryFilterCache.Instance.MutationHasAccount).TakeLast(128).ToList();
                if (persisted) persisted = await WriteDictionaryDeletionsAsync(entries).ConfigureAwait(false);
            }
            return await PushDictionaryDeletionsAsync(entries, persisted, matcher.Account4).ConfigureAwait(false);
        }
        finally
        {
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
        var accumulator = new AskAccumulator
        {
            Callbacks = callbacks,
            Answer = null,
            Transcription = null,
            Variants = new List<AskVariant>(),
            Text = null,
            QuotaEvent = null,
            IsComplete = false,
            StreamError = null,
        };
        var parser = new SseByteParser();
        await using (var stream = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                parser.Append(buffer.AsSpan(0, read));
                foreach (var ev in parser.Drain(false)) ApplyAskEvent(ev, ref accumulator);
            }
            foreach (var ev in parser.Drain(true)) ApplyAskEvent(ev, ref accumulator);
        }

        if (accumulator.StreamError != null)
            throw new BackendException(accumulator.StreamError.Status, new BackendError(accumulator.StreamError.Code, accumulator.StreamError.Message)
                .WithMessageLang(accumulator.StreamError.Lang));
        if (accumulator.Answer == null && accumulator.Variants.Count == 0 && accumulator.Text == null && !accumulator.IsComplete)
            throw new BackendException(502, new BackendError("server_busy", BackendException.ServiceUnavailableMessage));
        return new AskResult(accumulator.Answer, accumulator.Variants, accumulator.Text, accumulator.QuotaEvent, accumulator.IsComplete)
        {
            Transcription = accumulator.Transcription,
            RequestId = response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null,
        };
    }

    /// <summary>
    /// Stream a `POST /dictate` response: every SSE event is folded into the
    /// accumulator; a stream error is raised and a missing result reads as
    /// server busy.
    /// </summary>
    private static async Task<DictateResult> ReadDictateStreamAsync(HttpResponseMessage response, Action<string>? onPartial, string language, CancellationToken ct)
    {
        var accumulator = new DictateAccumulator
        {
            Text = language,
            Callback = onPartial,
            Result = null,
            Error = null,
        };
        var parser = new SseByteParser();
        await using (var stream = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                parser.Append(buffer.AsSpan(0, read));
                foreach (var ev in parser.Drain(false)) ApplyDictateEvent(ev, ref accumulator);
            }
            foreach (var ev in parser.Drain(true)) ApplyDictateEvent(ev, ref accumulator);
        }

        if (accumulator.Error != null)
            throw new BackendException(accumulator.Error.Status, new BackendError(accumulator.Error.Code, accumulator.Error.Message)
                .WithMessageLang(accumulator.Error.Lang));
        return accumulator.Result
               ?? throw new BackendException(502, new BackendError("server_busy", BackendException.ServiceUnavailableMessage));
    }

    /// <summary>POST /me/knowledge/{id}/refetch</summary>
    public async Task<KnowledgeItem> RefetchKnowledgeAsync(string id, CancellationToken ct)
    {
        var response = await SendBackendRequestAsync(HttpMethod.Post, "/me/knowledge/" + UrlEncode(id) + "/refetch", "{}", ct, null);
        return KnowledgeItem.ParseItemResponse(response);
    }
}
