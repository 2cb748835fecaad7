using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zendalin.Core.History;

/// <summary>
/// The on-device ledger a cloud history sync keeps so that history
/// survives being signed to an account: which records to delete server-side,
/// which wipes were local, and which records are too new to speak for.
/// Four fields persisted as one JSON object under one settings key; an absent
/// key reads as all-zeros, the same way registration defaults an absent
/// `historySyncEnabled` to false.
/// </summary>
/// <param name="PendingDeletes">
/// RequestIds to delete server-side on the next signed-in sync (the sweep
/// sends them with DELETE /v1/history/ops). Only RequestIds can be known
/// offline (locally stored text is encrypted), so exactly those the UI deletes
/// while signed in are queued.
/// </param>
/// <param name="ClearedAtMs">
/// Wipe epoch: when history was last wiped locally while signed in, none.
/// "Signed in" covers both "signed in now" and "switched to another account"
/// — the switch resets this ledger, so it would otherwise read as a wipe and
/// delete the previous account's cloud data for records not yet synced.
/// </param>
/// <param name="PendingClearAll">
/// A wipe happened while signed in (sign-out or account switch): the next
/// signed-in sync clears the cloud (DELETE /v1/history whole-user) before
/// pushing local data.
/// </param>
/// <param name="ProtectBeforeMs">
/// Canary: the moment of the account switch; local records created before it
/// are spared from a crossed wipe epoch.
/// </param>
public sealed record HistorySyncLedger(
    IReadOnlyList<string> PendingDeletes,
    double? ClearedAtMs = null,
    bool PendingClearAll = false,
    double? ProtectBeforeMs = null)
{
    /// <summary>The all-zeros ledger (what an absent key reads as).</summary>
    public static readonly HistorySyncLedger Empty = new(Array.Empty<string>());

    /// <summary>
    /// Bounds the pending-delete queue: client memory, the settings JSON blob,
    /// and the size of the one end-of-sync DELETE (the sweep orders by
    /// created_at DESC, so it wins live >=60 s edits). 500 RequestIds ≈ 40 KB
    /// of ids; newest entries are the most likely to still meet a cloud row, so
    /// overflow drops oldest.
    /// </summary>
    public const int MaxPendingDeletes = 500;

    /// <summary>
    /// A null wipe epoch or canary is left out of the JSON; Parse reads a missing key the same as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>True when a local record must be spared from a crossed wipe
    /// epoch (pre-switch canary set, local record created before it).</summary>
    public bool IsProtected(DateTimeOffset createdAt) =>
        ProtectBeforeMs is double protect && createdAt < DateTimeOffset.FromUnixTimeMilliseconds((long)protect);

    /// <summary>The single persisted JSON object. Never throws.</summary>
    public string Serialize()
    {
        // The queue is copied to an array so the wire record holds plain data for the serializer.
        HistorySyncLedgerWire wire = new(PendingDeletes.ToArray(), ClearedAtMs, PendingClearAll, ProtectBeforeMs);
        return JsonSerializer.Serialize(wire, WriteOptions);
    }

    /// <summary>
    /// Parses the persisted object. Nil/empty/whitespace (an absent key reads
    /// as nil), malformed JSON, or a non-object root all yield Empty — never
    /// throws.
    /// </summary>
    public static HistorySyncLedger Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // An array or scalar root parses without error, so it needs its own check to fall back
            // to Empty.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return Empty;
            JsonElement root = document.RootElement;
            IReadOnlyList<string> pending = StringArray(root, "pendingDeletes");
            double? cleared = Number(root, "clearedAtMs");
            bool clearAll = Flag(root, "pendingClearAll");
            return new HistorySyncLedger(pending, cleared, clearAll, Number(root, "protectBeforeMs"));
        }
        catch (JsonException)
        {
            // Malformed text drops the queued deletes, the wipe epoch, the clear-all flag and the
            // canary together.
            return Empty;
        }
    }

    /// <summary>
    /// A ledger with the id queued for delete; already-queued ids are a no-op.
    /// Oldest entries drop when the queue passes MaxPendingDeletes.
    /// </summary>
    public HistorySyncLedger WithPendingDelete(string requestId)
    {
        // Returning this for a queued id keeps a repeat delete from re-appending it or evicting an
        // older entry; the scan covers at most 500 ids.
        if (PendingDeletes.Contains(requestId)) return this;
        IReadOnlyList<string> appended =
            PendingDeletes.Concat(new[] { requestId }).ToArray();
        // Each call adds one id, so at most one drops: 501 entries skip 1 and keep the newest 500
        // in their original order.
        if (appended.Count > MaxPendingDeletes)
            appended = new List<string>(appended.Skip(appended.Count - MaxPendingDeletes));
        return this with { PendingDeletes = appended };
    }

    /// <summary>
    /// The ledger for the signed-in account's first scan: the queue empties,
    /// the wipe epoch clears and the clear-all flag resets (it scans history
    /// from scratch), and the canary spares records created before the switch
    /// from a crossed wipe epoch.
    /// </summary>
    public HistorySyncLedger ResetForAccountSwitch(double nowMs) =>
        new(Array.Empty<string>(), null, PendingClearAll: false, ProtectBeforeMs: nowMs);

    private static IReadOnlyList<string> StringArray(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        // Non-string elements are skipped rather than failing the parse, so one bad entry keeps
        // the rest of the queue.
        return value.EnumerateArray()
            .Where(element => element.ValueKind == JsonValueKind.String)
            .Select(element => element.GetString()!)
            .ToArray();
    }

    private static double? Number(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number)
            return null;
        // A number that TryGetDouble rejects reads as absent, never as zero.
        return value.TryGetDouble(out double number) ? number : null;
    }

    /// <summary>
    /// Only a JSON true sets the flag; a string "true", 1 or null read as false, so a damaged value
    /// cannot trigger a whole-user cloud clear.
    /// </summary>
    private static bool Flag(JsonElement root, string key) =>
        root.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.True;
}

/// <summary>The persisted JSON shape of <see cref="HistorySyncLedger"/>.</summary>
internal sealed record HistorySyncLedgerWire(
    [property: JsonPropertyName("pendingDeletes")] string[] PendingDeletes,
    [property: JsonPropertyName("clearedAtMs")] double? ClearedAtMs,
    [property: JsonPropertyName("pendingClearAll")] bool PendingClearAll,
    [property: JsonPropertyName("protectBeforeMs")] double? ProtectBeforeMs);
