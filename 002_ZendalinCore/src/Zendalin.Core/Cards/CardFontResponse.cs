using System;
using System.IO;
using System.Text.Json;

namespace Zendalin.Core.Cards;

/// <summary>
/// The configured card font as the server's `cards/font` answer reports it, or null when the
/// answer's `font` is JSON `null`. Every field is required, `sha256` must be 64 hex, `bytes` must be
/// positive, and `url` must be absolute http(s); anything else is `InvalidDataException`.
/// </summary>
public static class CardFontResponse
{
    public static RemoteCardFont Parse(string json)
    {
        JsonDocument document;
        try
        {
            // A malformed document becomes InvalidDataException, so callers handle a single
            // exception type for every bad answer.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException exc)
        {
            throw new InvalidDataException("cards/font: not json", exc);
        }

        using (document)
        {
            var root = document.RootElement;
            // font -- Null is "no font"; an absent key is malformed, not "no font"
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("font", out var font))
                throw new InvalidDataException("cards/font: no font key");
            // A null result is what CardFontPlan.Next reads as "no font configured", and it clears
            // any cached font.
            if (font.ValueKind == JsonValueKind.Null) return null;
            if (font.ValueKind != JsonValueKind.Object) throw new InvalidDataException("cards/font: font is not an object");

            string id = Str(font, "id");
            string name = Str(font, "name");
            string url = Str(font, "url");
            // sha256 -- lowercase at the boundary, and validated before `url` is looked at
            string sha256 = Str(font, "sha256").ToLowerInvariant();
            // TryGetInt64 rejects fractions and numbers outside the long range.
            if (!font.TryGetProperty("bytes", out var bytesElement)
                || bytesElement.ValueKind != JsonValueKind.Number
                || !bytesElement.TryGetInt64(out long bytes))
                throw new InvalidDataException("cards/font: bad bytes");
            // Zero bytes is rejected along with negatives, and any scheme other than http or https
            // fails.
            if (!CardFontPlan.IsSha256(sha256) || bytes <= 0
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new InvalidDataException("cards/font: bad font");
            return new RemoteCardFont(id, name, uri, bytes, sha256);
        }
    }

    private static string Str(JsonElement o, string key)
    {
        // absent and non-string are malformed, never "empty"
        if (!o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("cards/font: missing " + key);
        return v.GetString();
    }
}
