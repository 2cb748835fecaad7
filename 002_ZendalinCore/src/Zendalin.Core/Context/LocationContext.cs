/*
 * Keeps the location switch, the permission flag and the last location text, all guarded by
 * _stateLock. _operationEpoch is the central rule. SetEnabledAsync, revocation and Dispose each
 * increment it, and any awaited permission request or read that captured an older value drops its
 * result. _activeReadCancellation holds at most one in-flight read, and every state reset cancels
 * it. The provider's PermissionRevoked event clears state and raises PermissionLost.
 */
namespace Zendalin.Core.Context;

/// <summary>
/// 可选的本机地点上下文：持有定位开关、授权状态与最近一次读取到的地点文本。
/// 定位读取由注入的 <see cref="ILocationProvider"/> 实现完成。
/// </summary>
public sealed class LocationContext : IDisposable
{
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    private readonly ILocationProvider _provider;
    /// <summary>
    /// Clock used for the staleness check; it defaults to UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _stateLock = new();
    private long _operationEpoch;
    private bool _enabled;
    private bool _granted;
    private bool _disposed;
    private string _display;
    private DateTimeOffset? _displayUpdated;
    /// <summary>
    /// Non-null exactly while a RefreshAsync read is in flight, which makes it the single-flight
    /// flag.
    /// </summary>
    private CancellationTokenSource _activeReadCancellation;
    /// <summary>
    /// Backing delegate for PermissionLost. It is updated by compare-exchange, not under
    /// _stateLock.
    /// </summary>
    private Action _permissionLostActions;

    public LocationContext(
        ILocationProvider provider,
        bool enabled = false,
        bool previouslyGranted = false,
        Func<DateTimeOffset> now = null)
    {
        _provider = provider;
        _enabled = enabled;
        _granted = previouslyGranted;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // A null provider throws here. Dispose removes this subscription.
        provider.PermissionRevoked += RevokePermission;
    }

    /// <summary>
    /// 定位权限被撤销、地点状态已清空后触发。
    /// </summary>
    public event Action PermissionLost
    {
        add
        {
            Action observed = _permissionLostActions;
            Action current;
            do
            {
                current = observed;
                var combined = (Action)Delegate.Combine(current, value);
                // If another thread replaced the delegate between the read and this exchange, the
                // loop retries with the newer value.
                observed = Interlocked.CompareExchange(ref _permissionLostActions, combined, current);
            }
            while (!ReferenceEquals(observed, current));
        }
        remove
        {
            Action observed = _permissionLostActions;
            Action current;
            do
            {
                current = observed;
                var remaining = (Action)Delegate.Remove(current, value);
                observed = Interlocked.CompareExchange(ref _permissionLostActions, remaining, current);
            }
            while (!ReferenceEquals(observed, current));
        }
    }

    /// <summary>供设置展示的新鲜地点文本。</summary>
    public string Display
    {
        get
        {
            using (_stateLock.EnterScope())
            {
                return _enabled && _granted && !_disposed ? _display : null;
            }
        }
    }

    public bool Enabled
    {
        get
        {
            using (_stateLock.EnterScope())
            {
                return _enabled && _granted && !_disposed;
            }
        }
    }

    public bool Granted
    {
        get
        {
            using (_stateLock.EnterScope())
            {
                return _granted && !_disposed;
            }
        }
    }

    /// <summary>
    /// 设置页本机开关入口。关闭立即使旧读取失效；打开时先执行定位授权,
    /// 而不是把授权失败伪装成已经开启。
    /// </summary>
    public async Task<bool> SetEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        long epoch;
        CancellationTokenSource oldCancellation;
        using (_stateLock.EnterScope())
        {
            if (_disposed)
            {
                return false;
            }

            // State is cleared even when enabling, so Enabled stays false until permission
            // succeeds. The new epoch invalidates earlier pending calls.
            epoch = ++_operationEpoch;
            _enabled = false;
            _display = null;
            _displayUpdated = null;
            oldCancellation = _activeReadCancellation;
            _activeReadCancellation = null;
        }

        CancelForRevocation(oldCancellation);

        if (!enabled)
        {
            return false;
        }

