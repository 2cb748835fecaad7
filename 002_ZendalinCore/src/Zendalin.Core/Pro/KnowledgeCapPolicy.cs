using Zendalin.Core.I18n;

namespace Zendalin.Core.Pro;

/// <summary>
/// 知识库容量策略。
///
/// 容量上限直接来自服务端下发的 <c>entitlements.knowledgeMaxItems</c>——不再这里硬写免费档常量。
/// 客户端按 <see cref="Entitlements"/> 读即可，不会与服务端漂移。
///
/// 软封顶语义：超限不删除用户数据，只拦"新增"一条。
/// </summary>
public sealed record KnowledgeCapPolicy(int MaxItems)
{
    /// <summary>服务端未下发 <c>knowledgeMaxItems</c> 时回退的 Pro 容量 = 20。</summary>
    public static int ProMax => 20;

    /// <summary>
    /// 由一个可能为空的容量数得出策略：null 回退 <see cref="ProMax"/>，下限为 1 条。
    /// </summary>
    public static KnowledgeCapPolicy ForMax(int? maxItems) => new(Math.Max(1, maxItems ?? ProMax));

    /// <summary>
    /// 按快照内权益块里的 <c>knowledgeMaxItems</c> 定当前策略。
    /// 读不到（权益块 null / null 值 / 未登录）都回退 Pro 容量：拿不到真值时按体验优先（显示额度而不是红封顶），
    /// 服务端在真正新增时仍会拦。
    /// </summary>
    public static KnowledgeCapPolicy For(QuotaSnapshot? snapshot) => ForMax(snapshot?.Entitlements?.KnowledgeMaxItems);

    /// <summary>上限低于 <see cref="ProMax"/> 即为免费档封顶。</summary>
    public bool IsFreeCap => MaxItems < ProMax;

    /// <summary>此上限下，已占 <paramref name="currentCount"/> 条还能不能再加一条。</summary>
    public bool CanAdd(int currentCount) => !IsFreeCap || currentCount < MaxItems;

    /// <summary>"已用 n / N 条"，给额度显示行用。调用者自己决定要不要画进度条/超限红。</summary>
    public string UsageLabel(int currentCount) => L.T("已用 {0} / {1} 条", currentCount, MaxItems);

    /// <summary>
    /// 当条目数已经超过本档上限（<see cref="IsFreeCap"/> 下的历史数据）：返回要弹给用户的提示，否则 <c>null</c>（没超线）。
    /// 只提示不删除。
    /// </summary>
    public string? OverCapNotice(int currentCount)
        => IsFreeCap && currentCount > MaxItems
            ? L.T("免费版最多 {0} 条，已有的照常可用；删到 {1} 条以下才能再添加", MaxItems, MaxItems)
            : null;

    /// <summary>达到上限后拦截弹窗的标题。</summary>
    public static string FullTitle => L.T("知识库已满");

    /// <summary><see cref="FullTitle"/> 弹窗的正文（带上限数值，故不能静态化）。</summary>
    public string FullMessage
        => L.T("免费版最多保存 {0} 条知识库，升级 Pro 可以保存更多。", MaxItems);
}
