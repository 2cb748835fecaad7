namespace Zendalin.Core.Voice;

/// <summary>
/// 语音对话状态机的服务端消息分支裁决步进结果（状态 + 应执行的效果）。
/// 引擎是纯函数：零 UI / WebSocket / AudioTrack 依赖，平台层只据
/// 效果做「投送语音帧 / 清空播放 / 重开 Listen / 上报结束」。
/// </summary>
public sealed record VoiceDialogStep(VoiceDialogState State, VoiceDialogEffect Effect);

/// <summary>
/// 语音对话引擎。
/// </summary>
public static class VoiceDialogMachine
{
    /// <summary>
    /// 服务端消息分支裁决（纯函数、穷尽开关）。语义不确定时保持现状不切态。
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><c>hello</c>：仅 <see cref="VoiceDialogState.Connecting"/> 进入
    ///   <see cref="VoiceDialogState.Listening"/> 并发 <see cref="VoiceDialogEffect.Relisten"/>
    ///   （其余状态下收到 hello 保持现状）。</item>
    /// <item><c>stt</c>：仅 <see cref="VoiceDialogState.Listening"/> → Thinking。</item>
    /// <item><c>tts</c>：start → Speaking（仅 Thinking/Speaking 接受）；
    ///   stop → Listening（仅 Speaking，发 Relisten）。
    ///   sentence_start 由调用方取 TranscriptFor 上屏，不改状态、不发效果。
    ///   状态为 null 或未知 → 现状。</item>
    /// <item>已 <see cref="VoiceDialogState.Ended"/> → 保持 Ended（晚到的消息不复活已结束会话）。</item>
    /// <item>未知 type → 现状。</item>
    /// </list>
    /// </remarks>
    public static VoiceDialogStep OnServerMessage(VoiceDialogState current, ServerMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Checked before any message type, so no message can move a session out of Ended.
        if (current == VoiceDialogState.Ended) return Hold(current);
        // Every case that is not matched, such as hello outside Connecting, or stt outside
        // Listening, falls to Hold with no effect. The stt transition itself carries no effect
        // either.
        return message.Type switch
        {
            "hello" when current == VoiceDialogState.Connecting
                => new VoiceDialogStep(VoiceDialogState.Listening, VoiceDialogEffect.Relisten),
            "stt" when current == VoiceDialogState.Listening
                => Hold(VoiceDialogState.Thinking),
            "tts" => OnTts(current, message.State),
            _ => Hold(current),
        };
    }

    /// <summary>
    /// 本地抢话确认的状态机裁决：<see cref="ShouldPlayDownstream"/> 为真 → Listening +
    /// <see cref="VoiceDialogEffect.Relisten"/>；其余态忽略。
    /// </summary>
    public static VoiceDialogStep OnBargeIn(VoiceDialogState current)
        => ShouldPlayDownstream(current)
            ? new VoiceDialogStep(VoiceDialogState.Listening, VoiceDialogEffect.Relisten)
            : Hold(current);

    /// <summary>下行播放门控：唯 <see cref="VoiceDialogState.Speaking"/>/<see cref="VoiceDialogState.Thinking"/>
    /// 态的下行语音播出；其余状态下误到的下行数据静默丢弃。</summary>
    public static bool ShouldPlayDownstream(VoiceDialogState state)
        => state is VoiceDialogState.Speaking or VoiceDialogState.Thinking;

    /// <summary>
    /// WS/传输断开的上报步骤：<b>仅首次</b>断开发
    /// <see cref="VoiceDialogEffect.ReportEnded"/>；已 Ended 后再收到断开保持静默。
    /// </summary>
    public static VoiceDialogStep OnDisconnected(VoiceDialogState current)
        => current == VoiceDialogState.Ended
            ? Hold(current)
            : new VoiceDialogStep(VoiceDialogState.Ended, VoiceDialogEffect.ReportEnded);

    /// <summary>
    /// 转录上屏目标（纯函数）。<c>stt</c> → 用户一侧；<c>tts</c> 且状态
    /// 为 <c>sentence_start</c> → 回复一侧；其余（含 tts 的 start/stop）→ 无。
    /// </summary>
    public static TranscriptTarget TranscriptFor(ServerMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // This depends only on the message, not on dialog state. A tts message with a null state
        // yields None.
        return message switch
        {
            { Type: "stt" } => TranscriptTarget.User,
            { Type: "tts", State: "sentence_start" } => TranscriptTarget.Reply,
            _ => TranscriptTarget.None,
        };
    }

    /// <summary>
    /// sentence_start, null and unknown states all hold. A start message while Listening or
    /// Connecting is ignored.
    /// </summary>
    private static VoiceDialogStep OnTts(VoiceDialogState current, string? state) => state switch
    {
        "start" when current is VoiceDialogState.Thinking or VoiceDialogState.Speaking
            => Hold(VoiceDialogState.Speaking),
        "stop" when current == VoiceDialogState.Speaking
            => new VoiceDialogStep(VoiceDialogState.Listening, VoiceDialogEffect.Relisten),
        _ => Hold(current),
    };

    /// <summary>
    /// Keeps the given state and requests no platform action.
    /// </summary>
    private static VoiceDialogStep Hold(VoiceDialogState current) => new(current, VoiceDialogEffect.None);
}
