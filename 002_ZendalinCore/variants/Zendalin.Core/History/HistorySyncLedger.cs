namespace Zendalin.Core.History;

using System.Text.Json;

/// <summary>
/// 「待删除」账本:同步时一并上报的待删除条目、清空时间与保护时间点。
/// </summary>
internal sealed record HistorySyncLedgerWire(
    [property: System.Text.Json.Serialization.JsonPropertyName("pendingDeletes")] string[] PendingDeletes,
    [property: System.Text.Json.Serialization.JsonPropertyName("clearedAtMs")] double? ClearedAtMs,
    [property: System.Text.Json.Serialization.JsonPropertyName("pendingClearAll")] bool PendingClearAll,
    [property: System.Text.Json.Serialization.JsonPropertyName("protectBeforeMs")] double? ProtectBeforeMs);
