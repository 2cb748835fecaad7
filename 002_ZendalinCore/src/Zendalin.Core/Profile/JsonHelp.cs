/*
 * Provides small System.Text.Json readers for request bodies. RootObject parses a string and keeps
 * it only when its root is an object. Each field reader checks the value kind before reading, so a
 * wrong type gives a fallback value instead of an exception.
 */
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>API 入参（<c>LlmProfileApi</c>/<c>SttProfileApi</c>）的 JSON 小工具，给两个 Editor 类共用——
/// 两者都得手动验类型（非对象、非数组、值类型不对），这些 helper 就是它们反复拆解 JSON 的手法。
/// <para><b>Optional*</b> 缺失/类型不对/不在范围内一律返回 null（不回退默认值）：调用方要区分"请求方没给"和"给了一个值"，<c>Range.From(x ?? 默认值)</c> 才对；
/// 反过来写成回退默认值的样子，<c>maxTokens: 0</c> 这种非法值就会被偷偷盖成默认值、绕过 Range 校验。</para></summary>
internal static class JsonHelp
{
    internal static JsonElement? RootObject(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is needed because the document is disposed when the using block ends, and the
            // returned element must outlive it.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>顶层 <paramref name="name"/> 是数组时产出其中每个对象元素；字符串元素/null/嵌套数组跳过，因为 <c>Str()</c>
    /// 直接读字段会把它们问崩/读错。</summary>
    internal static IEnumerable<JsonElement> EnumerateArrayProperty(string json, string name)
    {
        // As an iterator, this parses only on first enumeration; a non-object root, a missing name
        // or a non-array value yields nothing.
        if (RootObject(json) is not { } root || !root.TryGetProperty(name, out var arr)
            || arr.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in arr.EnumerateArray())
            if (item.ValueKind == JsonValueKind.Object)
                yield return item;
    }

    internal static string Str(JsonElement e, string name) => OptionalStr(e, name) ?? "";

    internal static string? OptionalStr(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>读整数字段：字段缺失、不是 JsonValueKind.Number 或超出 int 范围一律返回 0。</summary>
    internal static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>
    /// TryGetInt64 fails for fractional numbers like 1.5 and for values beyond the long range, and
    /// both cases return null.
    /// </summary>
    internal static long? OptionalLong(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i : null;

    internal static double? OptionalDouble(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var i) ? i : null;

    /// <summary>
    /// True only for a JSON true; the string "true", numbers and missing fields all give false.
    /// </summary>
    internal static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
