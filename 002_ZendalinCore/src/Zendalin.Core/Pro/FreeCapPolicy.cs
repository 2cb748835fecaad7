namespace Zendalin.Core.Pro;

/// <summary>
/// 个人容量策略（<c>phrases</c> / <c>memory_items</c> / <c>custom_souls</c> / <c>custom_skills</c>）。
///
/// 四类同构：服务端在权益快照里下发各自的 Max* 作为实际容量上限——Pro 为 null(=无限)，免费为数。
/// 客户端只消费上限；计数由各域按自己的口径传入。
/// </summary>
public sealed record FreeCapPolicy(int? MaxItems)
{
    /// <summary>此上限下，<paramref name="currentCount"/> 已占的条目数下还能不能加一条。</summary>
    public bool CanAdd(int currentCount) => MaxItems is not { } max || currentCount < max;
}
