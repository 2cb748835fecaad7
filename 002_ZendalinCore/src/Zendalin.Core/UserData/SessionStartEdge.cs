namespace Zendalin.Core.UserData;

/// <summary>
/// Detects the idle→recording edge, so work that belongs to the start of a session runs once per start
/// rather than on every observation.
/// </summary>
public sealed class SessionStartEdge
{
    private int _last; // 0 = idle, 1 = recording

    /// <summary>Returns true when this observation is the first recording after idle.</summary>
    public bool Observe(bool recording)
    {
        // Exchange stores the new state and returns the old one atomically, so concurrent callers
        // get only one true per start.
        var prev = Interlocked.Exchange(ref _last, recording ? 1 : 0);
        return recording && prev == 0;
    }
}
