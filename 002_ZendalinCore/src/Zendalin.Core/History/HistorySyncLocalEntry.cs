namespace Zendalin.Core.History;

/// <summary>
/// A history record as the cloud history sync needs it: the
/// submission id the engine dedups and tombstones by, the bucket kind, the
/// text to upload, and when the interaction happened.
/// </summary>
public sealed record HistorySyncLocalEntry(
    string RequestId,
    string Kind,
    string Text,
    DateTimeOffset CreatedAt,
    bool IsFailed = false)
{
    /// <summary>Dictation logs map to "dictate", every other kind to "ask".</summary>
    public static HistorySyncLocalEntry From(InteractionLog log) =>
        new(log.RequestId, log.Kind == InteractionKind.Dictation ? "dictate" : "ask", log.OutputText,
            DateTimeOffset.FromUnixTimeMilliseconds(log.CreatedAt), log.IsFailed);
}
