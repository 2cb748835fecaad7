/*
 * Builds the push request body and parses the server's two response shapes. PushBody sorts changes
 * by key and embeds each value as raw JSON, so values must already be canonical text. Both Parse
 * methods require an object root and silently skip entries without a string key. A missing or
 * non-integer rev becomes 0, read through the shared RevOf.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zendalin.Core.Settings;

/// <summary>设置同步的上行协议：推送请求体的格式。</summary>
/// <remarks>
/// 请求体是 <c>{"mutationId": ..., "changes": [{"key": ..., "value": ...}]}</c>，变更按键的序数顺序排列，
/// 值按原样（已是规范 JSON 文本）写入。
/// </remarks>
public static class SettingsWire
{
    /// <summary>一次推送最多携带的变更条数。</summary>
    public const int MaxChangesPerPush = 50;

    public const string MutationConflict = "mutation_conflict";

    /// <summary>拼出一次推送的请求体。</summary>
    public static string PushBody(string mutationId, IReadOnlyDictionary<string, string> changes)
    {
        using var stream = new MemoryStream();
        // Relaxed escaping writes non-ASCII keys and mutation ids unescaped, matching the escaping
        // SettingValues uses for values.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("mutationId", mutationId);
            writer.WriteStartArray("changes");
            // Ordinal order makes the body independent of dictionary enumeration order; keys "b"
            // and "A" come out as "A", then "b", since 'A' (65) sorts before 'b' (98).
            foreach (var (key, value) in changes.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("key", key);
                writer.WritePropertyName("value");
                // WriteRawValue validates the text by default and throws on invalid JSON instead
                // of emitting a broken body.
                writer.WriteRawValue(value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer's using block has already closed, so its buffered bytes are flushed into the
        // stream before ToArray reads them.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}

/// <summary>云端的一项设置：键、值的 JSON 原文、版本号、更新时间（毫秒）。</summary>
public sealed record RemoteSetting(string Key, string ValueJson, long Rev, long? UpdatedAtMs)
{
    /// <summary>值是 JSON <c>null</c>，即恢复默认。</summary>
    public bool IsResetToDefault => ValueJson == "null";
}

/// <summary>云端返回的设置：当前版本号 + 各项改动。</summary>
public sealed record RemoteSettings(long Rev, IReadOnlyList<RemoteSetting> Items)
{
    public static RemoteSettings Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A non-object root throws the same JsonException type that Parse throws on malformed
        // text, so callers can catch a single exception type.
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
        var items = new List<RemoteSetting>();
        if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in arr.EnumerateArray())
            {
                // Any value kind is accepted, including JSON null, which IsResetToDefault later
                // recognizes.
                if (it.ValueKind != JsonValueKind.Object
                    || !it.TryGetProperty("key", out var k) || k.ValueKind != JsonValueKind.String
                    || !it.TryGetProperty("value", out var v)) continue;
                // GetRawText keeps the server's formatting, so ValueJson is not canonical text.
                // For example, "[ \"a\" ]" and "[\"a\"]" differ as strings.
                items.Add(new(k.GetString()!, v.GetRawText(),
                    RevOf(it, "rev") ?? 0, TimestampMsOf(it, "updatedAt")));
            }
        }
        // A response without items yields an empty list rather than an error.
        return new(RevOf(root, "rev") ?? 0, items);
    }

    /// <summary>取一个整数字段；缺失或不是整数就是 null。</summary>
    internal static long? RevOf(JsonElement o, string name)
        => o.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var n)
           ? n
           : null;

    /// <summary>取一个时间字段：数字原样返回，ISO 字符串按 UTC 换成毫秒；都不是就是 null。</summary>
    private static long? TimestampMsOf(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v)) return null;
        // A number is taken as milliseconds unchanged; a fractional number fails TryGetInt64 and
        // ends as null.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // A string without an offset is read as UTC, and one with an offset is converted through
        // it before taking milliseconds.
        if (v.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var d))
            return d.ToUnixTimeMilliseconds();
        return null;
    }
}

/// <summary>推送响应：云端当前版本号 + 改动被采纳/拒绝的结论。</summary>
public sealed record SettingsPushResult(long Rev, IReadOnlyList<string> Applied, IReadOnlyList<(string Key, string Reason)> Rejected)
{
    public static SettingsPushResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
        var applied = new List<string>();
        if (root.TryGetProperty("applied", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var it in a.EnumerateArray())
                if (KeyOf(it) is { } k) applied.Add(k);
        var rejected = new List<(string, string)>();
        if (root.TryGetProperty("rejected", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var it in r.EnumerateArray())
                if (KeyOf(it) is { } k)
                {
                    // A rejection without a string reason is still recorded, with an empty reason.
                    var reason = it.TryGetProperty("reason", out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
                    rejected.Add((k, reason));
                }
        return new(RemoteSettings.RevOf(root, "rev") ?? 0, applied, rejected);
    }

    /// <summary>
    /// Shared by applied and rejected entries; anything but an object with a string key returns
    /// null and is skipped.
    /// </summary>
    private static string? KeyOf(JsonElement e)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String
            ? k.GetString() : null;
}
