/*
 * Helper members of the backend client. The public Ask, Translate, Dictate and Google bind calls
 * each hand a delegate to shared runners (RunWithSessionAsync, BindAsync), while the private
 * helpers stamp outgoing requests with auth, device and client headers. Other helpers turn
 * response bodies into stored session tokens or BackendException values, which carry the HTTP
 * status. The rest serialize dictate outcomes, resolve the local queue file paths and format
 * numbers and offsets.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Auth;
using Zendalin.Core.Dictate;
using Zendalin.Core.Feedback;
using Zendalin.Core.History;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

/// <summary>
/// HTTP client for the Zendalin backend, including the Ask and Dictate capabilities.
/// </summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    /// <summary>
    /// The core call is wrapped in a lambda rather than started here, so AskCoreAsync runs only
    /// when RunWithSessionAsync invokes it.
    /// </summary>
    public Task<AskResult> AskAsync(byte[] wav, int? durationMs, AskContext context,
        AskCallbacks? callbacks = null, AskImageParts? images = null, bool forceScreen = false,
        bool canCaptureScreen = false, CancellationToken ct = default) =>
        RunWithSessionAsync(
            () => AskCoreAsync(wav, durationMs, context, callbacks, images, forceScreen, canCaptureScreen, ct), ct);

    public Task<AskResult> TranslateTextAsync(string requestJson, AskCallbacks? callbacks = null,
        CancellationToken ct = default) =>
        RunWithSessionAsync(() => TranslateTextCoreAsync(requestJson, callbacks, ct), ct);

    private void Authorize(HttpRequestMessage req, string token)
    {
        // Authorization uses the scheme in abe. The device headers use TryAddWithoutValidation,
        // and the device name is passed through DeviceHeaders.EncodedName first.
        req.Headers.Authorization = new AuthenticationHeaderValue(abe, token);
        req.Headers.TryAddWithoutValidation("X-Zendalin-Device", abD.Id);
        req.Headers.TryAddWithoutValidation("X-Zendalin-Device-Name", DeviceHeaders.EncodedName(abD.Name));
        if (IsHistorySyncOptedOut())
            req.Headers.TryAddWithoutValidation(HistorySyncOptOutHeader, HistorySyncOptOutValue);
    }

    private bool IsHistorySyncOptedOut()
    {
        // Any exception from abd counts as not opted out, so a failing check leaves the opt-out
        // header off instead of failing the request.
        try
        {
            return abd();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Zendalin.Core.BackendException ToBackendException(HttpResponseMessage resp, BackendError? error) =>
        new Zendalin.Core.BackendException((int)resp.StatusCode, error?.WithMessageLang(ReadMessageLang(resp)));

    private static string? ReadMessageLang(HttpResponseMessage resp) =>
        resp.Headers.TryGetValues("X-Zendalin-Message-Lang", out var values) ? values.FirstOrDefault() : null;

    private static string NewRequestId() => Guid.NewGuid().ToString();

    private static void AddClientHeaders(HttpRequestMessage req, string? requestId = null)
    {
        // A request id supplied by the caller is sent unchanged; otherwise a fresh GUID is used.
        req.Headers.TryAddWithoutValidation("X-Tz-Offset", FormatTimeZoneOffset());
        req.Headers.TryAddWithoutValidation("X-Zendalin-Client", abF);
        req.Headers.TryAddWithoutValidation("X-Request-Id", requestId ?? NewRequestId());
    }

    private static string FormatTimeZoneOffset()
    {
        // The offset is taken for the current instant, so daylight saving is reflected. For
        // example, UTC+5:30 gives "+05:30", UTC-3:30 gives "-03:30" and zero gives "Z". Duration()
        // keeps the hours and minutes positive while the sign is written separately.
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
        var number = version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
        var build = version is null ? "?" : version.Revision.ToString();
        return $"windows/{number}({build})";
    }

    private static bool IsTruthy(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value)
        && (value.ValueKind == JsonValueKind.True
            || value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number == 1);

    private static JsonDocument ParseJson(string body, HttpStatusCode status)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // A malformed body becomes a BackendException with the HTTP status and no error
            // detail.
            throw new Zendalin.Core.BackendException((int)status, (BackendError?)null);
        }
    }

    private StoredToken StoreSessionToken(string body, HttpStatusCode status, LoginMethod method)
    {
        using var doc = ParseJson(body, status);
        var root = doc.RootElement;
        // A missing, non-string or empty sessionToken is rejected the same way as an unparseable
        // body.
        if (!root.TryGetProperty("sessionToken", out var sessionToken)
            || sessionToken.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(sessionToken.GetString()))
            throw new Zendalin.Core.BackendException((int)status, (BackendError?)null);
        // An absent or non-numeric expiresAt is stored as 0.
        var expiresAt = root.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.Number
            ? expires.GetDouble() : 0d;
        var token = new StoredToken(sessionToken.GetString()!, expiresAt,
            ReadString(root, "email"), ReadString(root, "phone"), method);
        // The token is persisted through abC before it is returned to the caller.
        abC.Set(token);
        return token;
    }

    private static string? ReadString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static string SerializeOutcome(DictateLearningOutcome outcome, bool awaitLearning)
    {
        var node = JsonSerializer.SerializeToNode(outcome, abg)!.AsObject();
        // The account field is stripped from the payload. awaitLearning is added only when true,
        // so false leaves the key out entirely.
        node.Remove("account");
        if (awaitLearning)
            node["awaitLearning"] = true;
        return node.ToJsonString(abg);
    }

    private string DictateOutcomeQueuePath() =>
        abc ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zendalin", "dictate-outcomes.json");

    private string DictionaryDeletionQueuePath() =>
        Path.Combine(Path.GetDirectoryName(DictateOutcomeQueuePath())!, "dictionary-deletions.json");

    public Task<DictateResult> DictateStreamAsync(byte[] wav, int? durationMs, DictateContext context,
        Action<string> onChunk, CancellationToken ct = default) =>
        RunWithSessionAsync(() => DictateStreamCoreAsync(wav, durationMs, context, onChunk, ct), ct);

    private static string? ReadErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Returns error.message only when it is a string. An empty or malformed body yields
            // null.
            return doc.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task<BindOutcome> BindGoogleAsync(string ticket, string verifier, bool confirmMerge = false,
        CancellationToken ct = default) =>
        BindAsync("/auth/google/bind", new { ticket, verifier }, confirmMerge, ct);

    private static bool TryFormatWholeMs(double value, out string text)
    {
        text = "";
        // NaN, infinities and negative values are rejected. Accepted values are truncated toward
        // zero, so 1234.9 becomes "1234".
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d || value > long.MaxValue)
            return false;
        text = ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }
}
