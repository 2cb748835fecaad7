using System.Collections.Generic;
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>
/// One knowledge source, as the account settings surface models it.
/// </summary>
/// <param name="ExtractedByteCount">Raw UTF-8 byte length of <see cref="ExtractedText"/>.</param>
public sealed record KnowledgeItem(
    string          Id,
    KnowledgeKind   Kind,
    string          Title,
    double          AddedAt,
    string?         Source,
    string?         Url,
    string?         ExtractedText,
    int?            ExtractedByteCount,
    string?         FileName,
    int?            PageCount,
    string?         Summary)
{
    public bool? Enabled { get; init; }

    public KnowledgeIndexInfo? Index { get; init; }

    /// <summary>
    /// A missing or non-boolean "enabled" counts as enabled. Only an explicit false disables the
    /// item.
    /// </summary>
    public bool IsEnabled => Enabled is not false;

    /// <summary>
    /// Parses one knowledge object. Returns <see langword="null"/> (skipping
    /// the entry in list parsing) for an element that is not an object, has no
    /// id or title, or has an unknown kind.
    /// </summary>
    public static KnowledgeItem? ParseOne(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id    = JsonHelp.OptionalStr(e, "id");
        var title = JsonHelp.OptionalStr(e, "title");
        // Empty strings are rejected the same as absent ones, so a kept item always has a
        // non-empty id and title.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(title)) return null;

        var k = TryParseKind(JsonHelp.OptionalStr(e, "kind"));
        if (k is null) return null;

        return new KnowledgeItem(
            Id:                 id,
            Kind:               k.Value,
            Title:              title,
            AddedAt:            JsonHelp.OptionalDouble(e, "addedAt") ?? 0,
            Source:             JsonHelp.OptionalStr(e, "source"),
            Url:                JsonHelp.OptionalStr(e, "url"),
            ExtractedText:      JsonHelp.OptionalStr(e, "extractedText"),
            ExtractedByteCount: Int(e, "extractedByteCount"),
            FileName:           JsonHelp.OptionalStr(e, "fileName"),
            PageCount:          Int(e, "pageCount"),
            Summary:            JsonHelp.OptionalStr(e, "summary"))
        {
            Enabled = Bool(e, "enabled"),
            Index   = KnowledgeIndexInfo.TryParse(e),
        };
    }

    /// <summary>
    /// Parses a response that wraps its item as <c>{"item":{…}}</c>. A
    /// missing/malformed wrapper yields <see langword="null"/> — as does a valid
    /// one whose kind the client doesn't know.
    /// </summary>
    public static KnowledgeItem? ParseItemResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // A missing "item" and an item that fails ParseOne both come back as null and cannot
            // be told apart.
            return doc.RootElement.TryGetProperty("item", out var item) ? ParseOne(item) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only JSON true and false count. A string "true" or the number 1 yields null.
    /// </summary>
    private static bool? Bool(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    /// <summary>
    /// Parses a list response body: <c>{"items":[{…}, …]}</c>. A missing/malformed
    /// container or element degrades to empty/skipped rather than throwing.
    /// </summary>
    public static IReadOnlyList<KnowledgeItem> ParseList(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return [];
            if (!doc.RootElement.TryGetProperty("items", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return [];

            var list = new List<KnowledgeItem>();
            foreach (var el in arr.EnumerateArray())
                if (ParseOne(el) is KnowledgeItem it) list.Add(it);
            return list;
        }
        catch (JsonException)
        {
            // Only JsonException is caught here.
            return [];
        }
    }

    /// <summary>
    /// Matching is case-sensitive, so a kind like "URL" is unknown and the item is skipped.
    /// </summary>
    private static KnowledgeKind? TryParseKind(string? s) => s switch
        {
            "url"  => KnowledgeKind.Url,
            "text" => KnowledgeKind.Text,
            "file" => KnowledgeKind.File,
            _      => null,
        };

    /// <summary>The wire <c>kind</c> value for a <see cref="KnowledgeKind"/>.</summary>
    public static string ToWire(KnowledgeKind kind) => kind switch
        {
            KnowledgeKind.Url  => "url",
            KnowledgeKind.Text => "text",
            _                  => "file",
        };

    private static int? Int(JsonElement e, string key)
    {
        // Fractional numbers and numbers outside the Int32 range (e.g. 3.5 or 3000000000) yield
        // null instead of throwing.
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var n)) return null;
        return n;
    }
}
