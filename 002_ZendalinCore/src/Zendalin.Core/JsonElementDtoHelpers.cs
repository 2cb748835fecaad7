/*
 * Parses JSON text into standalone JsonElement values and reads typed fields from them. When a
 * property is missing, has the wrong JSON kind or does not fit the target number type, the readers
 * return empty string, zero, false or null instead of throwing. Object is the entry point: it
 * parses the text, keeps only an object root and detaches it from the document. Array builds on
 * Object to yield the object items of one named array property, which callers then pass to the
 * field readers.
 */
using System.Globalization;
using System.Text.Json;

namespace Zendalin.Core;

/// <summary>Small helpers to parse JSON into immutable records.</summary>
internal static class JsonEl
{
    internal static JsonElement? Object(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is required because doc is disposed when the using block ends, and RootElement
            // alone would point into that released document. A root that is an array, number or
            // string gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            // Malformed text gives null, so callers handle bad JSON the same way as a root that is
            // not an object.
            return null;
        }
    }

    internal static IEnumerable<JsonElement> Array(string json, string prop)
    {
        var root = Object(json);
        if (root is null
            || !root.Value.TryGetProperty(prop, out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            // Because this is an iterator, an unparseable document, a missing property or a
            // non-array value all give an empty sequence.
            yield break;
        }

        foreach (var item in arr.EnumerateArray())
        {
            // Entries that are not objects are skipped without notice, so [1, {"a":2}] yields one
            // element.
            if (item.ValueKind == JsonValueKind.Object)
            {
                yield return item;
            }
        }
    }

    internal static string Str(JsonElement el, string name) =>
        Optional(el, name) ?? "";

    internal static string? Optional(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A number with a fraction or outside the Int32 range, such as 2.5 or 3000000000, reads as 0,
    /// the same as a missing property.
    /// </summary>
    internal static int Int(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n)
            ? n
            : 0;

    internal static int? OptionalInt(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n)
            ? n
            : null;

    internal static long? Long(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out var n)
            ? n
            : null;

    internal static double? Double(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out var n)
            ? n
            : null;

    /// <summary>
    /// Only a JSON true literal counts, so the string "true" or the number 1 gives false.
    /// </summary>
    internal static bool Bool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    internal static bool? OptionalBool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// Text without an offset is read as UTC because of AssumeUniversal, and a non-string or
    /// unparseable value gives null.
    /// </summary>
    internal static DateTimeOffset? Date(JsonElement el, string name) =>
        Optional(el, name) is { } text
        && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;
}
