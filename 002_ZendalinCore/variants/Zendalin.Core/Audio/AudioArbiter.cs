namespace Zendalin.Core.Audio;

/// <summary>
/// 麦克风所有权仲裁：同一时刻只有一路消费方可开麦。
///
/// <para><b>为什么必须有</b>：同一部麦克不能被两路消费方并行开启——这是设备层面的互斥，
/// 没有正确姿势，只能仲裁。</para>
///
/// <para><b>契约</b>：<see cref="TryAcquire"/> 只在无人持有或持有者即请求者时成功；用完
/// 总是 <see cref="Release"/>（否则麦会被一路占死）。</para>
///
/// 线程安全：调用方可能分属不同线程，用一把锁串行化。
/// </summary>
public sealed class AudioArbiter
{
    private readonly Lock _gate = new();
    private AudioOwner _owner = AudioOwner.None;

    /// <summary>当前持有者；None 表示麦克风空闲。</summary>
    public AudioOwner Current
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            // The read happens under the lock, so a concurrent acquire or release is seen whole.
            return _owner;
        }
    }

    /// <summary>
    /// 尝试申请所有权。无人持有、或请求者即持有者时成功（后者幂等）；被另一路占着时
    /// 拒绝，调用方必须让出麦克风而不是抢占。以 None 申请总是失败。
    /// </summary>
    public bool TryAcquire(AudioOwner who)
    {
        // None is the free marker, and granting it would leave the mic looking unowned.
        if (who == AudioOwner.None)
            return false;
        using Lock.Scope _ = _gate.EnterScope();
        // A repeat request from the current owner falls through and succeeds, which makes acquire
        // idempotent.
        if (_owner != AudioOwner.None && _owner != who)
            return false;
        _owner = who;
        return true;
    }

    /// <summary>
    /// 归还所有权。只有持有者可归还——旁路 release 不能把别人的麦夺走。
    /// 不持有者调用是 no-op。
    /// </summary>
    public void Release(AudioOwner who)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // A release from a non-owner leaves the current holder in place.
        if (_owner == who)
            _owner = AudioOwner.None;
    }
}
