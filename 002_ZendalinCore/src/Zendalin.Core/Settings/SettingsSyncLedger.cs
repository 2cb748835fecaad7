using System.Text.Json.Nodes;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Settings;

// Why: what one window settled gates what the apply step does next. This only
// computes "what was touched"; the effects themselves live outside the core.
public sealed record SettingsApplyPlan(
    bool ReloadTranslationTarget,
    bool PruneHistory,
    bool UiLanguageChanged)
{
    public static SettingsApplyPlan From(IEnumerable<AdoptedSetting> adopted)
    {
        var changed = adopted.ToList();
        return new SettingsApplyPlan(
            ReloadTranslationTarget: changed.Any(a => a.Id == "translate.desktopTarget"),
            PruneHistory: changed.Any(a => a.Apply == "confirmBeforeShrink"),
            UiLanguageChanged: changed.Any(a => a.Apply == "relocalize"));
    }
}

public sealed record ShrinkQuestion(string Title, string Message, bool NeedsAsking);

// Why: the copy is sync-settings-specific (a shared-cloud message), so it lives in
// Settings/ rather than History/.
public static class SettingsSyncCopy
{
    // Why: only a history retention change gets a question, and it only needs asking
    // when the adopted value would remove logs on this device.
    public static ShrinkQuestion? Question(
        SettingShrinkPrompt prompt,
        IReadOnlyList<InteractionLog> history,
        DateTimeOffset now)
    {
        if (prompt.Id != "history.retention") return null;

        var value = HistoryRetention.Parse(SettingValues.AsString(prompt.Remote));
        var removed = HistoryRemovedCount(value, history, now);
        return new ShrinkQuestion(
            L.T("要删除更早的历史记录吗？"),
            L.T("其他设备把历史保留期改成了「{0}」，这台设备上会删除 {1} 条更早的记录。", HistoryRetention.DisplayLabel(value), removed),
            NeedsAsking: removed > 0);
    }

    public static int HistoryRemovedCount(HistoryRetentionPeriod remote, IReadOnlyList<InteractionLog> history, DateTimeOffset now)
        => HistoryRetention.Cutoff(remote, now) is { } cutoff
            ? history.Count - HistoryLogList.Prune(history, cutoff.ToUnixTimeMilliseconds()).Count
            : 0;
}

public sealed record PendingSettingsPush(
    string MutationId,
    IReadOnlyDictionary<string, string> Changes)
{
    public bool SameChanges(IReadOnlyDictionary<string, string> other) =>
        Changes.Count == other.Count && Changes.All(kv =>
            other.TryGetValue(kv.Key, out var value) && string.Equals(value, kv.Value, StringComparison.Ordinal));
}

// The sync persists three:
//   base    — id → canonical string value of remote as of the last success
//   rev     — the remote data version where base was observed
//   pending — the one unacknowledged change
public sealed record SettingsSyncLedger(
    string Account,
    long Rev,
    IReadOnlyDictionary<string, string> Base,
    PendingSettingsPush? Pending)
{
    private const int Version = 1;

    public static SettingsSyncLedger Empty(string account) => new(account, 0, new Dictionary<string, string>(StringComparer.Ordinal), null);

    public static SettingsSyncLedger Load(PreferenceSnapshot prefs, string account)
    {
        var json = prefs.String("zendalin.windows.settingsSync.ledger", null);
        if (json is null) return Empty(account);
        try
        {
            var obj = JsonNode.Parse(json)?.AsObject();
            if (obj is null || (int?)obj["v"] != Version) return Empty(account);
            if (!string.Equals((string?)obj["account"], account, StringComparison.Ordinal)) return Empty(account);
            var rev = obj["rev"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0L;
            var baseMap = Strings(obj["base"]);
            PendingSettingsPush? pending = null;
            if (obj["pending"] is JsonObject p && (string?)p["mutationId"] is { Length: > 0 } mid)
            {
                var changes = Strings(p["changes"]);
                if (changes.Count > 0) pending = new PendingSettingsPush(mid, changes);
            }
            return new SettingsSyncLedger(account, rev, baseMap, pending);
        }
        catch (Exception exc) when (exc is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return Empty(account);
        }
    }

    public PreferenceSnapshot SaveTo(PreferenceSnapshot prefs)
    {
        var obj = new JsonObject
        {
            ["v"] = Version,
            ["account"] = Account,
            ["rev"] = Rev,
            ["base"] = Strings(Base),
        };
        if (Pending is { } p)
            obj["pending"] = new JsonObject { ["mutationId"] = p.MutationId, ["changes"] = Strings(p.Changes) };
        return prefs.With("zendalin.windows.settingsSync.ledger", obj.ToJsonString());
    }

    public bool BaseKnown(string id) => Base.ContainsKey(id);

    public string BaseOf(string id) => Base.GetValueOrDefault(id);

    public SettingsSyncLedger WithBase(IEnumerable<KeyValuePair<string, string>> values)
    {
        var next = new Dictionary<string, string>(Base, StringComparer.Ordinal);
        foreach (var (key, value) in values) next[key] = value;
        return this with { Base = next };
    }

    public SettingsSyncLedger WithBase(string id, string value) => WithBase(new[] { new KeyValuePair<string, string>(id, value) });

    private static Dictionary<string, string> Strings(JsonNode? node)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node is not JsonObject obj) return map;
        foreach (var (key, value) in obj)
            if (value is JsonValue v && v.TryGetValue<string>(out var s)) map[key] = s;
        return map;
    }

    private static JsonObject Strings(IReadOnlyDictionary<string, string> map)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in map.OrderBy(k => k.Key, StringComparer.Ordinal)) obj[key] = value;
        return obj;
    }
}

// Why: a feature switch in settings.json. Missing means on, so an upgrade changes
// nothing; only an explicit false stops this device from syncing. The revision
// cursor is read back only while it is on.
public static class SettingsSyncPreference
{
    public const string Key = "zendalin.settings.sync.enabled";
    public const string RevisionKey = "zendalin.settings.sync.revision";

    public static bool IsEnabled(PreferenceSnapshot prefs) => prefs.Bool(Key, true);

    public static long? VersionIfEnabled(PreferenceSnapshot prefs) =>
        IsEnabled(prefs) ? long.TryParse(prefs.String(RevisionKey, "0"), out var rev) ? rev : 0L : null;

    // The switch and its revision cursor are one piece of state: every flip bumps the
    // cursor, and both are written in a single update.
    public static void SetEnabled(IPreferenceStore prefs, bool enabled)
    {
        prefs.Update(snapshot =>
        {
            if (IsEnabled(snapshot) == enabled) return snapshot;
            var current = long.TryParse(snapshot.String(RevisionKey, "0"), out var parsed) ? parsed : 0L;
            return snapshot.With(Key, enabled)
                .With(RevisionKey, (current + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        });
    }
}
