using System.Text.Json;
using Zendalin.Core.Voice;

namespace Zendalin.Net;

/// <summary>语音网关（/voice/v1/）的 JSON 文本帧：拼上行消息，解析下行消息。</summary>
public static class VoiceMessages
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The anonymous members go out
    /// as written, and "type" maps onto ServerMessage whatever its case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>连上后的第一帧：片段名 + 环境上下文。</summary>
    public static string Hello(IReadOnlyList<string> snippetNames, object? environment) =>
        JsonSerializer.Serialize(new { type = "hello", snippetNames, environment }, Options);

    /// <summary>环境上下文有变化时重发。</summary>
    public static string Environment(object environment) =>
        JsonSerializer.Serialize(new { type = "environment", environment }, Options);

    /// <summary>请求换一组选项。</summary>
    public static string RedoOptions() =>
        JsonSerializer.Serialize(new { type = "redoOptions" }, Options);

    /// <summary>
    /// sessionId may be null. These options don't skip nulls, so it is still sent, as JSON null.
    /// </summary>
    public static string ListenStart(string? sessionId) =>
        JsonSerializer.Serialize(new { type = "listen", state = "start", sessionId }, Options);

    public static string ListenStop(string? sessionId) =>
        JsonSerializer.Serialize(new { type = "listen", state = "stop", sessionId }, Options);

    public static string Abort(string? sessionId) =>
        JsonSerializer.Serialize(new { type = "abort", sessionId }, Options);

    /// <summary>环境上下文里的 cursor：光标所在输入框的文字。</summary>
    public static object CursorEnvironment(string? text) => new { text = text ?? "" };

    /// <summary>下行文本帧 → <see cref="ServerMessage"/>；不是带 type 的 JSON 对象时为 null。</summary>
    public static ServerMessage? Parse(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<ServerMessage>(json, Options);
            // Valid JSON without a type, including a literal null, is rejected the same way as
            // malformed text.
            return message?.Type is null ? null : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
