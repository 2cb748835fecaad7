using System.Text.Json;

namespace Zendalin.Core.Announcements;

/// <summary>
///  The whole manifest: catalogue settings plus the live items.
/// </summary>
public sealed record AnnouncementList(
    AnnouncementSettings Settings,
    IReadOnlyList<Announcement> Items)
{
    /// <summary>
    ///  The empty catalogue — what every reader sees when there is no
    ///  manifest yet or it cannot be used.
    /// </summary>
    public static AnnouncementList Empty { get; } =
        new(AnnouncementSettings.Default, Array.Empty<Announcement>());

    /// <summary>
    ///  Parses the manifest text. Malformed JSON yields
    ///  <see cref="Empty"/>.
    /// </summary>
    public static AnnouncementList Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The document is disposed on return, so FromJson must copy values out rather than
            // keep any JsonElement.
            return FromJson(doc.RootElement);
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to Empty. Other exceptions still propagate.
            return Empty;
        }
    }

    /// <summary>
    ///  Decodes a parsed manifest JSON element.
    /// </summary>
    public static AnnouncementList FromJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return Empty;
        }

        var settings = AnnouncementSettings.Default;
        if (root.TryGetProperty("settings", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            var hours = JsonEl.Double(s, "minIntervalHours");
            if (hours is not null)
            {
                // Negative hours are clamped to zero. When the value is absent, the default of 24
                // is kept.
                settings = new AnnouncementSettings(Math.Max(0, hours.Value));
            }
        }

        var items = new List<Announcement>();
        if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            // Dedupe by id: a repeated entry must not double an announcement.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in arr.EnumerateArray())
            {
                var item = Announcement.FromJson(element);
                // The first valid entry with a given id wins. Ids are compared ordinally, so "A"
                // and "a" stay distinct, and entries rejected by FromJson never reserve an id.
                if (item is not null && seen.Add(item.Id))
                {
                    items.Add(item);
                }
            }
        }

        return new AnnouncementList(settings, items);
    }
}
