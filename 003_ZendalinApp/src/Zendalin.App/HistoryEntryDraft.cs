using Zendalin.Core.History;

namespace Zendalin.App;

/// <summary>
/// One history row a settled session leaves behind, ready for <see cref="JsonFileHistoryStore.AppendRecorded"/>.
/// </summary>
internal sealed record HistoryEntryDraft(
    InteractionKind Kind,
    string OutputText,
    string Status,
    string? RequestId,
    byte[]? Wav,
    string? InputText = null,
    string? TaskLabel = null,
    string? SourceVerb = null);
