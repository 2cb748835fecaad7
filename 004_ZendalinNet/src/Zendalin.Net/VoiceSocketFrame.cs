namespace Zendalin.Net;

/// <summary>One inbound socket message: UTF-8 text JSON or binary.</summary>
public sealed record VoiceSocketFrame(bool IsText, string? Text, byte[]? Binary);
