using System.Text.Json;
using Zendalin.Core.History;

namespace Zendalin.Core.History;

/// <summary>
/// Byte-index over a UTF-8 history JSON array: each row's byte offset, byte length
/// and the facts read from it. Detects external edits via
/// <see cref="System.IO.FileInfo.LastWriteTimeUtc"/> / <see cref="System.IO.FileInfo.Length"/>.
/// </summary>
internal sealed record class HistoryPageIndex(long Length, long ModifiedTicks, IReadOnlyList<HistoryPageIndexRow> Rows, int Version = 2)
{
    /// <summary>
    /// Returns true when this index still describes the current file on disk: same version,
    /// same length, same last write time, and every row lies inside the file.
    /// </summary>
    public bool Matches(System.IO.FileInfo file) => Version == 2
        && file.Length == Length
        && file.LastWriteTimeUtc.Ticks == ModifiedTicks
        && Rows is not null
        && Rows.All(IsRowInBounds);

    /// <summary>
    /// Serialize one row at a time so we can keep its exact UTF-8 offsets.
    /// </summary>
    public static IReadOnlyList<HistoryPageIndexRow> WriteRows(
        System.IO.Stream stream,
        IReadOnlyList<InteractionLog> logs,
        JsonSerializerOptions options)
    {
        var rows = new List<HistoryPageIndexRow>(logs.Count);
        // The layout is "[", rows separated by ",\n", then "\n]", which Build accepts.
        stream.Write("["u8);
        foreach (var log in logs) {
            stream.Write(rows.Count == 0 ? "\n"u8 : ",\n"u8);
            // Offsets are absolute stream positions of each row's opening brace.
            var start = stream.Position;
            JsonSerializer.Serialize(stream, log, options);
            // The index carries the migrated timestamp while the file keeps the row as serialized,
            // matching what Build records.
            var migrated = HistoryLogList.MigrateTimestamp(log);
            // A row over int.MaxValue bytes throws OverflowException instead of wrapping.
            rows.Add(new HistoryPageIndexRow(start, checked((int)(stream.Position - start)), log.Id, migrated.CreatedAt, log.Kind, log.IsTranslation));
        }
        stream.Write("\n]"u8);
        return rows;
    }

    /// <summary>
    /// Scan the JSON array byte by byte and remember each top-level object span together with
    /// the row facts. Malformed content throws <see cref="JsonException"/>.
    /// </summary>
    public static HistoryPageIndex Build(System.IO.FileStream file, long modifiedTicks, JsonSerializerOptions options, CancellationToken cancellationToken)
    {
        file.Position = 0;
        Span<byte> bom = stackalloc byte[3];
        var read = file.Read(bom);
        // A UTF-8 BOM is skipped, but offsets still count it because they start from this
        // position.
        file.Position = read == 3 && bom.SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        var offset = file.Position;
        var buffer = new byte[16 * 1024];
        using var current = new System.IO.MemoryStream();
        var rows = new List<HistoryPageIndexRow>();
        var depth = 0;
        var inString = false;
        var escaped = false;
        var sawOpen = false;
        var sawClose = false;
        var expectComma = false;
        var afterComma = false;
        var rowStart = 0L;
        while ((read = file.Read(buffer.AsSpan())) > 0) {
            cancellationToken.ThrowIfCancellationRequested();
            for (var i = 0; i < read; i++, offset++) {
                var b = buffer[i];
                if (depth == 0) {
                    // JSON whitespace (tab, LF, CR, space) between top-level tokens is ignored.
                    if (b is 9 or 10 or 13 or 32)
                        continue;
                    if (!sawOpen) {
                        if (b != (byte)'[')
                            throw new JsonException();
                        sawOpen = true;
                        continue;
                    }
                    // Only whitespace may follow the closing bracket.
                    if (sawClose)
                        throw new JsonException();
                    // A bracket right after a comma falls through and throws, which rejects
                    // trailing commas. "[]" is accepted.
                    if (b == (byte)']' && !afterComma) {
                        sawClose = true;
                        continue;
                    }
                    if (expectComma) {
                        if (b != (byte)',')
                            throw new JsonException();
                        expectComma = false;
                        afterComma = true;
                        continue;
                    }
                    if (b != (byte)'{')
                        throw new JsonException();
                    rowStart = offset;
                    depth = 1;
                    afterComma = false;
                    current.SetLength(0);
                    current.WriteByte(b);
                    continue;
                }
                current.WriteByte(b);
                // Quotes and escapes are tracked so brackets inside strings don't change depth.
                if (inString) {
                    if (escaped)
                        escaped = false;
                    else if (b == (byte)'\\')
                        escaped = true;
                    else if (b == (byte)'"')
                        inString = false;
                    continue;
                }
                if (b == (byte)'"')
                    inString = true;
                else if (b is (byte)'{' or (byte)'[')
                    depth++;
                else if (b is (byte)'}' or (byte)']')
                    depth--;
                if (depth != 0)
                    continue;
                // GetBuffer avoids a copy; the span is cut to Length because the buffer can be
                // larger.
                var log = JsonSerializer.Deserialize<InteractionLog>(current.GetBuffer().AsSpan(0, checked((int)current.Length)), options) ?? throw new JsonException();
                log = HistoryLogList.MigrateTimestamp(log);
                rows.Add(new HistoryPageIndexRow(rowStart, checked((int)current.Length), log.Id, log.CreatedAt, log.Kind, log.IsTranslation));
                expectComma = true;
            }
        }
        // Truncated input, with no closing bracket or an unfinished row, throws.
        if (!sawOpen || !sawClose || depth != 0)
            throw new JsonException();
        return new HistoryPageIndex(file.Length, modifiedTicks, rows);
    }

    private bool IsRowInBounds(HistoryPageIndexRow row) =>
        row.Offset >= 0 && row.Length > 0 && !(row.Offset > Length - row.Length);
}

/// <summary>One row of <see cref="HistoryPageIndex"/>: where the row sits in the file and the facts paging filters on.</summary>
internal sealed record class HistoryPageIndexRow(long Offset, int Length, int Id, long CreatedAt, InteractionKind Kind, bool IsTranslation);
