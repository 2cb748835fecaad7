/*
 * Interface for reading and delivering text to the focused field; implementers need only ReadAsync
 * and DeliverAsync, because every other member defaults to one of those or to a "cannot" answer.
 */
namespace Zendalin.Core.Input;

/// <summary>
/// Reads from and delivers text to the focused field.
/// </summary>
public interface ITextTarget
{
    Task<FocusedTextSnapshot?> ReadAsync(CancellationToken ct = default);

    Task<TextDeliveryOutcome> DeliverAsync(string text, CancellationToken ct = default);

    /// <summary>
    /// By default the limits are ignored and the plain read is used.
    /// </summary>
    Task<FocusedTextSnapshot?> ReadAsync(TextReadLimits limits, CancellationToken ct = default) => ReadAsync(ct);

    /// <summary>
    /// By default this never calls onMissed, so delivery goes unverified.
    /// </summary>
    Task<TextDeliveryOutcome> DeliverCheckedAsync(string text, Action<string> onMissed, CancellationToken ct = default) =>
        DeliverAsync(text, ct);

    /// <summary>
    /// By default this answers CannotSelect without touching the field.
    /// </summary>
    Task<WholeFieldReplaceOutcome> ReplaceWholeFieldAsync(string text, string original, CancellationToken ct = default) =>
        Task.FromResult(WholeFieldReplaceOutcome.CannotSelect);

    Task<string?> ReadOpaqueSelectionAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
