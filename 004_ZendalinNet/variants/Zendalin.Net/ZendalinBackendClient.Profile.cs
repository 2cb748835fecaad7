/*
 * Client calls for skills, souls (persona presets), knowledge items, the display name, account
 * deletion and settings sync, plus the shared helpers that send requests and read JSON replies.
 * Most public methods hand an anonymous body object and a parser lambda to a generic SendAsync
 * overload, and calls that return nothing use a parser that yields default. The string-body
 * SendAsync sends through SendRequestAsync, which retries once after a 401 and turns any
 * cancellation into an "upstream_timeout" BackendError. Error bodies become BackendError through
 * ErrorJson. Settings pull and push pass the account as expectedAccount to ApplyAuth.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;
using Zendalin.Core.Sse;

namespace Zendalin.Net;

/// <summary>
/// HTTP client for the Zendalin backend.
/// </summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OneShotTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Ask stream deadline.</summary>
    public static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(130);

    /// <summary>Deadline for each text-translation HTTP call.</summary>
    public static readonly TimeSpan TextTranslationTimeout = TimeSpan.FromSeconds(35);

    /// <summary>
    /// Built once, when the type is first initialized, by BuildUserAgent.
    /// </summary>
    private static readonly string UserAgent = BuildUserAgent();

    /// <summary>
    /// Only the naming policy is set, so property matching on read stays case-sensitive.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Dictate decisive-final deadline.</summary>
    public static readonly TimeSpan DictateOutcomeTimeout = TimeSpan.FromSeconds(20);

    internal static readonly TimeSpan ExtendedTimeout = TimeSpan.FromSeconds(60);

    private static readonly JsonSerializerOptions AsrWireOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    /// <summary>True when the body is a JSON object whose <c>ok</c> is <c>true</c>.</summary>
    private static bool IsOkResponse(string body)
    {
        // Any unparseable body counts as not ok. Only a JSON true counts: {"ok":"true"} and
        // {"ok":1} both return false, as does a top-level array.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The parsers here ignore the second lambda argument and read only the body text.
    /// </summary>
    public Task<IReadOnlyList<Skill>> GetSkillsAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/skills", null, ct, (body, _) => ZendalinJson.RequireSkillList(body), expectedAccount: null);

    public Task<Skill> AddSkillAsync(string name, string description, string body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/skills", new { name, description, body }, ct, (text, _) => ZendalinJson.RequireSkill(text), expectedAccount: null);

    /// <summary>
    /// The parser returns default, so the call only completes or throws.
    /// </summary>
    public Task UpdateSkillAsync(int id, string name, string description, string body, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, "/skills/" + id, new { name, description, body }, ct, (_, _) => default, null);

    /// <summary>
    /// Only a BackendError whose HttpStatus is 404 becomes false, meaning the skill is already
    /// gone. Any other error propagates to the caller.
    /// </summary>
    public async Task<bool> DeleteSkillAsync(int id, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<object?>(HttpMethod.Delete, "/skills/" + id, null, ct, (_, _) => default, null);
            return true;
        }
        catch (BackendError e) when (e.HttpStatus == 404)
        {
            return false;
        }
    }

    /// <summary>Toggle a skill's enabled state; false when the id no longer exists (404).</summary>
    public async Task<bool> SetSkillEnabledAsync(int id, bool enabled, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<object?>(HttpMethod.Patch, "/skills/" + id, new { enabled }, ct, (_, _) => default, null);
            return true;
        }
        catch (BackendError e) when (e.HttpStatus == 404)
        {
            return false;
        }
    }

    /// <summary>
    /// The ids go under the key "ids" in the order given.
    /// </summary>
    public Task ReorderSkillsAsync(IReadOnlyList<int> ids, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, "/skills/reorder", new { ids }, ct, (_, _) => default, null);

    // ----- souls (persona presets) -----
    public Task<IReadOnlyList<Soul>> GetSoulsAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/souls", null, ct, (b, _) => ZendalinJson.RequireSoulList(b), expectedAccount: null);

    // The built-in presets, separate from the user list above.
    public Task<IReadOnlyList<Soul>> GetSystemSoulsAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/souls/system", null, ct, (b, _) => ZendalinJson.RequireSoulList(b), expectedAccount: null);

    /// <summary>
    /// soulId is sent as "id" and promptText as "prompt"; the other fields keep their parameter
    /// names.
    /// </summary>
    public Task<Soul> AddSoulAsync(string soulId, string displayName, string emoji, string promptText, string tagline, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/souls", new { id = soulId, displayName, emoji, prompt = promptText, tagline }, ct, (b, _) => ZendalinJson.RequireSoul(b), expectedAccount: null);

    /// <summary>
    /// The id is escaped so it stays one path segment, e.g. "a/b" becomes "a%2Fb" instead of adding
    /// a route level.
    /// </summary>
    public Task UpdateSoulAsync(string soulId, string displayName, string emoji, string promptText, string tagline, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, "/souls/" + Uri.EscapeDataString(soulId), new { displayName, emoji, prompt = promptText, tagline }, ct, (_, _) => default, null);

    /// <summary>
    /// Same 404-to-false rule as DeleteSkillAsync, with the soul id escaped the same way.
    /// </summary>
    public async Task<bool> DeleteSoulAsync(string soulId, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<object?>(HttpMethod.Delete, "/souls/" + Uri.EscapeDataString(soulId), null, ct, (_, _) => default, null);
            return true;
        }
        catch (BackendError e) when (e.HttpStatus == 404)
        {
            return false;
        }
    }

    /// <summary>
    /// Soul ids are sent under "ids", the same key the skills reorder uses.
    /// </summary>
    public Task ReorderSoulsAsync(IReadOnlyList<string> soulIds, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, "/souls/reorder", new { ids = soulIds }, ct, (_, _) => default, null);

    /// <summary>Active soul id, or null when none is set.</summary>
    public Task<string?> GetActiveSoulAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/soul-active", null, ct, (b, _) => ZendalinJson.RequireActiveSoul(b), expectedAccount: null);

    /// <summary>
    /// The id goes in the body as "activeSoul", not in the path.
    /// </summary>
    public Task SetActiveSoulAsync(string soulId, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, "/soul-active", new { activeSoul = soulId }, ct, (_, _) => default, null);

    /// <summary>Preset dropdown order.</summary>
    public Task<IReadOnlyList<string>> GetPresetOrderAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/soul-preset-order", null, ct, (b, _) => ZendalinJson.RequirePresetOrder(b), expectedAccount: null);

    /// <summary>
    /// The list is sent under "order".
    /// </summary>
    public Task SetPresetOrderAsync(IReadOnlyList<string> soulIds, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Put, "/soul-preset-order", new { order = soulIds }, ct, (_, _) => default, null);

    // ----- knowledge -----
    public Task<IReadOnlyList<KnowledgeItem>> GetKnowledgeAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, "/knowledge", null, ct, (b, _) => ZendalinJson.RequireKnowledgeList(b), expectedAccount: null);

    /// <summary>
    /// Items go through ToWire lazily via Select, so they are enumerated only while the body is
    /// serialized. deletedIds is passed through as given, null when omitted. The reply is parsed as
    /// the whole knowledge list.
    /// </summary>
    public Task<IReadOnlyList<KnowledgeItem>> PutKnowledgeAsync(
        IReadOnlyList<KnowledgeItem> items, CancellationToken ct = default, IReadOnlyList<string>? deletedIds = null) =>
        SendAsync(HttpMethod.Put, "/knowledge", new { items = items.Select(ToWire), deletedIds }, ct, (b, _) => ZendalinJson.RequireKnowledgeList(b), expectedAccount: null);

    /// <summary>Core item → the backend's JSON shape.</summary>
    private static object ToWire(KnowledgeItem i) => new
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
    /// The reply is parsed as the single updated item.
    /// </summary>
    public Task<KnowledgeItem> SetKnowledgeEnabledAsync(string id, bool enabled, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Patch, "/knowledge/" + Uri.EscapeDataString(id), new { enabled }, ct, (b, _) => ZendalinJson.RequireKnowledge(b), expectedAccount: null);

    /// <summary>
    /// RequireKnowledgeRefetch may yield null, so callers must handle a missing item. No request
    /// body is sent.
    /// </summary>
    public Task<KnowledgeItem?> RefetchKnowledgeAsync(string id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/knowledge/" + Uri.EscapeDataString(id) + "/refetch", null, ct, (b, _) => ZendalinJson.RequireKnowledgeRefetch(b), expectedAccount: null);

    /// <summary>
    /// url is optional and passed through as null when not given.
    /// </summary>
    public Task<string> SummarizeKnowledgeAsync(string title, string text, string? url = null, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/knowledge/summarize", new { title, text, url }, ct, (b, _) => ZendalinJson.RequireSummary(b), expectedAccount: null);

    /// <summary>Display name edit; returns what the backend stored.</summary>
    public Task<string> PatchDisplayNameAsync(string name, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Patch, "/settings", new { displayName = name }, ct,
            (b, _) => ZendalinJson.StringProperty(b, "displayName") ?? name.Trim(), expectedAccount: null);

    /// <summary>
    /// Carries no body and returns nothing on success.
    /// </summary>
    public Task DeleteAccountAsync(CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Delete, "/account", null, ct, (_, _) => default, expectedAccount: null);

    /// <summary>
    /// Sends a pre-serialized JSON string and returns the raw response body on success, leaving
    /// parsing to the caller.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string path, string? jsonBody, CancellationToken ct,
        string? expectedAccount = null)
    {
        // The client from BackendClient is disposed when this call ends.
        using var client = BackendClient();
        using var req = new HttpRequestMessage(method, new Uri(abb.BaseUrl, path));
        // Auth is applied before sending, scoped to expectedAccount when one is given.
        ApplyAuth(req, expectedAccount);
        if (jsonBody is not null)
        {
            req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
        }
        using var resp = await SendRequestAsync(client, req, ct);
        // The body is read even on failure so that an error payload can be mapped.
        string body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            BackendError? err = ErrorJson(body);
            if (err is not null) throw err;
            // For bodies that ErrorJson can't map, status and body are joined, e.g. 502 with "Bad
            // gateway" gives the message "502 Bad gateway".
            throw new BackendError("upstream_error", (int)resp.StatusCode + " " + body);
        }
        return body;
    }

    // ----- Backend ↔ core contract mapping -----

    /// <summary>
    /// Maps a <c>{"error":"...","message":"..."}</c> body to a <see cref="BackendError"/>;
    /// null when the body isn't that shape.
    /// </summary>
    private static BackendError? ErrorJson(string body)
    {
        // Returns null for anything other than an object with a string "error". For example,
        // {"error":"quota","message":"x"} gives BackendError("quota","x"), {"error":"quota"} gives
        // the message "", and {"error":5} gives null.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("error", out var errorElement) || errorElement.ValueKind != JsonValueKind.String) return null;
            string message = doc.RootElement.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString() ?? ""
                : "";
            return new BackendError(errorElement.GetString() ?? "", message);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>String array under one key; empty when the key is missing or the body is not valid JSON.</summary>
    private static IReadOnlyList<string> StringListParse(string body, string key)
    {
        // The list is created before parsing, so every early exit returns an empty list, never
        // null.
        var result = new List<string>();
        try
        {
            // JsonDocument.Parse reads the whole body before anything is enumerated, so a
            // malformed body throws here and the returned list is empty.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            if (!doc.RootElement.TryGetProperty(key, out var element) || element.ValueKind != JsonValueKind.Array) return result;
            foreach (JsonElement child in element.EnumerateArray())
            {
                // Non-string entries are skipped but empty strings are kept, e.g. ["a",1,""] gives
                // ["a",""].
                if (child.ValueKind == JsonValueKind.String) result.Add(child.GetString() ?? "");
            }
        }
        catch (JsonException)
        {
            // malformed JSON yields what was collected so far
        }
        return result;
    }

    /// <summary>Percent-encoding of a path segment: RFC 3986 unreserved kept raw.</summary>
    private static string PercentEncode(string value) => Uri.EscapeDataString(value);

    /// <summary>
    /// Lenient string-array parse: null when the key is missing, the value is not an array,
    /// or the body is not valid JSON (non-string and empty items are skipped).
    /// </summary>
    private static IReadOnlyList<string>? StringArrayJson(string text, string key)
    {
        // Unlike StringListParse, a missing key or bad body gives null rather than an empty list,
        // so callers can tell "absent" from "empty".
        try
        {
            using var doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array) return null;
            var result = new List<string>();
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string? str = item.GetString();
                    // Empty strings are dropped too, e.g. {"k":["a","",3]} gives ["a"].
                    if (!string.IsNullOrEmpty(str)) result.Add(str);
                }
            }
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lenient single-string parse: null when the key is missing/non-string or the body is not valid JSON.
    /// </summary>
    private static string? StringFieldJson(string text, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A JSON null or a number under the key gives null, the same as a missing key.
            return root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends once and, on a 401 Unauthorized response, reapplies auth and sends one retry. A second
    /// 401 is returned to the caller as it is.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(HttpClient client, HttpRequestMessage request, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            HttpResponseMessage response = await client.SendAsync(request, completion, ct);
            if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                return response;
            }
            // A sent HttpRequestMessage can't be sent again, so the retry is a new message.
            // Requests with content go through CloneRequestMessage, and requests without content
            // are rebuilt from method and URI.
            var retry = request.Content is null ? new HttpRequestMessage(request.Method, request.RequestUri) : CloneRequestMessage(request);
            if (request.Content is null)
            {
                // Copies every header of the first request onto the bodiless retry.
                foreach (var header in request.Headers) retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // The 401 response is disposed before the retry so that its connection is released.
            response.Dispose();
            ApplyAuth(retry);
            return await client.SendAsync(retry, completion, ct);
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException, so both a timeout and
            // caller cancellation, on either attempt, surface as "upstream_timeout".
            throw new BackendError("upstream_timeout", "network request timed out; please retry");
        }
    }

    /// <summary>
    /// The account is passed as expectedAccount for the auth step.
    /// </summary>
    public Task<RemoteSettings> PullSettingsAsync(string account, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, "/settings", null, ct, (b, _) => ZendalinJson.RequireRemoteSettings(b), expectedAccount: account);

    /// <summary>
    /// mutationId travels with the changed key/value pairs in one PATCH body.
    /// </summary>
    public Task<SettingsPushResult> PushSettingsAsync(string account, string mutationId, IReadOnlyDictionary<string, string> changes, CancellationToken ct) =>
        SendAsync(HttpMethod.Patch, "/settings", new { mutationId, changes }, ct, (b, _) => ZendalinJson.RequireSettingsPushResult(b), expectedAccount: account);

    /// <summary>
    /// Holds one settable flag, ReceivedBody, which starts false. As a class, it is shared by
    /// reference wherever it is passed.
    /// </summary>
    private sealed class ResponseState
    {
        public bool ReceivedBody { get; set; }
    }

    private sealed partial record bf
    {
        public bf(IReadOnlyList<CloudClipItem> Items)
        {
            this.Items = Items;
        }
    }
}
