using System;
using System.Collections.Generic;
using System.Linq;

namespace Zendalin.Core.History;

// Merge / delete / clear rules for history sync as pure functions. These rules
// encode the data-loss guards: never append a pending delete, never cross the
// cleared watermark, never remove protected rows. Don't soften any predicate.
public static class HistorySyncMerge
{
    // Legacy text-fallback dedupe window, in seconds (120).
    public static readonly TimeSpan LegacyDedupWindow = TimeSpan.FromSeconds(LegacyDedupWindowSeconds);

    // Removal safety margin, in seconds (600).
    public static readonly TimeSpan RemovalMargin = TimeSpan.FromSeconds(RemovalMarginSeconds);

    public const int LegacyDedupWindowSeconds = 120;
    public const int RemovalMarginSeconds = 600;
    public const int FetchLimit = 500;
    public const string FetchKinds = "dictate,ask,variants";

    // The kinds this client writes and that may therefore be removed as stale —
    // two only (dictate / ask).
    public static readonly IReadOnlySet<string> FetchedKinds =
        new HashSet<string>(new[] { "dictate", "ask" }, StringComparer.Ordinal);

    // Server records to append locally. Skips non-history records, ids already
    // synced or pending deletion, records at or before the cleared watermark,
    // records older than the retention cutoff and text duplicates of id-less rows.
    public static IReadOnlyList<ServerInteractionLog> EntriesToAdd(
        IReadOnlyList<ServerInteractionLog> server,
        IReadOnlyList<HistorySyncLocalEntry> local,
        HistorySyncLedger ledger,
        DateTimeOffset? retentionCutoff,
        bool retentionOff)
    {
        // With retention Off, nothing from the server is appended.
        if (retentionOff) return Array.Empty<ServerInteractionLog>();

        // Failed local rows don't count as synced, so a server record with the same id can still
        // be appended.
        var syncedIds = local.Where(e => !e.IsFailed)
                             .Select(e => e.RequestId)
                             .Where(id => id != null)
                             .ToHashSet(StringComparer.Ordinal);
        var pending = ledger.PendingDeletes.ToHashSet(StringComparer.Ordinal);
        // Only id-less local rows are text-dedupe candidates.
        var dedupeCandidates = local.Where(e => e.RequestId == null).ToList();
        var incomingIds = new HashSet<string>(StringComparer.Ordinal);
        var toAdd = new List<ServerInteractionLog>();

        foreach (var log in server)
        {
            if (log.HistoryEntry != true) continue;
            var id = log.ClientRequestId;

            var text = log.OutputText?.Trim();
            var kind = NormalizedKind(log.Kind);
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(text) || kind == null) continue;

            if (syncedIds.Contains(id)) continue;
            if (pending.Contains(id)) continue;
            // A repeated id within one page is appended once, and the first occurrence wins.
            if (!incomingIds.Add(id)) continue;

            // A record exactly at the watermark counts as cleared.
            if (ledger.ClearedAtMs is { } cleared && log.CreatedAtMs <= cleared) continue;

            // The cast drops any fractional milliseconds.
            var created = DateTimeOffset.FromUnixTimeMilliseconds((long)log.CreatedAtMs);
            if (retentionCutoff is { } cut && created < cut) continue;

            // For example, an id-less local "ask" at 10:00:00 hides a same-text server "ask" at
            // 10:01:30 (90 s apart) but not one at 10:02:01 (121 s). The gap counts in either
            // direction.
            bool hasDupe = dedupeCandidates.Any(c =>
                c.Kind == kind &&
                c.Text.Trim() == text &&
                (c.CreatedAt - created).Duration() <= LegacyDedupWindow);
            if (hasDupe) continue;

            toAdd.Add(log);
        }
        return toAdd;
    }

    // Stale-id deletion set. Runs before appending and is scoped ONLY to the
    // kinds the caller actually fetched.
    public static IReadOnlySet<string> RequestIdsToRemove(
        IReadOnlyList<ServerInteractionLog> server,
        IReadOnlyList<HistorySyncLocalEntry> local,
        HistorySyncLedger ledger,
        IReadOnlySet<string> fetchedKinds,
        DateTimeOffset now)
    {
        // A page with no record carrying a history flag removes nothing.
        if (!server.Any(l => l.HistoryEntry.HasValue))
            return new HashSet<string>(StringComparer.Ordinal);

        // The window spans every fetched record, including ones not flagged as history.
        var windowStart = DateTimeOffset.FromUnixTimeMilliseconds((long)server.Min(l => l.CreatedAtMs));
        var windowEnd = DateTimeOffset.FromUnixTimeMilliseconds((long)server.Max(l => l.CreatedAtMs));

        var serverIds = server.Select(l => l.ClientRequestId)
                              .Where(id => id != null)
                              .ToHashSet(StringComparer.Ordinal);

        // For example, records spanning 1,000 s to 5,000 s, with now later, make rows removable
        // only strictly between 1,600 s and 4,400 s. Rows near the page edges may simply lie
        // outside what was fetched, so they are kept.
        var lowerBound = windowStart + RemovalMargin;
        var upperBound = (now < windowEnd ? now : windowEnd) - RemovalMargin;

        var stale = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in local)
        {
            if (e.IsFailed) continue;
            if (!fetchedKinds.Contains(e.Kind)) continue;
            var rid = e.RequestId;
            if (rid is null || rid.Length == 0) continue;
            if (serverIds.Contains(rid)) continue;
            if (e.CreatedAt <= lowerBound) continue;
            if (e.CreatedAt >= upperBound) continue;
            if (ledger.IsProtected(e.CreatedAt)) continue;
            stale.Add(rid);
        }
        return stale;
    }

    public static bool ShouldRemoveForClear(HistorySyncLocalEntry entry, DateTimeOffset clearedAt, HistorySyncLedger ledger)
        => entry.CreatedAt <= clearedAt && !ledger.IsProtected(entry.CreatedAt);

    // Request ids the cleared-all watermark says to drop locally; rows without an id are skipped.
    public static IReadOnlyList<string> RequestIdsToRemoveForClear(
        IReadOnlyList<HistorySyncLocalEntry> local,
        DateTimeOffset clearedAt,
        HistorySyncLedger ledger)
        => local.Where(e => ShouldRemoveForClear(e, clearedAt, ledger))
                .Select(e => e.RequestId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Cast<string>()
                .ToList();

    // Should a remote cleared-at watermark trim local history?
    public static bool ShouldApplyRemoteClear(double? remoteClearedAtMs, double? ledgerClearedAtMs)
    {
        if (remoteClearedAtMs is not { } remote) return false;
        // Equal watermarks don't reapply; only a strictly newer remote clear trims.
        if (ledgerClearedAtMs is { } known) return remote > known;
        return true;
    }

    // "ask"/"variants" -> "ask"; "dictate" -> "dictate"; anything else -> null.
    public static string? NormalizedKind(string? kind) => kind switch
    {
        "dictate" => "dictate",
        "ask" or "variants" => "ask",
        _ => null,
    };

    // Origin label line if this record came from another device, else null.
    public static string? SourceLabel(string? platform, string? deviceId, string? ownDeviceId)
    {
        // Records without a device id, or from this device, get no label.
        if (deviceId is null || deviceId == ownDeviceId) return null;
        return platform?.ToLowerInvariant() switch
        {
            "ios" => "来自 iPhone",
            "mac" => "来自 Mac",
            "android" => "来自安卓",
            "windows" => "来自 Windows",
            _ => "来自其他设备",
        };
    }
}
