/*
 * Holds one logged interaction for any InteractionKind: input, output, creation time, optional
 * labels, status and sync flag. The derived properties classify an entry as failed, translation or
 * question. DisplayTitle picks a visible label through NormalizeDisplayTitle, falling back to the
 * localized kind title.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Zendalin.Core.I18n;

namespace Zendalin.Core.History;

/// <summary>
/// 说说 / 听写 共用的「记录」。
/// </summary>
public sealed record InteractionLog(
    int Id,
    InteractionKind Kind,
    string InputText,
    string OutputText,
    long CreatedAt,
    string? TaskLabel = null,
    string? SkillName = null,
    string? SourceVerb = null,
    string? RequestId = null,
    string? Status = null,
    string? AudioFileName = null,
    string? SourceLabel = null,
    [property: JsonPropertyName("isSynced")] bool IsSynced = false)
{
    public bool IsFailed => Status == StatusFailed;

    public bool IsTranslation =>
        SourceVerb?.Trim() == "翻译" || TaskLabel?.Trim() == "翻译";

    /// <summary>
    /// A failed entry, a translation or any dictation entry is never counted as a question.
    /// </summary>
    public bool IsQuestion => !IsFailed && !IsTranslation && Kind != InteractionKind.Dictation;

    public string DisplayTitle
    {
        get
        {
            if (Kind == InteractionKind.Dictation) return Title(Kind);
            // SourceVerb is tried first; for example, SourceVerb "说说" normalizes to null, so
            // TaskLabel is used next.
            foreach (var raw in new[] { SourceVerb, TaskLabel, SkillName })
            {
                var t = NormalizeDisplayTitle(raw);
                if (t is not null) return t;
            }
            return Title(Kind);
        }
    }

    // ── 静态工具

    public const string StatusOk = "ok";
    public const string StatusFailed = "failed";

    private static readonly HashSet<string> TechnicalHints = new HashSet<string>(
        new[] { "简单", "直答", "问答", "随心问", "说说", "随便问", "single", "variants" },
        StringComparer.Ordinal);

    /// <summary>显示层兜底：不把技能通道名当用户说的话。</summary>
    public static string? NormalizeDisplayTitle(string? raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return null;
        // Matches the whole trimmed text exactly, so "简单任务" passes through.
        if (TechnicalHints.Contains(t)) return null;
        // This check runs before the 文本处理 rule, so any calendar-like label becomes the single
        // localized 日程 title.
        if (t.Contains("日历", StringComparison.Ordinal) || t.Contains("日程", StringComparison.Ordinal))
            return L.T("日程");
        if (t.Contains("文本处理", StringComparison.Ordinal)) return null;
        return L.T(t);
    }

    public static string Title(InteractionKind kind) =>
        kind == InteractionKind.Dictation ? L.T("听写") : L.T("说说");
}
