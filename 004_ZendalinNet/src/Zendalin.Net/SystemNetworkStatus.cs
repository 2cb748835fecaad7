/*
 * Tracks whether the machine has network access and tells subscribers when that may have changed.
 * The constructor hooks two framework network events and queues a first availability check on the
 * thread pool, so the state reads as unknown until that check or an event sets it. An availability
 * event writes the reported value, while an address change rechecks availability itself; both then
 * raise Changed. Dispose unhooks both events once.
 */
using System.Net.NetworkInformation;
using Zendalin.Core.Diagnostics;

namespace Zendalin.Net;

/// <summary>
/// Framework-backed network-availability monitor.
/// </summary>
public sealed class SystemNetworkStatus : IDisposable
{
    /// <summary>
    /// Holds one of the three constants below. Volatile reads and writes make event threads and
    /// callers see the latest value.
    /// </summary>
    private int _availability;
    private int _disposed;
    private Action? _changed;

    public event Action? Changed
    {
        add
        {
            // Lock-free subscribe: the combine is retried until no other thread has swapped the
            // delegate between the read and the compare-exchange.
            var snapshot = _changed;
            Action? comparand;
            do
            {
                comparand = snapshot;
                var next = (Action?)Delegate.Combine(comparand, value);
                snapshot = Interlocked.CompareExchange(ref _changed, next, comparand);
            } while (!ReferenceEquals(snapshot, comparand));
        }
        remove
        {
            var snapshot = _changed;
            Action? comparand;
            do
            {
                comparand = snapshot;
                var next = (Action?)Delegate.Remove(comparand, value);
                snapshot = Interlocked.CompareExchange(ref _changed, next, comparand);
            } while (!ReferenceEquals(snapshot, comparand));
        }
    }

    private const int Unknown = 0;
    private const int Available = 1;
    private const int Unavailable = 2;

    public SystemNetworkStatus()
    {
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        _ = ThreadPool.QueueUserWorkItem(static self => ((SystemNetworkStatus)self!).Refresh(), this);
    }

    /// <summary>
    /// False while the state is still Unknown, so only a completed check or an event can report
    /// offline.
    /// </summary>
    public bool IsOffline => Volatile.Read(ref _availability) == Unavailable;

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Volatile.Write(ref _availability, e.IsAvailable ? Available : Unavailable);
        Raise();
    }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        Refresh();
        Raise();
    }

    private void Refresh()
    {
        try
        {
            Volatile.Write(ref _availability, NetworkInterface.GetIsNetworkAvailable() ? Available : Unavailable);
        }
        catch (Exception)
        {
            // Advisory monitor only.
        }
    }

    private void Raise()
    {
        try
        {
            _changed?.Invoke();
        }
        catch (Exception)
        {
            // Never let a handler affect availability observation.
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first of repeated or concurrent Dispose calls unhook the
        // handlers.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
    }
}
