namespace Zendalin.Core.Input;

using System;
using System.Collections.Generic;

/// <summary>
/// The single definition of which clipboard formats are representable in a
/// snapshot: bitmap formats and marker formats are skipped by name, the rest
/// by the shape their kind allows.
/// </summary>
public static class ClipboardFormatPolicy
{
    /// <summary>
    /// Format names match ignoring case, so "bitmap" is skipped as surely as "Bitmap".
    /// </summary>
    private static readonly HashSet<string> BitmapFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "Bitmap", "EnhancedMetafile", "MetaFilePict", "Palette",
        "System.Drawing.Bitmap", "System.Windows.Media.Imaging.BitmapSource",
    };

    /// <summary>
    /// Our own cloud-upload opt-out marker: it carries no content, so it is never
    /// snapshotted or restored.
    /// </summary>
    private static readonly HashSet<string> NonContentFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ClipboardCloudSync.DoNotUploadFormat,
    };

    /// <summary>
    /// The snapshot's byte budget (128 MiB); a snapshot above this is dropped
    /// rather than restored.
    /// </summary>
    public const long MaxSnapshotBytes = 128L << 20;

    /// <summary>
    /// A further cap, orthogonal to the byte budget above: the most readable
    /// formats a snapshot may hold. Every format costs its own round trip to the
    /// source application, so a rich copy with many small formats is bounded too.
    /// </summary>
    public const int MaxFormats = 48;

    /// <summary>
    /// Whether a format is skipped by its name alone: empty, a bitmap format,
    /// or a marker without content.
    /// </summary>
    public static bool IsSkippedByName(string? format) =>
        string.IsNullOrEmpty(format)
        || BitmapFormats.Contains(format!)
        || NonContentFormats.Contains(format!);

    /// <summary>
    /// The round-trip shape of one format: streams as raw bytes, known text formats
    /// as text, FileDrop string arrays as a file list; everything else is skipped.
    /// </summary>
    public static ClipboardDataShape ShapeFor(string? format, ClipboardDataKind kind)
    {
        // Names are checked before kind, so a bitmap or marker offered as a Stream is still
        // skipped. Without this check it would become RawBytes.
        if (IsSkippedByName(format)) { return ClipboardDataShape.Skip; }
        // Only a Stream passes whatever its name. A String outside TextFormats, or a StringArray
        // not named FileDrop, is skipped. TextFormats is declared below, but every static
        // initializer runs before any method, so it is set by now.
        return kind switch
        {
            ClipboardDataKind.Stream => ClipboardDataShape.RawBytes,
            ClipboardDataKind.String when TextFormats.Contains(format!) => ClipboardDataShape.Text,
            ClipboardDataKind.StringArray when string.Equals(format, "FileDrop", StringComparison.OrdinalIgnoreCase)
                => ClipboardDataShape.FileList,
            _ => ClipboardDataShape.Skip,
        };
    }

    /// <summary>
    /// Whether a snapshot of this many bytes fits the byte budget.
    /// </summary>
    public static bool FitsBudget(long totalBytes) => totalBytes <= MaxSnapshotBytes;

    /// <summary>
    /// The wall-clock budget for draining a snapshot out of the clipboard, so a
    /// format a source advertises but never renders cannot stall the drain.
    /// </summary>
    public static readonly TimeSpan SnapshotReadBudget = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The string formats restored as text; every other string format is skipped.
    /// </summary>
    private static readonly HashSet<string> TextFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "UnicodeText", "Text", "OEMText", "Rich Text Format", "HTML Format", "CSV", "Xaml",
    };
}
