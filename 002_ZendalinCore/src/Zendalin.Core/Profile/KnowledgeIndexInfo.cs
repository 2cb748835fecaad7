using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendalin.Core.Profile;

/// <summary>
/// A knowledge file's indexing state, read from one knowledge file row of a `SerializeJson:`
/// channel reply.
///
/// `Status` is always present (`pending`/`ready`/`failed` → the enum). `Chars` is the
/// pack's character count, or null when it is absent or malformed.
/// </summary>
public sealed record KnowledgeIndexInfo(KnowledgeIndexStatus Status, int? Chars)
{
    /// <summary>
    /// Lenient read of one file row (the `KnowledgeFileView` JSON). Returns null when
    /// `{index}` is missing/not an object or `{index}.status` is missing/unparseable —
    /// an un-indexable pack simply has no state to report. `chars`, when present but
    /// malformed (non-numeric, or not a non-negative Int32), reads as no char count
    /// rather than rejecting the row.
    /// </summary>
    public static KnowledgeIndexInfo? TryParse(JsonElement item)
    {
        if (!item.TryGetProperty("index", out var idx) || idx.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Any status outside these three strings maps to null, so a row with an unrecognised
        // status is dropped rather than guessed at.
        KnowledgeIndexStatus? status = JsonHelp.OptionalStr(idx, "status") switch
        {
            "pending" => KnowledgeIndexStatus.Pending,
            "ready" => KnowledgeIndexStatus.Ready,
            "failed" => KnowledgeIndexStatus.Failed,
            _ => null,
        };
        if (status is null)
        {
            return null;
        }
        // The Number check must come before TryGetInt32, which throws on other value kinds. Values
        // like 3.5, -1 or 3000000000 all read as null.
        int? chars =
            idx.TryGetProperty("chars", out var cEl) && cEl.ValueKind == JsonValueKind.Number
            && cEl.TryGetInt32(out var n) && n >= 0
                ? n
                : null;
        return new KnowledgeIndexInfo(status.Value, chars);
    }
}
