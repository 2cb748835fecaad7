namespace Zendalin.Core.Voice;

/// <summary>
/// 语音输入按钮的开合策略（拆成纯函数供 <c>Zendalin.Core.Tests</c> 直接覆盖）：
/// 同一时刻只许一条会话——对话框已开时，按钮变成关闭。
/// </summary>
public static class VoiceDialogToggleDecision
{
    /// <summary>按钮点击：有打开中的对话框且起飞未失败 → 关闭，其余情况 → 开启新会话。</summary>
    public static bool ShouldClose(bool hasOpenDialog, bool failedToStart)
        => hasOpenDialog && !failedToStart;
}
