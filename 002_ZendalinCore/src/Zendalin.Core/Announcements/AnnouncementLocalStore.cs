using System.Globalization;
using System.Text.Json;
using Zendalin.Core.Preferences;
using Zendalin.Core.Update;

namespace Zendalin.Core.Announcements;

/// <summary>
/// The device's announcement state in the preferences: each item's local record, the version whose What's New
/// the user has seen, and when the last popup not tied to an upgrade was shown. A corrupt value reads as absent.
/// </summary>
public sealed record AnnouncementLocalStore(
    IReadOnlyDictionary<string, AnnouncementLocalRecord> Records,
    string? WhatsNewSeenVersion,
    DateTimeOffset? GlobalLastPopAt)
{
    private const string RecordsKey = "zendalin.windows.announcements.records";
    private const string WhatsNewSeenVersionKey = "zendalin.windows.announcements.whatsNewSeenVersion";
    private const string GlobalLastPopAtKey = "zendalin.windows.announcements.globalLastPopAt";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static AnnouncementLocalStore Load(PreferenceSnapshot prefs)
    {
        var records = new Dictionary<string, AnnouncementLocalRecord>(StringComparer.Ordinal);
        try
        {
            if (prefs.String(RecordsKey, null) is { } json
                && JsonSerializer.Deserialize<Dictionary<string, AnnouncementLocalRecord>>(json, JsonOptions) is { } stored)
            {
                records = new Dictionary<string, AnnouncementLocalRecord>(stored, StringComparer.Ordinal);
            }
        }
        catch (JsonException) { }
        DateTimeOffset? lastPopAt = DateTimeOffset.TryParse(prefs.String(GlobalLastPopAtKey, null),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
        return new AnnouncementLocalStore(records, prefs.String(WhatsNewSeenVersionKey, null), lastPopAt);
    }

    public AnnouncementLocalRecord? Record(string id) => Records.GetValueOrDefault(id);

    /// <summary>A copy with one item's record replaced.</summary>
    public AnnouncementLocalStore With(string id, AnnouncementLocalRecord record) =>
        this with { Records = new Dictionary<string, AnnouncementLocalRecord>(Records, StringComparer.Ordinal) { [id] = record } };

    /// <summary>Writes the store into a snapshot; shaped for <see cref="IPreferenceStore.Update"/>.</summary>
    public PreferenceSnapshot SaveTo(PreferenceSnapshot prefs)
    {
        var next = prefs.With(RecordsKey, JsonSerializer.Serialize(Records, JsonOptions));
        next = WhatsNewSeenVersion is { } version ? next.With(WhatsNewSeenVersionKey, version) : next.Without(WhatsNewSeenVersionKey);
        return GlobalLastPopAt is { } at ? next.With(GlobalLastPopAtKey, FormatDate(at)) : next.Without(GlobalLastPopAtKey);
    }

    /// <summary>A time as stored and sent to the board: UTC ISO 8601 with milliseconds.</summary>
    public static string FormatDate(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// When first-run onboarding completes: marks the running version's What's New as seen, so a new user gets no
    /// upgrade popup for the version just installed. A mark already stored is kept.
    /// </summary>
    public static PreferenceSnapshot SeedWhatsNewSeenVersion(PreferenceSnapshot prefs, string version)
    {
        var store = Load(prefs);
        if (store.WhatsNewSeenVersion is not null || UpdateCheck.ParseVersion(version) is not { } seen) return prefs;
        return (store with { WhatsNewSeenVersion = seen }).SaveTo(prefs);
    }
}
