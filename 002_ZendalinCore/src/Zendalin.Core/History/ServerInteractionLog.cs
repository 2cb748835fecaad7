using System.Text.Json;

namespace Zendalin.Core.History;

/// <summary>服务器交互日志里的一条记录。</summary>
/// <param name="Kind">记录类型。</param>
/// <param name="ClientRequestId">客户端生成的请求 ID。</param>
/// <param name="HistoryEntry">这条是否进了历史;没带这个字段时为 null。</param>
/// <param name="InputText">发出去的文本。</param>
/// <param name="OutputText">回来的文本。</param>
/// <param name="CreatedAtMs">Unix 毫秒时间戳。</param>
/// <param name="DeviceId">设备 ID。</param>
/// <param name="Platform">上报的平台。</param>
/// <param name="SourceVerb">来源操作;没有时为 null。</param>
/// <param name="TaskLabel">任务标签;没有时为 null。</param>
public sealed record ServerInteractionLog(
    string Kind,
    string? ClientRequestId,
    bool? HistoryEntry,
    string? InputText,
    string? OutputText,
    double CreatedAtMs,
    string? DeviceId,
    string? Platform,
    string? SourceVerb = null,
    string? TaskLabel = null)
{
    /// <summary>解析日志响应体:根不是对象或没有 logs 数组时返回空列表;缺 kind 或 createdAt 的条目跳过;JSON 不合法时保留已解析的部分。</summary>
    public static InteractionLogsPage Parse(string? json)
    {
        var logs = new List<ServerInteractionLog>();
        double? clearedAtMs = null;
        try
        {
            using var document = JsonDocument.Parse(json!);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return new InteractionLogsPage(logs, null);
            var root = document.RootElement;
            if (root.TryGetProperty("clearedAt", out var clearedAtElement) && clearedAtElement.ValueKind == JsonValueKind.Number) clearedAtMs = clearedAtElement.GetDouble();
            if (!root.TryGetProperty("logs", out var logsElement) || logsElement.ValueKind != JsonValueKind.Array)
                return new InteractionLogsPage(logs, clearedAtMs);
            foreach (var entry in logsElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var kind = StringProperty(entry, "kind");
                if (kind is null) continue;
                if (!entry.TryGetProperty("createdAt", out var createdAtElement) || createdAtElement.ValueKind != JsonValueKind.Number) continue;
                logs.Add(new ServerInteractionLog(
                    Kind: kind,
                    ClientRequestId: StringProperty(entry, "clientRequestId"),
                    HistoryEntry: BoolProperty(entry, "historyEntry"),
                    InputText: StringProperty(entry, "inputText"),
                    OutputText: StringProperty(entry, "outputText"),
                    CreatedAtMs: createdAtElement.GetDouble(),
                    DeviceId: StringProperty(entry, "deviceId"),
                    Platform: StringProperty(entry, "platform"),
                    SourceVerb: StringProperty(entry, "sourceVerb"),
                    TaskLabel: StringProperty(entry, "taskLabel")));
            }
        }
        catch (JsonException) { }
        return new InteractionLogsPage(logs, clearedAtMs);
    }

    private static string? StringProperty(JsonElement entry, string name)
        => entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool? BoolProperty(JsonElement entry, string name)
        => entry.TryGetProperty(name, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
            ? value.GetBoolean()
            : null;
}

/// <summary>日志响应体解析结果:日志列表 + 顶层 <c>clearedAt</c>。</summary>
/// <param name="Logs">解析出的日志。</param>
/// <param name="ClearedAtMs">服务器顶层 <c>clearedAt</c> 原值(毫秒)。</param>
public sealed record InteractionLogsPage(IReadOnlyList<ServerInteractionLog> Logs, double? ClearedAtMs);
