using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>
/// 人格（= 问抡的可选 prompt 角色；preset + custom 同一张表）。
/// 对位 macOS <c>Soul.swift</c>。
/// <para>
/// emoji 字段双语义：以 <c>"sf:"</c> 开头代表 macOS SF Symbol 名；否则才是真实 emoji。
/// </para>
/// </summary>
public sealed record Soul(
    string Id,
    string DisplayName,
    string Emoji,
    string PromptText,
    bool IsPreset,
    string Tagline)
{
    private const string SFSymbolPrefix = "sf:";

    /// <summary>
    /// At least one character must follow the prefix, so a bare "sf:" counts as a plain emoji. The
    /// ordinal comparison ignores culture.
    /// </summary>
    public bool IsSFSymbol =>
        Emoji.Length > SFSymbolPrefix.Length && Emoji.StartsWith(SFSymbolPrefix, StringComparison.Ordinal);

    /// <summary>去掉 <c>"sf:"</c> 前缀后的 SF Symbol 名；不是 SF Symbol 时 null。</summary>
    public string? SFSymbolName => IsSFSymbol ? Emoji[SFSymbolPrefix.Length..] : null;

    /// <summary>解析单条 soul JSON。id 必须是非空字符串（否则本条无效返回 null）；
    /// 其余字段用 JsonReader 取值。</summary>
    public static Soul? ParseOne(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        string id = JsonHelp.Str(e, "id");
        // An empty id makes the entry invalid.
        if (string.IsNullOrEmpty(id)) return null;
        return new Soul(
            Id: id,
            DisplayName: JsonHelp.Str(e, "displayName"),
            Emoji: JsonHelp.Str(e, "emoji"),
            PromptText: JsonHelp.Str(e, "promptText"),
            IsPreset: JsonHelp.Bool(e, "isPreset"),
            Tagline: JsonHelp.Str(e, "tagline"));
    }

    /// <summary>解析 <c>GET /v1/souls</c> 返回体（顺序保留以控制展示优先级）。
    /// JSON 非法 / 无 souls → 空表；条目无效 → 跳过。</summary>
    public static IReadOnlyList<Soul> ParseList(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A non-object root, or a missing or non-array souls member, gives an empty list
            // rather than null.
            if (root.ValueKind != JsonValueKind.Object) return Array.Empty<Soul>();
            if (!root.TryGetProperty("souls", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<Soul>();

            var result = new List<Soul>();
            // Invalid entries are skipped and the remaining order is kept.
            foreach (JsonElement item in arr.EnumerateArray())
            {
                Soul? parsed = ParseOne(item);
                if (parsed is not null) result.Add(parsed);
            }
            return result;
        }
        catch (JsonException)
        {
            // Only JsonException is caught. A null json makes JsonDocument.Parse throw
            // ArgumentNullException, which propagates.
            return Array.Empty<Soul>();
        }
    }

    /// <summary>解析 <c>POST /v1/souls</c> 成功体 <c>{"soul":{...}}</c>。</summary>
    public static Soul? ParseCreated(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A soul member that is not an object gives null through ParseOne.
            return root.TryGetProperty("soul", out JsonElement soul) ? ParseOne(soul) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
