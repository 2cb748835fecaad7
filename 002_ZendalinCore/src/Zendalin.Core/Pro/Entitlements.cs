/*
 * Turns the quota JSON's "entitlements" object into an Entitlements record. Any limit or flag that
 * is absent or has the wrong JSON type stays null. TryParse is the entry point and hands the
 * object to small readers that accept only exact JSON kinds, so a quoted number or the string
 * "true" counts as missing. The short offline dictation policy is accepted only as a whole: it
 * needs a valid duration and at least one locale string.
 */
using System.Text.Json;

namespace Zendalin.Core.Pro;

/// <summary>
/// 双端共享：平台分级 + 按用户名额覆盖
/// </summary>
/// <param name="HistorySync">语音速记云同步总开关</param>
/// <param name="SayItRecordingMaxSeconds">语音速记：「说一下」附加录音最长秒数</param>
/// <param name="ShortOfflineDictation">短语音主路机端识别白名单 + 时长上限；未输出或字段无效则无。</param>
/// <param name="DeviceDictationLocales">设备上机器识别语言 id；未输出则无。</param>
/// <param name="Features">功能 key → free/trial/pro</param>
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
    IReadOnlyDictionary<string, string>? Features = null,
    int? ClipboardMaxItems = null,
    int? SayItRecordingMaxSeconds = null,
    ShortOfflinePolicy? ShortOfflineDictation = null,
    IReadOnlyList<string>? DeviceDictationLocales = null,
    VoiceFocusConfig? VoiceFocus = null,
    IReadOnlyList<SpeechPackTestRef>? SpeechPackTesting = null)
{
    /// <summary>
    /// Example: {"maxDurationMs":8000,"locales":["zh-CN"]} yields a policy. A maxDurationMs of 0,
    /// 60001 or 8000.5, or a missing locales array, yields null.
    /// </summary>
    static ShortOfflinePolicy? ReadShortOffline(JsonElement sr)
    {
        if (!sr.TryGetProperty("shortOfflineDictation", out var sp) || sp.ValueKind != JsonValueKind.Object)
            return null;
        var len = ReadInt(sp, "maxDurationMs");
        // 缺上限或越界：得不到确定时长策略，则不启用（按不支持处理）
        if (len == null || len is < 1 or > 60_000)
            return null;
        var loc = ReadStrings(sp, "locales");
        // An array that holds only non-strings, such as [1,2], filters down to empty and is
        // rejected here too.
        if (loc is not { Count: > 0 }) return null;
        return new ShortOfflinePolicy(loc, (int)len);
    }

    /// <summary>
    /// Non-string elements are dropped without notice. An empty array returns an empty list rather
    /// than null, so callers can tell "listed none" from "not sent".
    /// </summary>
    static IReadOnlyList<string>? ReadStrings(JsonElement sp, string prop)
    {
        if (!sp.TryGetProperty(prop, out var av) || av.ValueKind != JsonValueKind.Array) return null;
        return av.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!).ToArray();
    }

    public static Entitlements? TryParse(JsonElement quotaRoot)
    {
        try
        {
            // A non-object root, or a missing or non-object "entitlements", yields null rather
            // than a record whose fields are all null.
            if (quotaRoot.ValueKind != JsonValueKind.Object || !quotaRoot.TryGetProperty("entitlements", out var e)
                || e.ValueKind != JsonValueKind.Object) return null;
            return new Entitlements
            {
                KnowledgeMaxItems = ReadInt(e, "knowledgeMaxItems"),
                AskKbItemsPerRequest = ReadInt(e, "askKbItemsPerRequest"),
                HistorySync = ReadBool(e, "historySync"),
                HistorySyncAvailable = ReadBool(e, "historySyncAvailable"),
                HistoryExport = ReadBool(e, "historyExport"),
                Features = ReadFeatures(e),
                PhraseMaxItems = ReadInt(e, "phraseMaxItems"),
                ClipboardMaxItems = ReadInt(e, "clipboardMaxItems"),
                MemoryMaxItems = ReadInt(e, "memoryMaxItems"),
                CustomSoulMaxItems = ReadInt(e, "customSoulMaxItems"),
                CustomSkillMaxItems = ReadInt(e, "customSkillMaxItems"),
                RecordingMaxSeconds = ReadInt(e, "recordingMaxSeconds"),
                SayItRecordingMaxSeconds = ReadInt(e, "sayItRecordingMaxSeconds"),
                ShortOfflineDictation = ReadShortOffline(e),
                DeviceDictationLocales = ReadStrings(e, "deviceDictationLocales"),
                VoiceFocus = VoiceFocusConfig.Parse(e),
                SpeechPackTesting = SpeechPackTestRef.FromHelloRoot(e),
            };
        }
        catch
        {
            // An exception from any one reader, including VoiceFocusConfig.Parse or
            // SpeechPackTestRef.FromHelloRoot, discards every field, not only that reader's own.
            return null;
        }
    }

    static IReadOnlyDictionary<string, string>? ReadFeatures(JsonElement entitlements)
    {
        if (!entitlements.TryGetProperty("features", out var f) || f.ValueKind != JsonValueKind.Object) return null;
        // Keys compare ordinally, so "Ask" and "ask" are separate features. Non-string values are
        // skipped, and a repeated name keeps its last value.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in f.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String)
                d[p.Name] = p.Value.GetString() ?? "";
        return d;
    }

    /// <summary>
    /// Only JSON numbers that fit Int32 pass. The values 3.5 and 3000000000 become null, as does
    /// the string "3".
    /// </summary>
    static int? ReadInt(JsonElement sp, string prop) =>
        sp.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
            ? i
            : null;
    /// <summary>
    /// Only the literals true and false count; the string "true" or the number 1 gives null.
    /// </summary>
    static bool? ReadBool(JsonElement sp, string prop)
    {
        if (!sp.TryGetProperty(prop, out var v)) return null;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        return null;
    }
}
