using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;

namespace Zendalin.App;

/// <summary>按住说话：两个会话都空闲时，按住热键才开始新的一轮。</summary>
internal static class HoldToTalkTiming
{
    /// <summary>
    /// A busy dictation or ask session blocks a new hold-to-talk round.
    /// </summary>
    public static bool SessionsIdle(DictateStage dictate, AskStage ask)
        => dictate == DictateStage.Idle && ask == AskStage.Idle;
}
