using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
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
        request.Headers.TryAddWithoutValidation("X-Zendalin-Device", device.Id);
        request.Headers.TryAddWithoutValidation("X-Zendalin-Device-Name", DeviceHeaders.EncodedName(device.Name));
        if (IsHistorySyncOptedOut())
        {
            request.Headers.TryAddWithoutValidation(HistorySyncOptOutHeader, HistorySyncOptOutValue);
        }
    }

    private bool IsHistorySyncOptedOut()
    {
        try
        {
            return historySyncOptOutCheck();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static BackendException CreateBackendException(HttpResponseMessage response, BackendError? error)
        => new BackendException((int)response.StatusCode, error?.WithMessageLang(ReadMessageLang(response)));

    private static string? ReadMessageLang(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("X-Zendalin-Message-Lang", out var values))
            return null;
        return values.FirstOrDefault();
    }

    private static string NewRequestId() => Guid.NewGuid().ToString();

    private static void ApplyCommonHeaders(HttpRequestMessage request, string? requestId = null)
    {
        request.Headers.TryAddWithoutValidation("X-Tz-Offset", FormatUtcOffset());
        request.Headers.TryAddWithoutValidation("X-Zendalin-Client", ConfiguredClientKey);
        request.Headers.TryAddWithoutValidation("X-Request-Id", requestId ?? NewRequestId());
    }

    private static string FormatUtcOffset()
    {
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
            throw new BackendException((int)status, (BackendError?)null);
        }
    }

    private StoredToken ParseStoredToken(string body, HttpStatusCode status, LoginMethod method)
    {
        using var doc = ParseJsonDocument(body, status);
        var root = doc.RootElement;
        if (!root.TryGetProperty("sessionToken", out var tokenElement)
            || tokenElement.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(tokenElement.GetString()))
        {
            throw new BackendException((int)status, (BackendError?)null);
        }
        var token = new StoredToken(
            tokenElement.GetString()!,
            root.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.Number
                ? expires.GetDouble() : 0d,
            GetStringProperty(root, "email"),
            GetStringProperty(root, "phone"),
            method);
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
        var node = (JsonObject)JsonSerializer.SerializeToNode(outcome, CamelCaseJsonOptions)!;
        node.Remove("account");
        if (awaitLearning) node["awaitLearning"] = true;
        return node.ToJsonString(CamelCaseJsonOptions);
    }

    private string GetOutcomesPath() => learningOutboxPath
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zendalin", "dictate-outcomes.json");

    private string GetDeletionsPath()
    {
        var directory = Path.GetDirectoryName(GetOutcomesPath())!;
        return Path.Combine(directory, "dictionary-deletions.json");
    }

    public Task<DictateResult> DictateStreamAsync(byte[] wav, int? durationMs, DictateContext context,
        Action<string> onChunk, CancellationToken ct = default)
        => RunWithRetryAsync<DictateResult>(
            () => DictateStreamCoreAsync(wav, durationMs, context, onChunk, ct), ct);

    static string? ExtractErrorMessage(string body)
    {
        // Surface the JSON error message when present.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e)
                && e.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String
                    ? m.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static bool TryFormatUnixMs(double ms, out string formatted)
    {
        formatted = "";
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
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }
}
