/*
 * Builds the outbound `input` JSON object of an Ask request from an immutable snapshot of cursor
 * context, selection, clipboard, translation settings, prompt, front app and previous-round
 * fields. ToJson always writes the time. It trims each string field through Str and writes it only
 * if something is left. The snippet list and kbRetrieval are written only when present. Cursor
 * context is sliced to the normalized limit only at write time, so the record itself keeps the
 * full text.
 */
using System.Text;
using System.Text.Json;

namespace Zendalin.Core.Ask;

/// <summary>
/// Ask 请求 input 子树的一次出站快照。
/// </summary>
public sealed record AskContext
{
    /// <summary>光标上下文截断长度选项,默认 3000;出站时经 CursorContextLimits.SourceMaxChars 规整。</summary>
    public int SourceMaxChars { get; init; } = CursorContextLimits.DefaultSourceMaxChars;

    /// <summary>光标前文本。仅透传完整文本,切片(CursorContextLimits.LastCodePoints)在出站时做。</summary>
    public string? ContextBefore { get; init; }

    /// <summary>光标后文本。切片同理(FirstCodePoints)。</summary>
    public string? ContextAfter { get; init; }

    public string? SelectedText { get; init; }
    /// <summary>剪贴板只读原文。非空白时出站另写 clipboardAmbient。</summary>
    public string? Clipboard { get; init; }

    /// <summary>快捷键操作口径(如 translation)。</summary>
    public string? QuickIntent { get; init; }
    /// <summary>译文目标语言展示名。</summary>
    public string? TranslationTargetLanguage { get; init; }
    /// <summary>译文目标语言代码。</summary>
    public string? TranslationTargetLanguageCode { get; init; }
    /// <summary>用户设置的自定义提示词;null 则不发该项。</summary>
    public string? CustomPrompt { get; init; }
    public string? SoulId { get; init; }
    public IReadOnlyList<string> SnippetNames { get; init; } = Array.Empty<string>();
    public bool? KbRetrieval { get; init; }          // null = 不发该项
    public string? Locale { get; init; }
    public string? FrontmostAppBundleId { get; init; }
    public string? FrontmostAppName { get; init; }

    /// <summary>上一轮回答的摘要。</summary>
    public string? PrevAskGist { get; init; }
    /// <summary>上一轮回答的响应 id。</summary>
    public string? PrevResponseId { get; init; }

    /// <summary>
    /// The initializer runs when the record is constructed, so the time sent is the snapshot's
    /// creation time, not the time ToJson is called.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;

    /// <summary>把 input 子树序列化为单行 JSON;空白字段不写出。</summary>
    public string ToJson()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("time", FormatTime(Time));
            Str(w, "locale", Locale);
            Str(w, "selectedText", SelectedText);
            Str(w, "clipboard", Clipboard);
            // The flag follows the same trim test Str uses, so it appears exactly when clipboard
            // is written: "  x " writes "x" plus the flag, while "   " writes neither.
            if (!string.IsNullOrEmpty(Clipboard?.Trim())) w.WriteBoolean("clipboardAmbient", true);
            Str(w, "quickIntent", QuickIntent);
            Str(w, "translationTargetLanguage", TranslationTargetLanguage);
            Str(w, "translationTargetLanguageCode", TranslationTargetLanguageCode);
            Str(w, "customPrompt", CustomPrompt);
            Str(w, "soulId", SoulId);
            Str(w, "frontmostAppBundleId", FrontmostAppBundleId);
            Str(w, "frontmostAppName", FrontmostAppName);
            Str(w, "prevAskGist", PrevAskGist);
            Str(w, "prevResponseId", PrevResponseId);
            // An empty list omits the key entirely, and the names themselves are written as given,
            // without trimming or filtering.
            if (SnippetNames.Count > 0)
            {
                w.WriteStartArray("snippetNames");
                foreach (var n in SnippetNames) w.WriteStringValue(n);
                w.WriteEndArray();
            }
            // Only a set value is written, so false is sent explicitly while null leaves the key
            // out.
            if (KbRetrieval is { } kbv) w.WriteBoolean("kbRetrieval", kbv);  // null = 不发该项
            // Context is not trimmed like the Str fields, and whitespace-only context is still
            // written. contextBefore keeps its last code points and contextAfter its first, both
            // limited by the normalized length.
            var maxChars = CursorContextLimits.SourceMaxChars(SourceMaxChars);
            if (!string.IsNullOrEmpty(ContextBefore)) w.WriteString("contextBefore", CursorContextLimits.LastCodePoints(ContextBefore, maxChars));
            if (!string.IsNullOrEmpty(ContextAfter)) w.WriteString("contextAfter", CursorContextLimits.FirstCodePoints(ContextAfter, maxChars));
            w.WriteEndObject();
        }
        // The writer's using block must end before this line so its buffered output is flushed
        // into the stream; reading earlier could return incomplete JSON.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Trims first, so surrounding whitespace is dropped from written values and whitespace-only
    /// values are skipped.
    /// </summary>
    private static void Str(Utf8JsonWriter w, string name, string? value)
    {
        var t = value?.Trim();
        if (!string.IsNullOrEmpty(t)) w.WriteString(name, t);
    }

    /// <summary>按时间自身的偏移格式化为 `yyyy-MM-dd 星期 HH:mm UTC±N`(zh-CN)。</summary>
    private static string FormatTime(DateTimeOffset time)
    {
        var zh = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
        var dateTime = time.ToString("yyyy-MM-dd dddd HH:mm", zh);
        // The cast truncates fractional offsets: +05:30 gives "UTC+5", -03:30 gives "UTC-3", and a
        // zero offset gives "UTC+0".
        var off = (int)time.Offset.TotalHours;
        var sign = off >= 0 ? "+" : "-";
        return dateTime + " UTC" + sign + Math.Abs(off);
    }
}
