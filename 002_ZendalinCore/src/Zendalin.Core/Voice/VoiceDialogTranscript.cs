/*
 * Keeps the transcript as an ordered list of lines, each marked as user or reply and given an
 * increasing id.
 */
namespace Zendalin.Core.Voice;

/// <summary>转录行。<paramref name="Id"/> 是界面的稳定键（增删/排序时标识条目，
/// 不是下标）。</summary>
public sealed record TranscriptLine(int Id, bool IsUser, string Text);

/// <summary>
/// 语音输入转录（纯数据，无 UI 依赖，Core 可测）：列表即上屏内容。
/// 界面绑 <see cref="Lines"/>，追加/清空后自行刷新。
/// </summary>
public sealed class VoiceDialogTranscript
{
    private readonly List<TranscriptLine> lines = [];
    /// <summary>
    /// Clear does not reset this counter, so ids stay unique across clears.
    /// </summary>
    private int nextId;

    public IReadOnlyList<TranscriptLine> Lines => lines;

    public void AppendUser(string text) => Append(true, text);

    public void AppendReply(string text) => Append(false, text);

    public void Clear() => lines.Clear();

    private void Append(bool isUser, string text)
    {
        // Blank or whitespace-only text adds no line and uses no id.
        if (string.IsNullOrWhiteSpace(text)) return;
        lines.Add(new TranscriptLine(nextId++, isUser, text));
    }
}
