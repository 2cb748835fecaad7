/*
 * Turns setting values into a single canonical JSON text per value type, so that a default, a
 * local value and a server value can be compared with plain ordinal string equality. Canonicalize
 * picks a rule from the definition's type. It checks enum membership, the integer range, and list
 * items and length, and returns null for anything that does not fit. Default runs the registry's
 * own default through the same path and throws when it fails. AsString and AsBool read canonical
 * text back into plain values.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Globalization;

namespace Zendalin.Core.Settings;

/// <summary>同步值与声明字面量之间的唯一转换：每种值类型只有一种规范形（精确的 JSON 文本）。</summary>
/// <remarks>
/// 规范形来自<b>反序列化再序列化</b>，所以写法不同但值相同的两份 JSON 会得到同一份文本，可以直接按序数比较。
/// </remarks>
public static class SettingValues
{
    /// <summary>序列化用的选项：宽松转义，非 ASCII 字符原样写出。</summary>
    private static readonly JsonSerializerOptions Relaxed = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>布尔值的规范形 —— 唯一可能的字节形式。</summary>
    public static string Bool(bool value) => value ? "true" : "false";

    /// <summary>自由文本值的规范形 —— 一条 <c>JSON 字符串</c>（带引号 + 转义）。</summary>
    /// <remarks>
    /// 用 <c>JsonSerializer</c> 而不是手拼引号：值里有 <c>"</c> 或反斜杠时手拼的结果不是合法 JSON。
    /// </remarks>
    public static string String(string value) => JsonSerializer.Serialize(value, Relaxed);

    /// <summary>整数值的规范形 —— <see cref="CultureInfo.InvariantCulture"/>。</summary>
    /// <remarks>
    /// 不随设备的文化设置变化。
    /// </remarks>
    public static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>字符串列表值的规范形（`["a","b"]` 的 JSON）。</summary>
    public static string StringList(IEnumerable<string> items) => JsonSerializer.Serialize(items.ToArray(), Relaxed);

    /// <summary>登记表里某项设置的<b>默认同步值</b>（规范 JSON 文本）。</summary>
    /// <exception cref="InvalidOperationException">登记表声明的默认值不合这一项自己的值类型。</exception>
    public static string Default(SettingDefinition definition)
    {
        // Malformed DefaultJson throws JsonException from Parse here, whereas the string overload
        // of Canonicalize turns malformed text into null.
        using var doc = JsonDocument.Parse(definition.DefaultJson);
        // A default that is well-formed JSON but fails its own type check, such as "5" for a Bool,
        // becomes null and then InvalidOperationException.
        return Canonicalize(definition, doc.RootElement)
            ?? throw new InvalidOperationException($"登记表 {definition.Id} 的默认值不合自己的类型");
    }

    /// <summary>把一条<b>合法的 JSON 元素</b>规范成这一项的值类型规范形；它合不了的 <b>null</b>。</summary>
    public static string? Canonicalize(SettingDefinition definition, JsonElement value) => definition.Type switch
    {
        SettingValueType.Bool => value.ValueKind switch { JsonValueKind.True => Bool(true), JsonValueKind.False => Bool(false), _ => null },
        SettingValueType.Enum => value.ValueKind == JsonValueKind.String && value.GetString() is { } s && definition.Values.Contains(s, StringComparer.Ordinal) ? String(s) : null,
        SettingValueType.Int => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) && !(definition.Min is { } lo && n < lo) && !(definition.Max is { } hi && n > hi) ? Int(n) : null,
        SettingValueType.StringList => Array(definition, value),
        _ => null,
    };

    /// <inheritdoc cref="Canonicalize(SettingDefinition, JsonElement)"/>
    public static string? Canonicalize(SettingDefinition definition, string json)
    {
        // Only JsonException is caught, so malformed text like "tru" returns the same null as
        // valid JSON of the wrong type.
        try
        {
            // For an Int with Min 0 and Max 10, " 7 " yields "7" and 11 yields null, because
            // either bound is checked only when it is set.
            using var doc = JsonDocument.Parse(json);
            return Canonicalize(definition, doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every element must be a JSON string, and must be in ItemValues when that list is non-empty.
    /// The element count may not exceed MaxItems. Order and duplicates are kept, so ["a","a"] with
    /// MaxItems 1 returns null.
    /// </summary>
    private static string? Array(SettingDefinition definition, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return null;
        var items = new List<string>();
        foreach (var it in value.EnumerateArray())
        {
            // A single null or number element rejects the whole array rather than being dropped.
            if (it.ValueKind != JsonValueKind.String || it.GetString() is not { } s) return null;
            if (definition.ItemValues.Length > 0 && !definition.ItemValues.Contains(s, StringComparer.Ordinal)) return null;
            items.Add(s);
        }
        // 超限是整项不合形状，不是「只留头几个」。
        if (definition.MaxItems is { } n && items.Count > n) return null;
        // Reserializing normalizes whitespace and escapes, so arrays written differently but
        // holding equal items give identical text.
        return StringList(items);
    }

    /// <summary>规范形的 <b>自由文本</b> 值还原成它的内部字符串；不是字符串形态就是 <b>null</b>。</summary>
    public static string? AsString(string canonical)
    {
        try
        {
            // "\"x\"" gives x, while "true" or an enum-free number gives null, so callers can tell
            // a string from other kinds.
            using var doc = JsonDocument.Parse(canonical);
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary><b>规范形的布尔值</b>是什么。不是 JSON 布尔值就是 <b>null</b> —— 不要猜成 false，那会把「写错了」当成「关掉了」。</summary>
    public static bool? AsBool(string canonical) => canonical switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };
}
