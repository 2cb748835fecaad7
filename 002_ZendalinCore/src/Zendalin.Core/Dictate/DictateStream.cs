using Zendalin.Core.Ask;
using Zendalin.Core.Input;
using Zendalin.Core.Sse;
using System.Text.Json;

namespace Zendalin.Core.Dictate;

/// <summary>
/// The dictate endpoint's SSE events: `chunk` carries `delta` tokens, then one
/// `result` with the final text, per-stage timing, and the quota object, which
/// arrives here on the event itself rather than as response headers. `error` is
/// what a failed attempt streams instead.
/// </summary>
public static class DictateStream
{
    /// <summary>
    /// Should this attempt's rewrite be spliced into the same live field, given
    /// where the caret is now? A record that remembered a caret other than None
    /// never streams; otherwise the caret is queried and must be None too.
    /// </summary>
    public static async Task<bool> StreamsToCardAsync(ResultCaret? recordedCaret, Func<Task<ResultCaret>> nowCaret)
    {
        // A null recorded caret becomes the enum's default before the comparison. The current
        // caret is queried only when the recorded one is None.
        if (recordedCaret.GetValueOrDefault() != ResultCaret.None)
            return false;
        return await nowCaret().ConfigureAwait(false) == ResultCaret.None;
    }

    /// <returns>a `chunk` (string delta), `result` (<see cref="DictateResult"/>),
    /// or `error` (<see cref="AskStreamError"/>) for a known event, else null.
    /// Malformed data (not JSON, or a non-object payload) is null, so a key the
    /// API adds later is skipped rather than read wrong.</returns>
    public static object? Parse(SseEvent e, string? fallbackRequestId)
    {
        // Unknown event names return here, before any JSON is parsed.
        if (e.Event is not ("chunk" or "result" or "error"))
            return null;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(e.Data); }
        catch (JsonException) { return null; }
        // GetString copies out each string, so the results stay valid after the document is
        // disposed.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var root = doc.RootElement;
            switch (e.Event)
            {
                case "chunk":
                {
                    var delta = Str(root, "delta");
                    // An empty delta is dropped like a missing one, so a chunk is always a
                    // non-empty string.
                    return delta is not null && delta.Length > 0 ? delta : null;
                }
                case "result":
                {
                    if (Str(root, "text") is not { } text)
                        return null; // no text, never a result
                    // A missing or invalid timing field becomes null in DictateTiming. It is not
                    // zero.
                    var timing = new DictateTiming(
                        Int(root, "asrMs"), Int(root, "polishMs"), Int(root, "totalMs"));
                    return new DictateResult(text, timing, Quota(root))
                    {
                        RequestId = Str(root, "requestId") ?? fallbackRequestId,
                        SnippetName = Str(root, "snippetName"),
                        NotEdit = Bool(root, "notEdit"),
                        Truncated = Bool(root, "truncated"),
                    };
                }
                default:
                    // A status that is missing, negative or not an integer becomes 500. A missing
                    // code or message becomes an empty string.
                    return new AskStreamError(
                        Str(root, "code") ?? "",
                        Str(root, "message") ?? "",
                        Int(root, "status") ?? 500,
                        Str(root, "lang"));
            }
        }
    }

    private static QuotaHeaderSnapshot? Quota(JsonElement root)
    {
        // The result event carries the same fields the transcribe headers carry;
        // folding them through QuotaHeaderSnapshot keeps "what cloud state is the
        // app looking at" in exactly one place.
        if (!root.TryGetProperty("quota", out var q) || q.ValueKind != JsonValueKind.Object)
            return null;
        // A missing tier becomes an empty string. Unlimited is set only by a literal JSON true,
        // never by 1.
        return QuotaHeaderSnapshot.FromAskEvent(new AskQuotaEvent(
            Str(q, "tier") ?? "",
            Int(q, "daily_remaining"), Int(q, "daily_limit"), Str(q, "daily_reset_at"),
            Int(q, "weekly_remaining"), Int(q, "weekly_limit"), Str(q, "weekly_reset_at"))
        {
            Unlimited = q.TryGetProperty("unlimited", out var u) && u.ValueKind == JsonValueKind.True,
        });
    }

    /// <summary>
    /// A number or null under the key reads as null, not as text.
    /// </summary>
    private static string? Str(JsonElement root, string key) =>
        root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Negatives, fractions and values beyond Int32 all read as null, e.g. -1 or 1.5.
    /// </summary>
    private static int? Int(JsonElement root, string key) =>
        root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var i) && i >= 0 ? i : null;

    /// <summary>
    /// JSON booleans beside the numbers `Int` reads — `notEdit`/`truncated` arrive
    /// as true/false, but a 1/0 is honoured so a producer switching encodings does
    /// not silently lose the flag.
    /// </summary>
    private static bool Bool(JsonElement root, string key) =>
        root.TryGetProperty(key, out var v)
        && (v.ValueKind == JsonValueKind.True
            || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i == 1));
}
