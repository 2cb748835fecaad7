namespace Zendalin.Core.Feedback;

using System.Text;
using System.Text.Json;

/// <summary>The maintainer's contact channel, pinned in /api/config rather than
/// hardcoded so it can change without a release.</summary>
public static class FeedbackLink {

    public const string FallbackUrl = "https://contact.example/feedback";

    /// <summary>The Xiaohongshu URL from /api/config contacts, falling back to the
    /// built-in one until the config has loaded.</summary>
    public static string Url(string? configJson) {
        if (string.IsNullOrWhiteSpace(configJson)) return FallbackUrl;
        try {
            using var doc = JsonDocument.Parse(configJson);
            if (!doc.RootElement.TryGetProperty("contacts", out var contacts) ||
                !contacts.TryGetProperty("items", out var items) ||
                items.ValueKind != JsonValueKind.Array)
                return FallbackUrl;
            foreach (var item in items.EnumerateArray()) {
                // A missing or non-string label or href reads as empty, so the item can still
                // match on the other field.
                var label = item.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                    ? l.GetString() ?? "" : "";
                var href = item.TryGetProperty("href", out var h) && h.ValueKind == JsonValueKind.String
                    ? h.GetString() ?? "" : "";
                // An item matches on the label text or on either host substring in the href.
                if (!label.Contains("小红书", StringComparison.Ordinal) &&
                    !href.Contains("xhslink.cn", StringComparison.Ordinal) &&
                    !href.Contains("xiaohongshu.com", StringComparison.Ordinal))
                    continue;
                // Only absolute https links are returned. The first matching item decides, so a
                // bad href gives the fallback even if a later item would pass.
                return href.StartsWith("https://", StringComparison.Ordinal) &&
                       Uri.TryCreate(href, UriKind.Absolute, out _)
                    ? href
                    : FallbackUrl;
            }
        } catch (JsonException) { }
        return FallbackUrl;
    }

    /// <summary>One line for the message itself, in case the diagnostics were stripped
    /// in transit.</summary>
    public static string Diagnostics(string appVersion, string build, string device, string system)
        => $"Zendalin {appVersion} ({build}) · {device} · {system}";
}

/// <summary>The diagnostics bundle, built from plain values. Keys sent verbatim;
/// never translated.</summary>
public static class FeedbackDiagnostics {

    public static IReadOnlyList<KeyValuePair<string, string>> Build(
        string appVersion, string build, string osVersion, string deviceModel,
        string uiLanguage, int microphoneCount, string screen, bool? pro) {
        // These four fields are always sent. A blank build is sent as "?".
        var fields = new List<KeyValuePair<string, string>> {
            new("platform", "Windows"),
            new("appVersion", appVersion),
            new("build", string.IsNullOrWhiteSpace(build) ? "?" : build),
            new("osVersion", osVersion),
        };
        if (!string.IsNullOrWhiteSpace(deviceModel))
            fields.Add(new("deviceModel", deviceModel.Trim()));
        fields.Add(new("uiLanguage", uiLanguage));
        // A count of zero or less is reported as "none".
        fields.Add(new("microphone", microphoneCount > 0 ? $"{microphoneCount} device(s)" : "none"));
        if (!string.IsNullOrWhiteSpace(screen)) fields.Add(new("screen", screen));
        // Omitted when the Pro status is unknown.
        if (pro.HasValue) fields.Add(new("pro", pro.Value ? "yes" : "no"));
        return fields;
    }
}
