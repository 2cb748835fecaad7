using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Zendalin.Core.Dictate;

/// <summary>The speaker-isolation request.</summary>
/// <param name="FilterAsync">Posts the session's recorded PCM and returns the
/// aligned target-speaker PCM. Throws, or returns null, to fall back to the raw
/// buffer: no box, a refused worker, a timeout.</param>
/// <param name="Begin">Optional: start isolating while recording (<see
/// cref="LiveSpeakerFilter"/>), so the request can finish at commit. Omit it and
/// filtering starts at commit.</param>
public sealed record SpeakerFilter(
    Func<byte[], CancellationToken, Task<byte[]?>> FilterAsync,
    Func<LiveSpeakerFilter>? Begin = null,
    Action? ValidateAccount = null);

/// <summary>
/// Streams the session's PCM to the filter while it is recorded, then checks the
/// committed buffer against what was already sent and appends the rest.
/// </summary>
public sealed class LiveSpeakerFilter : IDisposable
{
    /// <summary>
    /// The size is even, so a chunk never splits an int16 sample.
    /// </summary>
    private const int ChunkBytes = 6400; // 0.2 s — any whole number of int16 frames

    /// <summary>
    /// With asynchronous continuations, FinishAsync or Dispose never runs the worker on the
    /// caller's thread.
    /// </summary>
    private readonly TaskCompletionSource<byte[]?> _rest = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task<byte[]?> _task;
    /// <summary>
    /// Dispose sets this on another thread while the worker polls it.
    /// </summary>
    private volatile bool _stopped;

    /// <param name="read">Copies session PCM at the given offset; may return fewer bytes.</param>
    /// <param name="open">Creates the voiceprint stream; tests inject it.</param>
    public LiveSpeakerFilter(Func<int, byte[], int> read, Func<ISpeakerFilterStream> open)
    {
        // Whole chunks leave as they are recorded; the committed buffer stays
        // authoritative, so a mismatch with what was sent falls back to null.
        _task = Task.Run(async () =>
        {
            try
            {
                // If Dispose ran before the task started, no stream is opened.
                if (_stopped)
                    return null;
                using var filter = open();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[ChunkBytes];
                var offset = 0;
                while (!_rest.Task.IsCompleted)
                {
                    // Only full chunks leave while recording. A short read waits up to 100 ms or
                    // until commit, and the partial tail is sent from the committed buffer.
                    if (read(offset, buffer) == ChunkBytes)
                    {
                        filter.Append(buffer, ChunkBytes);
                        hash.AppendData(buffer);
                        offset += ChunkBytes;
                        continue;
                    }
                    await Task.WhenAny(_rest.Task, Task.Delay(100)).ConfigureAwait(false);
                }
                var next = await _rest.Task.ConfigureAwait(false);
                // An odd length would split a sample. If more was sent than was committed (e.g.
                // 12800 sent, 10000 committed), the result is null.
                if (_stopped || next is null || (next.Length & 1) != 0 || offset > next.Length)
                    return null;
                // The committed prefix must hash the same as the bytes already streamed. Any edit
                // inside it means fallback.
                var expected = SHA256.HashData(next.AsSpan(0, offset));
                if (!hash.GetHashAndReset().SequenceEqual(expected))
                    return null;

                while (offset < next.Length)
                {
                    if (_stopped)
                        return null;
                    // Tail chunks can be short. For example, 12800 sent of 20000 leaves one 6400
                    // chunk and then one 800 chunk.
                    var length = Math.Min(buffer.Length, next.Length - offset);
                    Buffer.BlockCopy(next, offset, buffer, 0, length);
                    filter.Append(buffer, length);
                    offset += length;
                }
                if (_stopped)
                    return null;
                var result = filter.Finish(next.Length);
                // The output must match the input length byte for byte.
                return result.Length == next.Length && filter.ProfileIsCurrent() ? result : null;
            }
            catch
            {
                // Any failure in open, read, Append or Finish becomes null, which means the raw
                // buffer is used.
                return null;
            }
        });
    }

    public Task<byte[]?> FinishAsync(byte[] pcm, CancellationToken ct)
    {
        // Only the first of FinishAsync and Dispose supplies the value. Later calls are ignored.
        _rest.TrySetResult(pcm); // the rest of the request leaves immediately
        // Cancelling ct abandons the wait but does not stop the worker.
        return _task.WaitAsync(ct);
    }

    public void Dispose()
    {
        // The flag is set before _rest completes, so the woken worker sees it.
        _stopped = true;
        _rest.TrySetResult(null);
    }
}

/// <summary>
/// The start chime's timing: each commit owes a chime, and this value object
/// owns the reveal delay and the moment listening may begin after it.
/// </summary>
public sealed class StartChimeGate
{
    public static TimeSpan RevealDelay => TimeSpan.FromSeconds(0);
    /// <summary>
    /// For example, Begin at t gives a listen instant of t + 0.23 s.
    /// </summary>
    public static TimeSpan ListenAfter => TimeSpan.FromSeconds(0.22999999999999998);

    private readonly object _lock = new();

    // The instant this rewrite committed — and so the chime was owed — or null
    // when nothing is owed.
    private DateTime? _pendingSince;

    /// <summary>Incremented at each commit and each cancel.</summary>
    public int Token { get; private set; }

    /// <summary>
    /// Marks a chime as owed from <paramref name="now"/> and returns the reveal
    /// delay, the listen instant and the new token.
    /// </summary>
    public (TimeSpan RevealDelay, DateTime ListenAfter, int Token) Begin(DateTime now)
    {
        lock (_lock)
        {
            _pendingSince = now;
            // The token is pre-incremented, so the returned token matches Token until the next
            // Begin or Cancel.
            return (RevealDelay, now + ListenAfter, ++Token);
        }
    }

    /// <summary>Invalidate without mutating another generation's state.</summary>
    public void Cancel()
    {
        lock (_lock)
        {
            _pendingSince = null;
            // The bump makes every earlier token fail IsCurrent.
            Token++;
        }
    }

    public bool IsCurrent(int token)
    {
        lock (_lock)
            return _pendingSince != null && token == Token;
    }
}
