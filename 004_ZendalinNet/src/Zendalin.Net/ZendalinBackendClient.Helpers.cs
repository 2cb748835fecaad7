/*
 * Helpers for the partial backend client. They build request headers, parse JSON response bodies
 * into tokens, errors, flags and string lists, and resolve local file paths for pending dictation
 * outcomes and dictionary deletions. Authenticated calls get ApplyAuthHeaders: the bearer token,
 * the device id and name, and an optional history opt-out header. ApplyCommonHeaders adds the
 * timezone offset, the client version and a request id. Most parsers catch JsonException and
 * return null, false or an empty list. ParseJsonDocument and ParseStoredToken instead throw
 * BackendException carrying the HTTP status, and ParseStoredToken also saves the parsed token in
 * sessionTokenStore.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.Feedback;
using Zendalin.Core.History;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

/// <summary>
/// Session token sent as Authorization: Bearer plus the X-Tz-Offset + X-Zendalin-Client headers.
/// </summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    private void ApplyAuthHeaders(HttpRequestMessage request, string token)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, token);
        // The device id and name are added without header validation; the name first goes through
        // DeviceHeaders.EncodedName.
        request.Headers.TryAddWithoutValidation("X-Zendalin-Device", device.Id);
        request.Headers.TryAddWithoutValidation("X-Zendalin-Device-Name", DeviceHeaders.EncodedName(device.Name));
        // The opt-out header is sent only when the check returns true; otherwise it is left off
        // entirely.
        if (IsHistorySyncOptedOut())
        {
            request.Headers.TryAddWithoutValidation(HistorySyncOptOutHeader, HistorySyncOptOutValue);
        }
    }

    private bool IsHistorySyncOptedOut()
    {
        // Any exception from the delegate counts as not opted out, so a failing check never aborts
        // the request; it only drops the header.
        try
        {
            return historySyncOptOutCheck();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The HTTP status is always kept. When error is null the exception has no detail; otherwise
    /// the message language from the response header is attached.
    /// </summary>
    private static BackendException CreateBackendException(HttpResponseMessage response, BackendError? error)
        => new BackendException((int)response.StatusCode, error?.WithMessageLang(ReadMessageLang(response)));

    private static string? ReadMessageLang(HttpResponseMessage response)
    {
        // A missing header gives null; if the header repeats, only its first value is used.
        if (!response.Headers.TryGetValues("X-Zendalin-Message-Lang", out var values))
            return null;
        return values.FirstOrDefault();
    }

    private static string NewRequestId() => Guid.NewGuid().ToString();

    /// <summary>
    /// When requestId is null, each call generates a fresh GUID. A caller that wants the same id
    /// across attempts must pass it in.
    /// </summary>
    private static void ApplyCommonHeaders(HttpRequestMessage request, string? requestId = null)
    {
        request.Headers.TryAddWithoutValidation("X-Tz-Offset", FormatUtcOffset());
        request.Headers.TryAddWithoutValidation("X-Zendalin-Client", ClientVersion);
        request.Headers.TryAddWithoutValidation("X-Request-Id", requestId ?? NewRequestId());
    }

    private static string FormatUtcOffset()
    {
        // The offset is taken for the current instant, so daylight saving is reflected. Zero gives
        // "Z"; an offset of minus 3h30 gives "-03:30", because Duration makes Hours and Minutes
        // non-negative and the sign is written separately.
        var offset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.UtcNow);
        if (offset == TimeSpan.Zero)
            return "Z";
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var abs = offset.Duration();
        return $"{sign}{abs.Hours:D2}:{abs.Minutes:D2}";
    }

    private static string BuildClientVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var core = version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
        var build = version is null ? "?" : version.Revision.ToString();
        return $"windows/{core}({build})";
    }

    /// <summary>
    /// Counts as set only for JSON true or an integer equal to 1. A missing key, false, 0, 2 or the
    /// string "true" all give false.
    /// </summary>
    private static bool IsFlagSet(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
            && (value.ValueKind == JsonValueKind.True
                || value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number == 1);

    private static JsonDocument ParseJsonDocument(string body, HttpStatusCode status)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // Invalid JSON becomes a BackendException with the response status and no error
            // detail. The caller owns and must dispose the returned document.
            throw new BackendException((int)status, null);
        }
    }

    private StoredToken ParseStoredToken(string body, HttpStatusCode status, LoginMethod method)
    {
        using var doc = ParseJsonDocument(body, status);
        var root = doc.RootElement;
        // The token must be a non-empty string, or the whole response is rejected with the
        // response status.
        if (!root.TryGetProperty("sessionToken", out var tokenElement)
            || tokenElement.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(tokenElement.GetString()))
        {
            throw new BackendException((int)status, null);
        }
        // A missing or non-numeric expiresAt becomes 0. Email and phone are null when absent or
        // not strings.
        var token = new StoredToken(
            tokenElement.GetString()!,
            root.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.Number
                ? expires.GetDouble() : 0d,
            GetStringProperty(root, "email"),
            GetStringProperty(root, "phone"),
            method);
        // The token is stored only after every check passes, so a rejected response leaves the
        // store unchanged.
        sessionTokenStore.Set(token);
        return token;
    }

    private static string? GetStringProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    private static string SerializeOutcome(DictateLearningOutcome outcome, bool awaitLearning)
    {
        // The outcome is serialized in camelCase and its "account" property is removed.
        // awaitLearning is added only when true and is otherwise omitted.
        var node = (JsonObject)JsonSerializer.SerializeToNode(outcome, CamelCaseJsonOptions)!;
        node.Remove("account");
        if (awaitLearning) node["awaitLearning"] = true;
        return node.ToJsonString(CamelCaseJsonOptions);
    }

    /// <summary>
    /// learningOutboxPath overrides the default path in local application data.
    /// </summary>
    private string GetOutcomesPath() => learningOutboxPath
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zendalin", "dictate-outcomes.json");

    private string GetDeletionsPath()
    {
        // The deletions file always sits beside the outcomes file, so overriding the outbox path
        // moves both.
        var directory = Path.GetDirectoryName(GetOutcomesPath())!;
        return Path.Combine(directory, "dictionary-deletions.json");
    }

    public Task<DictateResult> DictateStreamAsync(byte[] wav, int? durationMs, DictateContext context,
        Action<string> onChunk, CancellationToken ct = default)
        => RunWithTimeoutAsync<DictateResult>(
            () => DictateStreamCoreAsync(wav, durationMs, context, onChunk, ct), ct);

    /// <summary>
    /// Reads the nested shape {"error":{"message":"..."}}, unlike ParseBackendError, which expects
    /// error as a string. A non-object body or invalid JSON gives null.
    /// </summary>
    static string? ExtractErrorMessage(string body)
    {
        // Surface the JSON error message when present.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e)
                && e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String
                    ? m.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static bool TryFormatUnixMs(double ms, out string formatted)
    {
        formatted = "";
        // NaN, infinities, negative values and values above long.MaxValue are rejected. Fractions
        // are truncated, so 1700.9 formats as "1700", with no separators under the invariant
        // culture.
        if (double.IsNaN(ms) || double.IsInfinity(ms) || ms < 0d || ms > long.MaxValue)
            return false;
        formatted = ((long)ms).ToString(CultureInfo.InvariantCulture);
        return true;
    }

    private static bool IsOkResponse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a literal JSON true counts; "ok":1 or "ok":"true" gives false.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Computed once, when the type is initialized, and reused for every request.
    /// </summary>
    private static readonly string ClientVersion = BuildClientVersion();

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Ask stream deadline.</summary>
    public static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(130);

    /// <summary>Deadline for each text-translation HTTP call.</summary>
    public static readonly TimeSpan TextTranslationTimeout = TimeSpan.FromSeconds(35);

    /// <summary>Dictate decisive-final deadline.</summary>
    public static readonly TimeSpan DictateOutcomeTimeout = TimeSpan.FromSeconds(20);

    internal static readonly TimeSpan ExtendedTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);

    private static readonly JsonSerializerOptions CamelCaseJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static readonly JsonSerializerOptions UnicodeJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    /// <summary>
    /// Maps a <c>{"error":"...","message":"..."}</c> body to a <see cref="BackendError"/>;
    /// null when the body isn't that shape.
    /// </summary>
    private static BackendError? ParseBackendError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // The error value must be a string, or null is returned. A missing or non-string
            // message becomes an empty string.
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
    private static IReadOnlyList<string> ParseStringArrayProperty(string body, string key)
    {
        var result = new List<string>();
        try
        {
            // JsonDocument.Parse validates the whole body before enumeration starts, so invalid
            // JSON yields an empty list.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            if (!doc.RootElement.TryGetProperty(key, out var element) || element.ValueKind != JsonValueKind.Array) return result;
            foreach (JsonElement child in element.EnumerateArray())
            {
                // Non-string items are skipped, but empty strings are kept, unlike in
                // ParseStringListOrNull.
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
    private static string UrlEncode(string value) => Uri.EscapeDataString(value);

    /// <summary>
    /// Lenient string-array parse: null when the key is missing, the value is not an array,
    /// or the body is not valid JSON (non-string and empty items are skipped).
    /// </summary>
    private static IReadOnlyList<string>? ParseStringListOrNull(string text, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Null means the key is missing or not an array, which callers can tell apart from an
            // empty array.
            if (!root.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array) return null;
            var result = new List<string>();
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string? str = item.GetString();
                    // Both empty and non-string items are dropped: ["a","",3,"b"] gives ["a","b"].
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
    private static string? ParseStringProperty(string text, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A JSON null value gives null, while an empty string is returned as "".
            return root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
