namespace Zendalin.Core.Voice;

/// <summary>语音网关下行的一条 JSON 消息。</summary>
public sealed record ServerMessage(string Type)
{
    public string? State { get; init; }
    public string? Text { get; init; }
    public string? SessionId { get; init; }
    public VoiceAction? Action { get; init; }
    public VoiceTurnQuota? VoiceTurns { get; init; }
}
