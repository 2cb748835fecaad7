namespace Zendalin.Platform;

/// <summary>
/// An echo-cancelled capture source polled by <see cref="AecCapturePump"/>.
/// </summary>
internal interface IAecCaptureSource : IDisposable
{
    /// <summary>
    /// The next 16 kHz mono PCM chunk, or null if nothing was produced this cycle.
    /// </summary>
    byte[]? Read();
}
