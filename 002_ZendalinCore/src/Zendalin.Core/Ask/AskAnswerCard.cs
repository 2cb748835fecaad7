namespace Zendalin.Core.Ask;

/// <summary>
/// 输入框底部回答预览卡的一次绑定快照(纯数据,无 UI 类型)。
/// 一张卡一次回答;生成中只有等待态,完成后展示答案,出错时标记 IsError。
/// </summary>
public sealed record AskAnswerCard(
    long Round,        // 预览卡实例内单调递增的回答代际
    string Title,      // 首行语义动作标题
    string Text,       // 回答正文
    bool IsGenerating, // 生成中态
    bool IsError = false,
    string? Notice = null,   // 非 null → 卡外单行提示,卡片正文不变
    IReadOnlyList<AskKbSource>? Sources = null)
{
    public bool IsTranslation { get; init; }

    public string? Detail { get; init; }

    public bool AutoCopied { get; init; }

    /// <summary>
    /// True only once generation has ended without error and the text holds more than whitespace,
    /// so a blank finished answer stays unusable.
    /// </summary>
    public bool CanUseResult => !IsGenerating && !IsError && !string.IsNullOrWhiteSpace(Text);
}
