using System.Linq;
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>Phrase id comparison and local application of phrase ops.</summary>
public static class PhraseOps
{
    /// <summary>
    /// Ordinal case-insensitive, so "ABC" and "abc" are the same phrase in every op.
    /// </summary>
    public static bool SameId(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<ServerPhrase> ApplyOps(
        IReadOnlyList<ServerPhrase> list,
        IEnumerable<PhraseOp> ops)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(ops);

        // Works on a copy, so the input list is never changed. Ops apply in sequence, each seeing
        // the previous result.
        var next = new List<ServerPhrase>(list);
        foreach (var op in ops)
        {
            switch (op)
            {
                case PhraseOp.Upsert up:
                {
                    // Only the first match is updated, keeping its position and original Id
                    // casing. Unknown ids are appended at the end.
                    int idx = next.FindIndex(p => SameId(p.Id, up.Id));
                    if (idx >= 0)
                        next[idx] = next[idx] with { Name = up.Name, Body = up.Body };
                    else
                        next.Add(new ServerPhrase(up.Id, up.Name, up.Body));
                    break;
                }
                case PhraseOp.Delete del:
                    // Removes every case-variant match. An unknown id does nothing.
                    next.RemoveAll(p => SameId(p.Id, del.Id));
                    break;
                case PhraseOp.Reorder reorder:
                {
                    var ordered = new List<ServerPhrase>();
                    // Tracks indexes so an id repeated in Ids is placed once. Ids with no match
                    // are ignored.
                    var seen = new HashSet<int>();
                    foreach (string id in reorder.Ids)
                    {
                        // FindIndex always returns the first match, so any later case-variant
                        // duplicates stay in the tail.
                        int idx = next.FindIndex(p => SameId(p.Id, id));
                        if (idx >= 0 && seen.Add(idx))
                            ordered.Add(next[idx]);
                    }
                    // Unnamed phrases keep their relative order after the named ones. For example,
                    // [a,b,c] with Ids [c,x,c] gives [c,a,b].
                    ordered.AddRange(next.Where((_, idx) => !seen.Contains(idx)));
                    next = ordered;
                    break;
                }
            }
        }
        return next;
    }

    /// <summary>Wire-format op for POST /v1/me/phrases.</summary>
    public static IReadOnlyDictionary<string, object?> ToWire(PhraseOp op) => op switch
    {
        PhraseOp.Upsert up => new Dictionary<string, object?>
        {
            ["op"] = "upsert", ["id"] = up.Id, ["name"] = up.Name, ["body"] = up.Body
        },
        PhraseOp.Delete del => new Dictionary<string, object?>
        {
            ["op"] = "delete", ["id"] = del.Id
        },
        PhraseOp.Reorder r => new Dictionary<string, object?>
        {
            ["op"] = "reorder", ["ids"] = r.Ids.ToArray()
        },
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, "Unknown phrase op")
    };
}

/// <summary>One POST to `/v1/me/phrases` identified by an idempotency `mutationId`.</summary>
public sealed record PhraseMutation(
    string MutationId,
    IReadOnlyList<PhraseOp> Ops)
{
    /// <summary>Server cap: 1..64 printable ASCII chars.</summary>
    public const int MaxMutationIdLength = 64;

    /// <summary>Server cap on the whole batch size.</summary>
    public const int MaxOps = 200;

    /// <summary>A brand new mutation for ops the caller has not sent yet.</summary>
    public static PhraseMutation Create(params PhraseOp[] ops) => new(
        MutationId: Guid.NewGuid().ToString("N"),
        Ops: ops);

    /// <summary>Application-side check of a mutation id.</summary>
    public static bool IsValidMutationId(string id) =>
        id is { Length: >= 1 and <= MaxMutationIdLength }
        && id.All(c => c is >= (char)33 and <= (char)126);

    /// <summary>
    /// Sends the mutation, replaying it once with the SAME id iff the response
    /// was lost (timeout / connection error).
    /// </summary>
    public async Task<PhraseList> SendAsync(
        Func<string, IReadOnlyList<PhraseOp>, CancellationToken, Task<PhraseList>> post,
        CancellationToken ct = default)
    {
        // Checked before the first post so a null delegate fails at once rather than inside the
        // retry filter.
        ArgumentNullException.ThrowIfNull(post);
        try
        {
            return await post(MutationId, Ops, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsLostResponse(ex) && !ct.IsCancellationRequested)
        {
            // At most one replay, with the same MutationId and Ops so the server can treat it as
            // one mutation. Exceptions from the replay propagate. Caller cancellation is never
            // replayed.
            return await post(MutationId, Ops, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// TaskCanceledException is included because HttpClient reports its timeout that way;
    /// cancellation by ct is excluded by the caller's filter.
    /// </summary>
    public static bool IsLostResponse(Exception ex) =>
        ex is System.Net.Http.HttpRequestException
            or TaskCanceledException
            or IOException
            or System.Net.Sockets.SocketException;
}

/// <summary>One server phrase received from `GET /v1/me/phrases`.</summary>
public sealed record ServerPhrase(string Id, string Name, string Body)
{
    /// <summary>
    /// Parses the `phrases` array, reading each row's `id`, `name` and `body`.
    /// </summary>
    public static IReadOnlyList<ServerPhrase> ParseList(string json)
    {
        var list = new List<ServerPhrase>();
        foreach (JsonElement row in JsonHelp.EnumerateArrayProperty(json, "phrases"))
        {
            list.Add(new ServerPhrase(
                JsonHelp.Str(row, "id"),
                JsonHelp.Str(row, "name"),
                JsonHelp.Str(row, "body")));
        }
        return list;
    }
}

/// <summary>
/// Server phrase list plus the revision returned beside it.
/// </summary>
public sealed record PhraseList(
    IReadOnlyList<ServerPhrase> Phrases,
    long? Rev)
{
    /// <summary>
    /// Rev is null when the body's root is not an object.
    /// </summary>
    public static PhraseList Parse(string json) => new(
        Phrases: ServerPhrase.ParseList(json),

        Rev: JsonHelp.RootObject(json) is { } root
            ? JsonHelp.OptionalLong(root, "rev")
            : null);

    /// <summary>
    /// Parses a mutation response; null unless it carries a `phrases` array.
    /// </summary>
    public static PhraseList? ParseMutationResult(string json) =>
        JsonHelp.RootObject(json) is { } root
        && root.TryGetProperty("phrases", out var phrases)
        && phrases.ValueKind == JsonValueKind.Array
            ? Parse(json)
            : null;
}
