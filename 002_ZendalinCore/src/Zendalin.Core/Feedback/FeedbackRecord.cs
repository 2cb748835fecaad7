namespace Zendalin.Core.Feedback;

/// <summary>反馈针对的那条记录的种类。</summary>
public enum FeedbackRecordKind
{
    /// <summary>听写。</summary>
    Dictate,
    /// <summary>说说。</summary>
    Ask,
    /// <summary>翻译。</summary>
    Translate,
}

/// <summary>一条历史记录的反馈摘要。</summary>
public sealed record FeedbackRecord(
    FeedbackRecordKind Kind,
    string Text,
    bool Failed = false,
    string? RequestId = null,
    long? AtMs = null,
    string? Input = null,
    int? RecordingMs = null,
    string? AudioPath = null)
{
    /// <summary>这条记录可以拿来做反馈纠正：没有失败、不是说说、且有正文。</summary>
    public bool AllowsCorrection => !Failed && Kind != FeedbackRecordKind.Ask && Text.Length > 0;

    /// <summary>该种类的协议字面量：<c>"dictate" | "ask" | "translate"</c>。</summary>
    public static string Wire(FeedbackRecordKind kind) => kind switch
    {
        FeedbackRecordKind.Dictate => "dictate",
        FeedbackRecordKind.Ask => "ask",
        FeedbackRecordKind.Translate => "translate",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>该种类的标题。</summary>
    public static string Title(FeedbackRecordKind kind) => kind switch
    {
        FeedbackRecordKind.Dictate => Zendalin.Core.I18n.L.T("听写"),
        FeedbackRecordKind.Ask => Zendalin.Core.I18n.L.T("说说"),
        _ => Zendalin.Core.I18n.L.T("翻译"),
    };

    /// <summary>从历史条目造一条反馈摘要。</summary>
    /// <remarks>
    /// 正文优先取输出文本，输出为空时退回输入文本。失败条目不带输入；
    /// 只有没有来源标签的条目才带上 <paramref name="audioPath"/>。
    /// </remarks>
    public static FeedbackRecord From(Zendalin.Core.History.InteractionLog log, string? audioPath) =>
        new(
            Kind: log.IsTranslation ? FeedbackRecordKind.Translate : log.Kind == default ? FeedbackRecordKind.Dictate : FeedbackRecordKind.Ask,
            Text: string.IsNullOrWhiteSpace(log.OutputText) ? (log.InputText ?? "").Trim() : log.OutputText.Trim(),
            Failed: log.IsFailed,
            RequestId: log.RequestId,
            AtMs: log.CreatedAt,
            Input: log.IsFailed ? null : log.InputText,
            AudioPath: log.SourceLabel == null ? audioPath : null);
}