        bool granted;
        try
        {
            // An exception from the provider is treated as a denial.
            granted = await _provider.RequestPermissionAsync(ct);
        }
        catch (Exception)
        {
            granted = false;
        }

        using (_stateLock.EnterScope())
        {
            // A later toggle, a revocation, disposal or cancellation of ct discards this
            // permission result, and the current state is reported instead.
            if (_disposed || epoch != _operationEpoch || ct.IsCancellationRequested)
            {
                return Enabled;
            }

            _granted = granted;
            // A denial also clears _granted, not just _enabled.
            return _enabled = granted;
        }
    }

    /// <summary>
    /// 地点文本超过 <see cref="StaleAfter"/> 后单飞重读；已有读取在进行时直接返回。
    /// 读取最多 12 秒；失败保留旧值，不向调用方抛出。
    /// </summary>
    public async Task RefreshAsync()
    {
        CancellationTokenSource cancellation;
        long epoch;
        using (_stateLock.EnterScope())
        {
            // Text updated 3 minutes ago skips the read, text updated 6 minutes ago triggers one,
            // and text never read always triggers one.
            if (_disposed || !_enabled || !_granted ||
                _activeReadCancellation is not null ||
                (_displayUpdated is { } updated &&
                 _now() - updated < StaleAfter))
            {
                return;
            }

            cancellation = _activeReadCancellation =
                new CancellationTokenSource(TimeSpan.FromSeconds(12));
            epoch = _operationEpoch;
        }

        try
        {
            var display = await _provider.ReadDisplayAsync(cancellation.Token).ConfigureAwait(false);
            using (_stateLock.EnterScope())
            {
                // A result that arrives after the 12-second timeout, or after the epoch changed,
                // is dropped.
                if (_disposed || epoch != _operationEpoch ||
                    cancellation.IsCancellationRequested)
                {
                    return;
                }

                // Blank text leaves the old text and timestamp as they were, so the next refresh
                // tries again at once.
                if (!string.IsNullOrWhiteSpace(display))
                {
                    _display = display;
                    _displayUpdated = _now();
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Passing the captured epoch makes a denial from an outdated read a no-op once state
            // has moved on.
            RevokePermission(epoch);
        }
        catch
        {
            // 定位失败保留上一个可展示地点原文。
        }
        finally
        {
            using (_stateLock.EnterScope())
            {
                // Cleared only if the source is still this read's own, since a reset may already
                // have replaced or nulled it.
                if (ReferenceEquals(_activeReadCancellation, cancellation))
                {
                    _activeReadCancellation = null;
                }
            }

            // A concurrent cancel may reach this source after disposal; CancelForRevocation
            // absorbs that.
            cancellation.Dispose();
        }
    }

    private void RevokePermission()
    {
        // The provider event carries no epoch, so it applies unless the context is disposed.
        RevokePermission(null);
    }

    private void RevokePermission(long? epoch)
    {
        CancellationTokenSource cancellation;
        using (_stateLock.EnterScope())
        {
            if (_disposed || (epoch is { } revokedEpoch && revokedEpoch != _operationEpoch))
            {
                return;
            }

            _operationEpoch++;
            _enabled = _granted = false;
            _display = null;
            _displayUpdated = null;
            cancellation = _activeReadCancellation;
            _activeReadCancellation = null;
        }

        CancelForRevocation(cancellation);
        // Raised outside the lock after state is cleared, so handlers see the reset state.
        _permissionLostActions?.Invoke();
    }

    private static void CancelForRevocation(CancellationTokenSource cancellation)
    {
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 读取结束时的 finally 可能已先释放它；迟到的取消按幂等处理。
        }
    }

    public void Dispose()
    {
        CancellationTokenSource cancellation;
        lock (_stateLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Incrementing the epoch makes any pending permission request or read drop its result.
            _operationEpoch++;
            _enabled = false;
            _display = null;
            cancellation = _activeReadCancellation;
            _activeReadCancellation = null;
        }

        _provider.PermissionRevoked -= RevokePermission;
        // The context owns the provider and disposes it when the provider implements IDisposable.
        CancelForRevocation(cancellation);
        (_provider as IDisposable)?.Dispose();
    }
}
