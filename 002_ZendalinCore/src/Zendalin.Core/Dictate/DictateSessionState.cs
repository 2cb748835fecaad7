/*
 * Immutable state that DictateSession replaces as a whole and passes to StateChanged. Updates use
 * a with-expression or a new instance, and each recording starts from a new instance with default
 * fields.
 */
using Zendalin.Core.Input;

namespace Zendalin.Core.Dictate;

/// <summary>Snapshot for the UI / host. Immutable.</summary>
public sealed record DictateSessionState
{
    public DictateStage Stage { get; init; }
    /// <summary>状態メッセージ(直近でユーザーが目にした文言)</summary>
    public string Message { get; init; } = "";
    public bool IsError { get; init; }
    public bool IsCancelled { get; init; }
    /// <summary>機械が判別するためのエラーコード。メッセージ文言は判定の根拠にしない</summary>
    public string ErrorCode { get; init; } = "";
    public string? ErrorDetail { get; init; }
    /// <summary>
    /// Counts presses ignored while busy within the current state lineage; it resets when a new
    /// instance is created.
    /// </summary>
    public int IgnoredHotkeyPresses { get; init; }
    public string Text { get; init; } = "";
    public TextDeliveryOutcome? Delivery { get; init; }
    /// <summary>アップロードした WAV</summary>
    public byte[]? UploadedWav { get; init; }
    /// <summary>この口述のリクエストID</summary>
    public string? RequestId { get; init; }
    /// <summary>端末内で文字起こししたときのロケール</summary>
    public string? OfflineLocale { get; init; }
    public string LearningBefore { get; init; } = "";
    public string LearningAfter { get; init; } = "";
    /// <summary>ネットワーク確認(VoiceNetworkCheck)の失敗分類</summary>
    public VoiceNetworkCheck.Problem? NetworkProblem { get; init; }
    public bool OffersUndo { get; init; }
    public bool KeptInHistory { get; init; }
    public string HistoryMessage { get; init; } = "";
    /// <summary>入力カード用のストリーミング中の下書き文字</summary>
    public string StreamingText { get; init; } = "";
    public bool StreamedToCard { get; init; }
    /// <summary>送り込みに失敗したか</summary>
    public bool InsertionMissed { get; init; }
    /// <summary>文字起こし中または整形中</summary>
    public bool IsBusy => Stage is DictateStage.Transcribing or DictateStage.Polishing;
}
