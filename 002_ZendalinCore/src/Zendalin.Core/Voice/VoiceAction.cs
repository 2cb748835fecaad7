namespace Zendalin.Core.Voice;

/// <summary>Agent 下发的一条动作:kind 决定怎么执行(copyBlock / text / options / clearInput / send / snippet / insert)。</summary>
public sealed record VoiceAction(string Kind)
{
    public string Text { get; init; } = "";
    public IReadOnlyList<string>? Options { get; init; }
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string? SnippetName { get; init; }
}
