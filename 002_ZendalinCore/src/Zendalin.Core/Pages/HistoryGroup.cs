using Zendalin.Core.History;

namespace Zendalin.Core.Pages;

/// <summary>
/// One labelled group of 历史 rows.
/// </summary>
public sealed record HistoryGroup(string Label, IReadOnlyList<InteractionLog> Logs);
