/*
 * Asks for and reads a coarse position from the Windows location service, then formats it to one
 * decimal place. One Geolocator is created under a lock on the first read and reused by later
 * reads. Its status-change handler raises PermissionRevoked when the service reports Disabled.
 * Dispose marks the provider disposed, detaches that handler and drops the geolocator, so later
 * calls return false or null.
 */
using Zendalin.Core.Context;
using Windows.Devices.Geolocation;

namespace Zendalin.Platform;

/// <summary>Approximate location via the Windows location service. Returns a
/// coarse "geo:lat,lon" string, or null when no location is available.</summary>
public sealed class WindowsLocationProvider : ILocationProvider
{
    public event Action? PermissionRevoked;
    readonly object _sync = new();
    Geolocator? _geolocator;
    /// <summary>
    /// Volatile, so the checks made outside the lock see Dispose's write without taking _sync.
    /// </summary>
    volatile bool _disposed;
    public async Task<bool> RequestPermissionAsync(CancellationToken ct)
    {
        if (_disposed || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240)) return false;
        var status = await Geolocator.RequestAccessAsync().AsTask(ct);
        return status == GeolocationAccessStatus.Allowed;
    }

    public async Task<string?> ReadDisplayAsync(CancellationToken ct)
    {
        if (_disposed || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240)) return null;
        Geolocator locator;
        lock (_sync)
        {
            // Checked again inside the lock, so a Dispose that ran after the first check is not
            // followed by creating a new geolocator whose handler would never be detached.
            if (_disposed) return null;
            if (_geolocator == null)
            {
                _geolocator = new Geolocator
                {
                    DesiredAccuracy = PositionAccuracy.Default,
                    DesiredAccuracyInMeters = 1000u
                };
                _geolocator.StatusChanged += PublishRevocation;
            }
            // Copied to a local so the await below keeps this instance even if Dispose clears the
            // field meanwhile.
            locator = _geolocator;
        }
        // Accepts a cached fix up to five minutes old and waits at most ten seconds; ct cancels
        // the wait.
        var pos = await locator.GetGeopositionAsync(
            TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(10)).AsTask(ct);
        // A disabled service is reported as an exception, not as null.
        if (locator.LocationStatus == PositionStatus.Disabled)
            throw new UnauthorizedAccessException();
        var p = pos.Coordinate.Point.Position;
        return Format(p.Latitude, p.Longitude);
    }

    // one decimal place keeps the coordinate coarse
    public static string? Format(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude)
            && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180
        ? FormattableString.Invariant(
            $"geo:{latitude:F1},{longitude:F1} (approximate)")
        : null;

    void PublishRevocation(Geolocator sender, StatusChangedEventArgs args)
    {
        // Exceptions from subscribers are swallowed so they don't propagate back into the
        // geolocator's event raise.
        if (!_disposed && args.Status == PositionStatus.Disabled)
            try { PermissionRevoked?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        Geolocator? locator;
        lock (_sync) { _disposed = true; locator = _geolocator; _geolocator = null; }
        if (locator != null) locator.StatusChanged -= PublishRevocation;
    }
}
