/*
 * Holds an in-progress feedback form and turns it into a JSON request body. Attach links an
 * optional record and resets the choices tied to it. RequestBody clips each field, filters images
 * and audio by size, and nests record metadata, tags and a correction only when a record is
 * attached. Diff and Clip count Unicode runes, so surrogate pairs are never split.
 */
namespace Zendalin.Core.Feedback;

using System.Text;
using System.Text.Json;

public sealed class FeedbackDraft {
    public FeedbackKind Kind { get; set; }
    public string Text { get; set; } = "";
    public string Contact { get; set; } = "";
    public List<byte[]> Images { get; } = new();
    public bool IncludeDiagnostics { get; set; } = true;
    public FeedbackRecord? Record { get; private set; }
    public List<FeedbackRecordTag> Tags { get; } = new();
    public string? Corrected { get; set; }
    public bool IncludeAudio { get; set; } = true;
    public bool CanSubmit => Record != null || !string.IsNullOrWhiteSpace(Text);
    /// <summary>
    /// Three matches the Take(3) in RequestBody, so a fourth image would never be sent.
    /// </summary>
    public bool CanAddImage => Images.Count < 3;

    /// <summary>The correction to send, only when it is genuinely a correction. Editing
    /// back to the original text means no correction, so nothing is sent. Null otherwise.</summary>
    public string? EffectiveCorrection {
        get {
            var record = Record;
            if (record == null || !record.AllowsCorrection) return null;
            var corrected = Corrected?.Trim();
            // Both sides are trimmed, so "hello " against "hello" counts as unchanged and yields
            // null.
            if (string.IsNullOrEmpty(corrected) || corrected == record.Text.Trim()) return null;
            return corrected;
        }
    }

    public void Attach(FeedbackRecord record) {
        Record = record;
        // Tags, the correction and the audio toggle belong to the previous record, so they are
        // reset before the new one is used.
        Tags.Clear();
        Corrected = null;
        IncludeAudio = true;
        if (record != null)
            Kind = FeedbackKind.Bug;
    }
    public void Toggle(FeedbackRecordTag tag) {
        // Remove returns false when the tag is absent, so one call either adds or removes it and
        // keeps each tag at most once.
        if (!Tags.Remove(tag))
            Tags.Add(tag);
    }

    /// <summary>The request body to POST. Diagnostics are dropped when the user chose not to
    /// send them; the audio clip is dropped unless toggled, which is independent of the text
    /// transcript.</summary>
    public string RequestBody(IReadOnlyList<KeyValuePair<string, string>> diagnostics, byte[]? audio = null) {
        var body = new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["kind"] = FeedbackKinds.Wire(Kind),
            ["text"] = Clip(Text.Trim(), 2000),
        };
        var contact = Contact.Trim();
        if (contact.Length > 0) body["contact"] = Clip(contact, 100);
        // Take runs before the size filter, so an oversized image among the first three is dropped
        // rather than replaced by a later one.
        var images = Images.Take(3)
            .Where(bytes => bytes.Length <= 1500000)
            .Select(bytes => new Dictionary<string, string> {
                ["data"] = Convert.ToBase64String(bytes),
            })
            .ToList();
        if (images.Count > 0) body["images"] = images;
        if (IncludeDiagnostics && diagnostics.Count > 0) {
            // Sorting by ordinal key gives a stable order, and a repeated key keeps its last
            // value.
            var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in diagnostics) sorted[key] = value;
            body["diagnostics"] = sorted;
        }
        if (Record is { } record) {
            var meta = new Dictionary<string, object?>(StringComparer.Ordinal) {
                ["kind"] = FeedbackRecord.Wire(record.Kind),
                ["failed"] = record.Failed,
                ["text"] = Clip(record.Text, 8000),
            };
            if (!string.IsNullOrEmpty(record.RequestId)) meta["requestId"] = Clip(record.RequestId, 100);
            if (record.AtMs is { } at) meta["at"] = at;
            if (!string.IsNullOrEmpty(record.Input)) meta["input"] = Clip(record.Input, 8000);
            if (record.RecordingMs is { } recorded && recorded > 0) meta["recordingMs"] = recorded;
            if (EffectiveCorrection is { } corrected) meta["corrected"] = Clip(corrected, 8000);
            /// <summary>
            /// Only tags offered for this record survive, in the order Options lists them.
            /// </summary>
            var chosen = FeedbackRecordTags.Options(record)
                .Where(Tags.Contains)
                .Select(FeedbackRecordTags.Wire)
                .ToList();
            if (chosen.Count > 0) meta["tags"] = chosen;
            body["record"] = meta;
            /// <summary>
            /// Audio is sent only with a record, only when the toggle is on, and only when the clip
            /// is between 1 and 4194304 bytes.
            /// </summary>
            if (IncludeAudio && audio is { Length: > 0 } && audio.Length <= 4194304)
                body["audio"] = new Dictionary<string, string> { ["data"] = Convert.ToBase64String(audio) };
        }
        return JsonSerializer.Serialize(body);
    }

    /// <summary>How a correction moved: the shared prefix, the tokens the user cut away,
    /// the tokens they put in, and the shared suffix.</summary>
    public static (string Kept, string Removed, string Added, string Suffix) Diff(string before, string after) {
        // Comparing rune strings keeps emoji whole. For example, "abcd" to "axd" gives head 1 and
        // tail 1, so the result is ("a", "bc", "x", "d").
        var a = before.EnumerateRunes().Select(static rune => rune.ToString()).ToList();
        var b = after.EnumerateRunes().Select(static rune => rune.ToString()).ToList();
        int head = 0;
        while (head < a.Count && head < b.Count && a[head] == b[head])
            head++;
        int tail = 0;
        // The tail is capped at what remains after the head, so the two never overlap. For
        // example, "aa" to "aaa" gives head 2 and tail 0, so the result is ("aa", "", "a", "").
        while (tail < a.Count - head && tail < b.Count - head && a[a.Count - 1 - tail] == b[b.Count - 1 - tail])
            tail++;
        return (
            string.Concat(a.Take(head)),
            string.Concat(a.Skip(head).Take(a.Count - tail - head)),
            string.Concat(b.Skip(head).Take(b.Count - tail - head)),
            string.Concat(a.Skip(a.Count - tail))
        );
    }

    /// <summary>Truncate to at most max scalar characters.</summary>
    public static string Clip(string text, int max) {
        int count = 0;
        var result = new StringBuilder();
        foreach (var rune in text.EnumerateRunes()) {
            // The check runs before appending, so exactly max runes are kept: Clip("abc", 2) is
            // "ab". Text within the limit is returned unchanged.
            if (count == max) return result.ToString();
            result.Append(rune.ToString());
            count++;
        }
        return text;
    }
}
