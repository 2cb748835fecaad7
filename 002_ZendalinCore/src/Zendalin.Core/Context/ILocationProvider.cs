/*
 * Contract for system location: a permission request, a display reading that may be null, and a
 * revocation event.
 */
namespace Zendalin.Core.Context;

/// <summary>系统定位:申请权限、读出可显示的位置;权限被收回时通知。</summary>
public interface ILocationProvider : IDisposable
{
    event Action? PermissionRevoked;

    Task<bool> RequestPermissionAsync(CancellationToken ct);

    Task<string?> ReadDisplayAsync(CancellationToken ct);
}
