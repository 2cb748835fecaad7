/*
 * Reads the "entitlements" object of a quota response into a record of nullable limits and flags,
 * where null means the server gave no usable value. TryParse first checks the shape, then fills
 * each field through ReadInt, ReadBool or ReadFeatures. Any exception along the way drops the
 * whole snapshot to null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Zendalin.Core.Pro;

/// <summary>服务端权威上限快照（对位 macOS <c>Entitlements.swift</c>）。
/// 全部字段可选 = 缺失即未知。</summary>
public sealed record Entitlements(
    int? KnowledgeMaxItems = null,
    int? AskKbItemsPerRequest = null,
    bool? HistorySync = null,
    bool? HistorySyncAvailable = null,
    int? PhraseMaxItems = null,
    int? MemoryMaxItems = null,
    int? CustomSoulMaxItems = null,
    int? CustomSkillMaxItems = null,
    int? RecordingMaxSeconds = null,
    bool? HistoryExport = null,
    IReadOnlyDictionary<string, string>? Features = null)
{
    /// <summary>从响应根对象的 <c>entitlements</c> 段解析；
    /// 根或该段不是对象 / 缺失 / 解析出错 → 返回 null。</summary>
    public static Entitlements? TryParse(JsonElement quotaRoot)
    {
        try
        {
            // A wrong shape returns null rather than an all-null record, so callers can tell "no
            // snapshot" from "snapshot with unknown fields".
            if (quotaRoot.ValueKind != JsonValueKind.Object
                || !quotaRoot.TryGetProperty("entitlements", out JsonElement ent)
                || ent.ValueKind != JsonValueKind.Object)
                return null;
            return new Entitlements(
                KnowledgeMaxItems: ReadInt(ent, "knowledgeMaxItems"),
                AskKbItemsPerRequest: ReadInt(ent, "askKbItemsPerRequest"),
                HistorySync: ReadBool(ent, "historySync"),
                HistorySyncAvailable: ReadBool(ent, "historySyncAvailable"),
                PhraseMaxItems: ReadInt(ent, "phraseMaxItems"),
                MemoryMaxItems: ReadInt(ent, "memoryMaxItems"),
                CustomSoulMaxItems: ReadInt(ent, "customSoulMaxItems"),
                CustomSkillMaxItems: ReadInt(ent, "customSkillMaxItems"),
                RecordingMaxSeconds: ReadInt(ent, "recordingMaxSeconds"),
                HistoryExport: ReadBool(ent, "historyExport"),
                Features: ReadFeatures(ent));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary><c>features</c> 字符串表。仅收字符串值；段缺失或不是对象 → null。</summary>
    private static IReadOnlyDictionary<string, string>? ReadFeatures(JsonElement ent)
    {
        // A missing or non-object features value gives null, which is distinct from the empty
        // dictionary returned when the object exists but holds no strings.
        if (!ent.TryGetProperty("features", out JsonElement f) || f.ValueKind != JsonValueKind.Object)
            return null;
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty prop in f.EnumerateObject())
        {
            // Non-string values are skipped silently; for example, {"a":"x","b":1} yields only
            // a→x, and a repeated name keeps its last string value.
            if (prop.Value.ValueKind == JsonValueKind.String)
                dict[prop.Name] = prop.Value.GetString() ?? "";
        }
        return dict;
    }

    /// <summary>严格 Int 读取：缺失 / 非整数 / 字符串 / 布尔 = null（macOS 用 <c>as? Int</c>）。</summary>
    private static int? ReadInt(JsonElement obj, string key)
    {
        // Only JSON numbers pass this check, so "5" as a string, true, or JSON null all give null.
        if (!obj.TryGetProperty(key, out JsonElement e) || e.ValueKind != JsonValueKind.Number)
            return null;
        // TryGetInt32 rejects fractions and out-of-range values, so 3.5 or 3000000000 read as null
        // instead of throwing.
        return e.TryGetInt32(out int v) ? v : null;
    }

    /// <summary>可空布尔读取：缺失 / 非布尔 = null（错型当未知）。</summary>
    private static bool? ReadBool(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out JsonElement e)) return null;
        // Only literal true and false count; 0, 1, "true" or JSON null are treated as unknown.
        if (e.ValueKind == JsonValueKind.True) return true;
        if (e.ValueKind == JsonValueKind.False) return false;
        return null;
    }
}
