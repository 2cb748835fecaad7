using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>
/// 一个人格（Soul）：AI 回复的口吻指令，拼进每次 Pro 请求的 systemPrompt。对应服务端
/// soul.ts `PublicSoul` 与 `/api/soul/list` / `/soul/create` 的响应形态。
///
/// 字段名与服务端 JSON 1:1（id / displayName / emoji / promptText / isPreset / tagline），
/// 解析直通、无需换名。
/// </summary>
public sealed record Soul(
    string Id,
    string DisplayName,
    string Emoji,
    string PromptText,
    bool IsPreset,
    /// 创建页面副标题；与展示用 promptText 独立（发给后端的系统指令）
    string Tagline)
{
    /// <summary>
    /// IsSFSymbol needs at least one character after "sf:", so a bare "sf:" stays plain text and
    /// SFSymbolName is null.
    /// </summary>
    private const string SFSymbolPrefix = "sf:";

    /// emoji 字段以 "sf:" 前缀存放 SF Symbol 名（如 "sf:person.circle"）时为 true。图标统一走 SF Symbols。
    public bool IsSFSymbol => Emoji.Length > SFSymbolPrefix.Length
        && Emoji.StartsWith(SFSymbolPrefix, StringComparison.Ordinal);

    /// SF Symbol 名（剥掉 "sf:" 前缀）；不是 SF Symbol 格式时为 null。
    public string? SFSymbolName => IsSFSymbol ? Emoji[SFSymbolPrefix.Length..] : null;

    /// <summary>解析一条 Soul；不是 object 或缺 id 视为非法返回 null。</summary>
    public static Soul? ParseOne(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id = e.StrOf("id");
        // Only id is mandatory. An entry without it is dropped rather than failing the whole list.
        if (string.IsNullOrEmpty(id)) return null;
        return new Soul(
            Id: id,
            DisplayName: e.StrOr("displayName"),
            Emoji: e.StrOr("emoji"),
            PromptText: e.StrOr("promptText"),
            IsPreset: e.BoolOf("isPreset"),
            Tagline: e.StrOf("tagline"));
    }

    /// <summary>`/api/soul/list` 或解锁码响应（matching-api.md：5.2b 沿用同形态，带自定义人格）。</summary>
    public static IReadOnlyList<Soul> ParseList(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Anything other than an object holding a "souls" array yields an empty list, the same
            // as unparseable JSON.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("souls", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<Soul>();
            var list = new List<Soul>();
            foreach (var item in arr.EnumerateArray())
            {
                var s = ParseOne(item);
                // Invalid entries are skipped one by one, and valid ones keep the server order.
                if (s is not null) list.Add(s);
            }
            return list;
        }
        catch (JsonException) { return Array.Empty<Soul>(); }
    }

    /// <summary>`/api/soul/create` 的响应：创建即自动选中，返新建的 soul。</summary>
    public static Soul? ParseCreated(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // A missing "soul" property and an invalid soul both give null.
            return doc.RootElement.TryGetProperty("soul", out var s) ? ParseOne(s) : null;
        }
        catch (JsonException) { return null; }
    }
}
