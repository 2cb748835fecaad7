/*
 * Turns the cursorContext section of a server config into three character limits, and cuts text to
 * a number of code points. ParseConfig reads each field with GetInt, and From passes the values
 * through the CursorContextLimits clamp methods. The private constructor receives only those
 * results, so every config holds values inside the floor–ceiling ranges. The effective
 * selection-translate limit is the smaller of the selection limit and the replace limit.
 * LastCodePoints and FirstCodePoints keep surrogate pairs together when trimming.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendalin.Core;

/// <summary>
/// 服务端下发的划词光标上下文采集上限（来自 config.json 的 cursorContext 段）。
/// <para>三个上限：源文本读取上限 SourceMaxChars、替换上限 ReplaceMaxChars、
/// 划词翻译上限 SelectionTranslateMaxChars。</para>
/// <para>服务端值是外部输入，统一在这里 clamp 到各自的上下限；缺省时取默认值。</para></summary>
public static class CursorContextLimits
{
    public const int DefaultSourceMaxChars = 3000;
    public const int SourceMaxCharsFloor = 800;
    public const int SourceMaxCharsCeiling = 8000;

    public const int DefaultReplaceMaxChars = 3000;
    public const int ReplaceMaxCharsFloor = 500;
    public const int ReplaceMaxCharsCeiling = 3000;

    public const int DefaultSelectionTranslateMaxChars = 1000;
    public const int SelectionTranslateMaxCharsFloor = 200;
    /// <summary>划词翻译上限不超过替换上限。</summary>
    public const int SelectionTranslateMaxCharsCeiling = ReplaceMaxCharsCeiling;

    /// <summary>源文本读取上限：clamp 到 [<see cref="SourceMaxCharsFloor"/>, <see cref="SourceMaxCharsCeiling"/>]，缺省取默认值。</summary>
    public static int SourceMaxChars(int? raw) => Clamp(raw, SourceMaxCharsFloor, SourceMaxCharsCeiling, DefaultSourceMaxChars);

    /// <summary>替换上限：clamp 到 [<see cref="ReplaceMaxCharsFloor"/>, <see cref="ReplaceMaxCharsCeiling"/>]，缺省取默认值。</summary>
    public static int ReplaceMaxChars(int? raw) => Clamp(raw, ReplaceMaxCharsFloor, ReplaceMaxCharsCeiling, DefaultReplaceMaxChars);

    /// <summary>划词翻译上限：clamp 到 [<see cref="SelectionTranslateMaxCharsFloor"/>, 替换上限的天花板]，缺省取默认值。</summary>
    public static int SelectionTranslateMaxChars(int? raw)
        => Clamp(raw, SelectionTranslateMaxCharsFloor, ReplaceMaxCharsCeiling, DefaultSelectionTranslateMaxChars);

    /// <summary>实际生效的划词翻译上限：划词翻译上限与替换上限取 min。</summary>
    public static int EffectiveSelectionTranslateMaxChars(int? selectionTranslate, int? replace)
        => Math.Min(SelectionTranslateMaxChars(selectionTranslate), ReplaceMaxChars(replace));

    /// <summary>
    /// A present value is clamped rather than replaced: for the source limit, 10000 becomes 8000, 0
    /// or -5 becomes 800, and only null gives the default 3000.
    /// </summary>
    private static int Clamp(int? raw, int min, int max, int fallback)
        => raw is { } value ? Math.Clamp(value, min, max) : fallback;

    /// <summary>取文本尾部最多 max 个 code point；保留 UTF-16 代理对完整性，不切出孤立的低位代理项。</summary>
    public static string LastCodePoints(string text, int max)
    {
        // A zero or negative max returns an empty string.
        if (max <= 0) return string.Empty;
        // A string's UTF-16 length is never less than its code-point count, so text no longer than
        // max chars already fits.
        if (text.Length <= max) return text;
        var start = text.Length;
        var points = 0;
        // Walks back one code point per step; e.g. "a😀" with max 1 lands on the low surrogate at
        // index 2, steps over its high surrogate to index 1, and returns "😀".
        while (start > 0 && points < max)
        {
            start--;
            // A low surrogate with no high surrogate before it counts as a code point by itself.
            if (start > 0 && char.IsLowSurrogate(text[start]) && char.IsHighSurrogate(text[start - 1]))
                start--;
            points++;
        }
        return text[start..];
    }

    public static string FirstCodePoints(string text, int max)
    {
        if (max <= 0) return string.Empty;
        if (text.Length <= max) return text;
        var index = 0;
        // Counts forward the same way; e.g. "😀ab" with max 2 advances 2 chars for the pair and 1
        // for 'a', and returns "😀a".
        for (var points = 0; index < text.Length && points < max; points++)
        {
            // A high surrogate not followed by a low one is taken alone, so an unpaired char never
            // swallows its neighbour.
            if (index + 1 < text.Length && char.IsHighSurrogate(text[index]) && char.IsLowSurrogate(text[index + 1]))
                index += 2;
            else
                index++;
        }
        return text[..index];
    }
}

public sealed record CursorContextConfig
{
    /// <summary>
    /// Only From calls this constructor and the properties have no setters, so no value can skip
    /// clamping.
    /// </summary>
    private CursorContextConfig(int sourceMaxChars, int replaceMaxChars, int selectionTranslateMaxChars)
    {
        SourceMaxChars = sourceMaxChars;
        ReplaceMaxChars = replaceMaxChars;
        SelectionTranslateMaxChars = selectionTranslateMaxChars;
    }

    public int SourceMaxChars { get; }

    public int ReplaceMaxChars { get; }

    public int SelectionTranslateMaxChars { get; }

    /// <summary>实际生效的划词翻译上限（= <see cref="SelectionTranslateMaxChars"/> 与 <see cref="ReplaceMaxChars"/> 取 min）。</summary>
    public int EffectiveSelectionTranslateMaxChars => Math.Min(SelectionTranslateMaxChars, ReplaceMaxChars);

    /// <summary>全部取 <see cref="CursorContextLimits"/> 默认值的配置。</summary>
    public static CursorContextConfig Default { get; } = From(null, null, null);

    /// <summary>按 <see cref="CursorContextLimits"/> 的门槛规范化各字段，返回已限缩的配置。</summary>
    public static CursorContextConfig From(int? sourceMaxChars, int? replaceMaxChars, int? selectionTranslateMaxChars)
        => new(
            CursorContextLimits.SourceMaxChars(sourceMaxChars),
            CursorContextLimits.ReplaceMaxChars(replaceMaxChars),
            CursorContextLimits.SelectionTranslateMaxChars(selectionTranslateMaxChars));

    /// <summary>解析服务端 config.json 的 cursorContext 段；缺段或 JSON 非法时退回默认值。</summary>
    public static CursorContextConfig ParseConfig(string json)
    {
        try
        {
            // Malformed JSON throws JsonException here and falls back to Default below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("cursorContext", out var cc) ||
                cc.ValueKind != JsonValueKind.Object)
                return Default;
            // Each field falls back on its own: {"cursorContext":{"replaceMaxChars":400}} gives
            // source 3000, replace 500, selection 1000, and an effective selection limit of 500.
            return From(GetInt(cc, "sourceMaxChars"), GetInt(cc, "replaceMaxChars"), GetInt(cc, "selectionTranslateMaxChars"));
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <summary>
    /// A decimal, a string or an out-of-range number yields null, which the clamp methods turn into
    /// the default.
    /// </summary>
    private static int? GetInt(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
}
