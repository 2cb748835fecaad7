using System.Net.WebSockets;

namespace Zendalin.Net;

/// <summary>语音会话线路上的一帧。</summary>
public sealed record VoiceSocketFrame(bool IsText, string Text, byte[] Binary);
