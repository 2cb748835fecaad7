namespace Zendalin.Core.Pro;

/// <summary>
/// Pro 权益中心。
///
/// 角色只有一条来源：服务端 <c>GET /v1/quota</c> 快照 <c>entitlements</c>。其它任何"本地 Pro 标记"都不存在。
/// UI（模型页 / Pro 区 / 账户页）绑这里读权益，所有拍"变没变"的点都收敛到同一个对象：
/// 刷新额度 → <see cref="ApplyQuota"/> → 本类 → 订阅者。
///
/// 为什么是一个中心对象、而不是各处读 <c>QuotaState.Current.Entitlements</c>：
///   各处各自读、读法不统一就会"显示 Pro 了但没真的放开"。
///   现在所有消费方只看本类，权益判定逻辑集中一处（<see cref="FeatureGate"/>）。
/// </summary>
public sealed class EntitlementsCenter
{
    private readonly Lock _sync = new();
    private QuotaSnapshot? _quota;
    private Action? _changed;

    /// <summary>当前权益变化时触发（<see cref="ApplyQuota"/> 成功即算"变"——哪怕权益字段没动，也要让订阅者跑一遍，方便 UI 一律按这次刷新响应）；<see cref="Reset"/> 也会触发。</summary>
    /// <remarks>
    /// 回调可能在任意线程执行（在锁外调用）。
    /// 订阅方必须把重活（网络）派发出去，这里只派发，不判定。
    /// </remarks>
    public event Action? Changed
    {
        // The retry loop swaps in the combined delegate with compare-and-exchange, so two threads
        // subscribing at once never drop each other's handler.
        add
        {
            while (true)
            {
                Action? snapshot = _changed;
                Action? sum = (Action?)Delegate.Combine(snapshot, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref _changed, sum, snapshot), snapshot))
                    break;
            }
        }
        // Removal uses the same compare-and-exchange retry as add, so a concurrent add or remove
        // is never lost.
        remove
        {
            while (true)
            {
                Action? snapshot = _changed;
                Action? sum = (Action?)Delegate.Remove(snapshot, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref _changed, sum, snapshot), snapshot))
                    break;
            }
        }
    }

    /// <summary>最近一次快照；<c>null</c> 表示 <see cref="ApplyQuota"/> 尚未被调用过，或已被 <see cref="Reset"/> 清掉。</summary>
    public QuotaSnapshot? Quota
    {
        get { using Lock.Scope _ = _sync.EnterScope(); return _quota; }
    }

    /// <summary>最近一次权益块；<c>null</c> 等价于 free。</summary>
    public Entitlements? Current => Quota?.Entitlements;

    /// <summary>知识库容量策略（按当前权益算出来的）。</summary>
    public KnowledgeCapPolicy KnowledgeCap => KnowledgeCapPolicy.For(Quota);

    /// <summary>常用语容量策略（<c>phraseMaxItems</c>，null=Pro 无限）。</summary>
    public FreeCapPolicy PhraseCap => new(Current?.PhraseMaxItems);

    /// <summary>记忆容量策略（<c>memoryMaxItems</c>，null=Pro 无限）。</summary>
    public FreeCapPolicy MemoryCap => new(Current?.MemoryMaxItems);

    /// <summary>技能容量策略（<c>customSoulMaxItems</c>，null=Pro 无限）。</summary>
    public FreeCapPolicy SoulCap => new(Current?.CustomSoulMaxItems);

    /// <summary>提示词容量策略（<c>customSkillMaxItems</c>，null=Pro 无限）。</summary>
    public FreeCapPolicy SkillCap => new(Current?.CustomSkillMaxItems);

    /// <summary>
    /// 把服务端这次返回的额度快照写进中心并广播。<c>null</c> 直接忽略；未登录分支调 <see cref="Reset"/>。
    /// </summary>
    public void ApplyQuota(QuotaSnapshot? quota)
    {
        // A null quota neither clears the snapshot nor raises Changed, so logout has to go through
        // Reset.
        if (quota is null)
            return;
        using (_sync.EnterScope()) { _quota = quota; }
        // Handlers run after the lock is released, so a handler never runs while _sync is held. A
        // handler that reads Quota gets the value just written or a later one.
        _changed?.Invoke();
    }

    /// <summary>登出 / 账户被换：清掉权益，让 UI 退回"免费版"基线。</summary>
    public void Reset()
    {
        using (_sync.EnterScope()) { _quota = null; }
        _changed?.Invoke();
    }
}
