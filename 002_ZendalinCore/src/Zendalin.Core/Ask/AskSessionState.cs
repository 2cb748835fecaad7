/*
 * Holds the state of one Ask turn as an immutable record. Callers set its init-only properties
 * with object initializers or with-expressions, and IsBusy is computed from Stage alone.
 */
using System.Collections.Generic;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;

namespace Zendalin.Core.Ask;

/// <summary>One turn's Ask UI state.</summary>
public sealed record AskSessionState
{
    /// <summary>
    /// Only Recording and Transcribing make IsBusy true; every other stage reads as idle.
    /// </summary>
    public AskStage Stage { get; init; }
    public string? Message { get; init; }
    public bool IsError { get; init; }
    public bool IsCancelled { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorDetail { get; init; }
    public int IgnoredHotkeyPresses { get; init; }
    public HotkeyAction? Action { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check unless an
    /// initializer sets it to null.
    /// </summary>
    public IReadOnlyList<AskVariant> Variants { get; init; } = [];
    public string? Text { get; init; }
    public TextDeliveryOutcome? Delivery { get; init; }
    /// <summary>
    /// Record equality compares this array and the lists by reference, so two states with equal
    /// bytes but separate arrays are unequal.
    /// </summary>
    public byte[]? UploadedWav { get; init; }
    public string? RequestId { get; init; }
    public string? InputText { get; init; }
    public string? TaskLabel { get; init; }
    public bool KeptInHistory { get; init; }
    public string? HistoryMessage { get; init; }
    public bool OffersUndo { get; init; }
    /// <summary>The <see cref="AskAnswerCard"/> for a succeeded Ask; null otherwise.</summary>
    public AskAnswerCard? AnswerCard { get; init; }
    public TranslationTarget? TranslationTarget { get; init; }
    public bool IsSelectionTranslation { get; init; }
    public bool CanUseKnowledge { get; init; }
    public bool UseKnowledge { get; init; }
    /// <summary>
    /// Starts empty, the same as Variants.
    /// </summary>
    public IReadOnlyList<AskKbSource> KbSources { get; init; } = [];
    public CopiedCardReason CopiedReason { get; init; }
    public bool InsertionMissed { get; init; }
    public VoiceNetworkCheck.Problem? NetworkProblem { get; init; }
    /// <summary>Whether the Ask channel is currently busy recording or transcribing.</summary>
    public bool IsBusy => Stage is AskStage.Recording or AskStage.Transcribing;
}
