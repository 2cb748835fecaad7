/*
 * Builds an immutable per-request snapshot of the dictionary and the active Soul. Resolve fills at
 * most one of SoulId or CustomPrompt, depending on whether the matched soul is a preset.
 */
using Zendalin.Core.Profile;

namespace Zendalin.Core.Context;

/// <summary>
/// 请求处理前的共享上下文快照：词典与当前 Soul 的身份或提示词。
/// 不可变：一个请求生命周期里读到的内容保持稳定。
/// </summary>
public sealed record SharedContextSnapshot(
    IReadOnlyList<string> Dictionary,
    string? SoulId,
    string? CustomPrompt)
{
    /// <summary>
    /// A shared instance with an empty dictionary and no Soul.
    /// </summary>
    public static SharedContextSnapshot Empty { get; } =
        new(Array.Empty<string>(), null, null);

    /// <summary>
    /// 依据当前活动 ID解析 Soul。预设 Soul 只填 `SoulId`，
    /// 自定义 Soul 只填 `CustomPrompt`。
    /// 未设置活动 ID 或找不到对应 Soul 时两者都留空。
    /// </summary>
    public static SharedContextSnapshot Resolve(
        IReadOnlyList<string> dictionary,
        string? activeSoulId,
        IReadOnlyList<Soul> souls)
    {
        // An id that is blank after trimming counts as unset.
        var activeId = activeSoulId?.Trim();
        if (string.IsNullOrEmpty(activeId))
        {
            return new SharedContextSnapshot(dictionary, null, null);
        }

        // Ordinal, case-sensitive match against the untrimmed s.Id; with duplicate ids, the first
        // soul wins.
        var current = souls.FirstOrDefault(s =>
            string.Equals(s.Id, activeId, StringComparison.Ordinal));
        if (current is null)
        {
            return new SharedContextSnapshot(dictionary, null, null);
        }

        return current.IsPreset
            ? new SharedContextSnapshot(dictionary, current.Id, null)
            : new SharedContextSnapshot(dictionary, null, current.PromptText);
    }
}
