using System.Text;

namespace Zendalin.Core.Sse;

/// <summary>A single parsed <c>text/event-stream</c> message.</summary>
public sealed record SseEvent(string Event, string Data);

/// <summary>
/// Incremental parser for the <c>text/event-stream</c> transport. Kept in plain bytes on
/// purpose: accumulating incomplete UTF-8 as <see langword="char"/> data would silently
/// corrupt a split multi-byte character, so bytes are buffered until a whole event has
/// arrived. Only complete <c>\n\n</c>-terminated blocks are decoded as UTF-8;
/// <see cref="Buffer"/> holds the bytes not yet drained.
/// </summary>
public sealed class SseByteParser
{
    private readonly List<byte> bytes = [];
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public IReadOnlyList<byte> Buffer => bytes;

    /// <summary>Append raw stream bytes.</summary>
    public void Append(ReadOnlySpan<byte> data) => bytes.AddRange(data);

    /// <summary>
    /// Pull out every complete block. A block whose bytes are not valid UTF-8, or that
    /// carries neither an <c>event:</c> nor a <c>data:</c> line (such as a <c>":"</c>
    /// heartbeat), is consumed and skipped.
    ///
    /// <para><paramref name="force"/> makes the parser treat the rest of the buffer as one
    /// final event for clean EOF and then clears the buffer.</para>
    /// </summary>
    public IReadOnlyList<SseEvent> Drain(bool force = false)
    {
        var events = new List<SseEvent>();
        while (true)
        {
            var boundary = FindBoundary();
            if (boundary < 0)
            {
                break;
            }
            var block = bytes.GetRange(0, boundary).ToArray();
            // The block excludes the boundary, so the two '\n' bytes are removed separately. Later
            // bytes shift to index 0.
            bytes.RemoveRange(0, boundary + 2); // consume the two newlines
            var parsed = ParseBlock(block);
            if (parsed != null)
            {
                events.Add(parsed);
            }
        }
        // Leftover bytes without a terminator become one last event. If they end in a split
        // multi-byte character, decoding fails and they are dropped.
        if (force && bytes.Count > 0)
        {
            var parsed = ParseBlock(bytes.ToArray());
            if (parsed != null)
            {
                events.Add(parsed);
            }
            // The buffer is cleared even when the leftover did not parse, so nothing carries over
            // after EOF.
            bytes.Clear();
        }
        return events;
    }

    /// <summary>Index of the first byte of a <c>\n\n</c> boundary, or -1 if none has arrived.</summary>
    private int FindBoundary()
    {
        // The i + 1 bound keeps the pair check inside the buffer. One byte never forms a boundary.
        for (var i = 0; i + 1 < bytes.Count; i++)
        {
            if (bytes[i] == (byte)'\n' && bytes[i + 1] == (byte)'\n')
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Parse one block; <see langword="null"/> for invalid UTF-8 or missing fields. A block
    /// carrying neither an <c>event:</c> nor a <c>data:</c> line is also <see langword="null"/>:
    /// it is a keep-alive comment. Lines in the stream end with <c>\n</c>; a trailing
    /// <c>\r</c> is dropped.
    /// </summary>
    public static SseEvent? ParseBlock(byte[] block)
    {
        string text;
        try
        {
            // throwOnInvalidBytes makes bad UTF-8 throw instead of becoming U+FFFD, so a corrupt
            // block is skipped rather than delivered garbled.
            text = Utf8.GetString(block);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        var eventName = "";
        var dataLines = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Only these prefixes with a single space match. Other lines are ignored, including ':
            // ping' comments.
            if (line.StartsWith("event: ", StringComparison.Ordinal))
            {
                // A later event line overrides an earlier one in the same block.
                eventName = line["event: ".Length..];
            }
            else if (line.StartsWith("data: ", StringComparison.Ordinal))
            {
                dataLines.Add(line["data: ".Length..]);
            }
        }
        if (eventName.Length == 0 && dataLines.Count == 0)
        {
            return null;
        }
        // Several data lines rejoin with '\n', e.g. "data: a" and "data: b" give "a\nb". With no
        // event line, Event is empty.
        return new SseEvent(eventName, string.Join("\n", dataLines));
    }
}
