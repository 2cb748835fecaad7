namespace Zendalin.Core.Audio;

/// <summary>The one thing allowed to own the loopback sink at a time.</summary>
public enum AudioOwner
{
    None,
    Capture,
    Playback,
    VoiceDialog,
    Diagnostics,
}

/// <summary>
/// Arbitrates the single loopback sink between capture and playback. Whoever
/// claims it first keeps it until releasing it.
/// </summary>
public sealed class AudioArbiter
{
    private readonly Lock gate = new();
    private AudioOwner owner = AudioOwner.None;

    public AudioOwner Current
    {
        get { lock (gate) return owner; }
    }

    /// <summary>
    /// Claims the loopback port for <paramref name="who"/>. Returns false — and
    /// the caller must not open the device — when another subsystem owns it.
    /// </summary>
    public bool TryAcquire(AudioOwner who)
    {
        if (who == AudioOwner.None) return false;
        lock (gate)
        {
            // The current owner may acquire again and still gets true, so a repeated claim by one
            // subsystem is harmless.
            if (owner != AudioOwner.None && owner != who) return false;
            owner = who;
            return true;
        }
    }

    public void Release(AudioOwner who)
    {
        lock (gate)
        {
            // A release from anyone but the current owner is ignored, so it cannot free another
            // subsystem's claim.
            if (owner == who) owner = AudioOwner.None;
        }
    }
}
