namespace Zendalin.Core.Audio;

/// <summary>
/// 开麦/监听期间 BGM 临时压低音量（真 bug：监听、麦克风测试运行时音乐
/// 把回放音质淹没 → 误判"ASR/示范无声"）。
///
/// <para>纯函数判定，可测核心——把"压多少、何时还原"钉在无平台依赖的纯逻辑里再由宿主
/// 调用，分支才可被单测穷举。</para>
///
/// <para><b>还原守卫</b>：只有 BGM 的实时音量仍与我们压下去的值一致才还原——用户开麦期间
/// 自行调过音量则尊重其意图，不拿陈旧的先前值覆盖回去。</para>
///
/// 线程安全：无状态。
/// </summary>
public static class AudioDuckPolicy
{
    /// <summary>开麦期间的压低比例（原音量的 20%，听得见但不抢麦）。</summary>
    public const float DuckFraction = 0.2f;

    /// <summary>压低下限：已几近静音（≤ 此值）则压了也听不见，视为压不下去。</summary>
    public const float MinAudibleVolume = 0.05f;

    /// <summary>还原守卫的容差：当前值与压下去的值差不超过它，视为"未被用户改动"。</summary>
    public const float RestoreTolerance = 0.02f;

    /// <summary>
    /// 压下去的目标音量。<c>null</c> = 原本就在 <see cref="MinAudibleVolume"/> 及以下（静音/
    /// 极低）或不是有限值：压了没用、反会让 BGM 永不可恢复，宿主略过即可。
    /// </summary>
    public static float? DuckedVolume(float current)
    {
        // NaN, infinity and volumes at or below 0.05 return null, so the host leaves the BGM
        // untouched.
        if (!float.IsFinite(current) || current <= MinAudibleVolume) return null;
        // For example, 0.8 ducks to 0.16, while 0.1 would give 0.02 and is raised to the 0.05
        // floor.
        return MathF.Max(current * DuckFraction, MinAudibleVolume);
    }

    /// <summary>
    /// 当前实时音量是否仍等于我们之前压下去的 <paramref name="ducked"/>，因而可以安全还原。
    /// 被用户在开麦期间改过 → false，宿主据此放弃还原。
    /// </summary>
    public static bool ShouldRestore(float current, float ducked) =>
        float.IsFinite(current) && MathF.Abs(current - ducked) <= RestoreTolerance;
}
