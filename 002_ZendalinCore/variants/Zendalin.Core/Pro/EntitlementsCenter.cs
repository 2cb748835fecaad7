/*
 * Holds the latest QuotaSnapshot and notifies subscribers when it is replaced or cleared. The
 * snapshot is guarded by a lock, while subscribers are added and removed with a lock-free
 * compare-and-swap loop, so subscribing never waits on that lock. Current and the cap properties
 * each read Quota afresh, so reading several of them in a row may mix two snapshots.
 */
namespace Zendalin.Core.Pro;

/// <summary>
/// 线程安全持有最近一次 quota；变更时回调 UI（主线程应由调用方再转一次，这里用 lock + sync action）。
/// </summary>
public sealed class EntitlementsCenter
{
    readonly Lock gate = new();
    QuotaSnapshot? quota;
    Action? onChanged;

    public event Action Changed
    {
        add { var init = onChanged; Action snap; do { snap = init; var n = (Action)Delegate.Combine(snap, value); init = Interlocked.CompareExchange(ref onChanged, n, snap); } while (!ReferenceEquals(init, snap)); }
        remove { var init = onChanged; Action snap; do { snap = init; var n = (Action?)Delegate.Remove(snap, value); init = Interlocked.CompareExchange(ref onChanged, n, snap); } while (!ReferenceEquals(init, snap)); }
    }

    public QuotaSnapshot? Quota { get { using (gate.EnterScope()) return quota; } }
    public Entitlements? Current => Quota?.Entitlements;
    public KnowledgeCapPolicy KnowledgeCap => KnowledgeCapPolicy.For(Quota);


    public FreeCapPolicy PhraseCap => new(Current?.PhraseMaxItems);
    public FreeCapPolicy MemoryCap => new(Current?.MemoryMaxItems);
    public FreeCapPolicy SoulCap => new(Current?.CustomSoulMaxItems);
    public FreeCapPolicy SkillCap => new(Current?.CustomSkillMaxItems);

    public void ApplyQuota(QuotaSnapshot? quota)
    {
        if (quota == null) return;
        using (gate.EnterScope()) this.quota = quota;
        // The callback runs outside the lock, on the caller's thread, after every apply even when
        // the snapshot is unchanged. A null argument is ignored, so only Reset clears the quota.
        onChanged?.Invoke();
    }

    /// <summary>登出 / 无账号：丢弃会话 quota。</summary>
    public void Reset()
    {
        using (gate.EnterScope()) quota = null;
        onChanged?.Invoke();
    }
}
