/*
 * Immutable records carrying an ask request's results and status: transcription, answer variants,
 * the answer with timings and sources, quota state and stream errors.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Zendalin.Core.Ask;

public sealed record AskTranscription(string Text, string Mode, string TaskLabel, bool PresentInHud);

public sealed record AskVariant(string Label, string Text);

public sealed record AskAnswer(string Text, int? WebSearchCalls, int? TranscribeMs, int? RespondMs, int? TotalMs, string? SnippetName, string? ResponseId)
{
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate sources without a null check when none
    /// are set.
    /// </summary>
    public IReadOnlyList<AskKbSource> KbSources { get; init; } = Array.Empty<AskKbSource>();
}

public sealed record AskKbSource(string ItemId, string Title, string Snippet);

/// <summary>
/// Carries no data; its type alone is the signal.
/// </summary>
public sealed record AskNeedScreen;

public sealed record AskQuotaEvent(string Tier, int? DailyRemaining, int? DailyLimit, string? DailyResetAt, int? WeeklyRemaining, int? WeeklyLimit, string? WeeklyResetAt)
{
    public bool Unlimited { get; init; }
}

public sealed record AskStreamError(string Code, string Message, int Status, string? Lang = null);
