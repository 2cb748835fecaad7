/*
 * Copies the optional speechPackTesting array of a parsed hello response into plain records, one
 * per well-formed element, without checking the values. FromHelloRoot walks the array and reads
 * each string field through Str, skipping any element that fails a check. When nothing survives,
 * the result is null rather than an empty list.
 */
using System.Text.Json;

namespace Zendalin.Core.Pro;

/// <summary>
/// 服务端 hello 响应可选挂的 <c>speechPackTesting</c> 数组的一个元素。
///
/// 只把线上字段（id / version / sha256 / bytes / url）忠实搬进纯数据记录，这里不做校验。
/// </summary>
public sealed record SpeechPackTestRef(string Id, string Version, string Sha256, long Bytes, string Url)
{
    /// <summary>
    /// 缺键或非数组返回 <c>null</c>，绝不抛异常。逐项宽容：非 object、缺字段、
    /// <c>bytes</c> 非整数的元素静默跳过；一个合法元素都没有时也返回 <c>null</c>。
    /// </summary>
    internal static IReadOnlyList<SpeechPackTestRef>? FromHelloRoot(JsonElement root)
    {
        if (!root.TryGetProperty("speechPackTesting", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
            return null;
        var refs = new List<SpeechPackTestRef>();
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            if (Str(item, "id") is not { } id) continue;
            if (Str(item, "version") is not { } version) continue;
            if (Str(item, "sha256") is not { } sha256) continue;
            if (Str(item, "url") is not { } url) continue;
            // bytes must be a JSON number that fits a long, so a value such as 1.5, or one beyond
            // the Int64 range, makes TryGetInt64 fail and drops the element.
            if (!item.TryGetProperty("bytes", out var b) || b.ValueKind != JsonValueKind.Number
                || !b.TryGetInt64(out var bytes)) continue;
            refs.Add(new SpeechPackTestRef(id, version, sha256, bytes, url));
        }
        return refs.Count > 0 ? refs : null;
    }

    /// <summary>
    /// Str gives null for a missing key and for any non-string kind, including JSON null, so such a
    /// field drops the whole element.
    /// </summary>
    private static string? Str(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
