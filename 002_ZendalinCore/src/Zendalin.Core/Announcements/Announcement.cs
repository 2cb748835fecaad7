/*
 * Decodes one manifest item into an immutable announcement and falls back to defaults or null
 * instead of throwing when fields are missing or have the wrong JSON type. FromJson checks the
 * element and its id, then passes each nested object (trigger, frequency, keyboard, pages, button,
 * state) to its own private parser. Each parser returns a default or null when its property is
 * absent or not an object. The parsers share no state, so their order does not matter. Images and
 * Thumbnail are recomputed from Pages on every access.
 */
using System.Text.Json;

namespace Zendalin.Core.Announcements;

/// <summary>
///  One announcement as decoded from the manifest.
/// </summary>
public sealed record Announcement(
    string Id,
    int Revision,
    AnnouncementKind Kind,
    int Priority,
    DateTimeOffset? PublishedAt,
    bool Active,
    AnnouncementTrigger Trigger,
    AnnouncementFrequency Frequency,
    bool Popup,
    AnnouncementKeyboard? Keyboard,
    bool Inbox,
    string Title,
    IReadOnlyList<AnnouncementPage> Pages,
    AnnouncementButton? Button,
    AnnouncementServerState State,
    bool Home = false,
    bool Website = false)
{
    /// <summary>
    ///  Every distinct image referenced by any page, in page order.
    ///  Derived from <see cref="Pages"/>.
    /// </summary>
    public IReadOnlyList<AnnouncementImage> Images =>
        Pages.Select(p => p.Image)
            .OfType<AnnouncementImage>()
            .DistinctBy(i => i.Sha256 ?? i.Url)
            .ToArray();

    /// <summary>
    ///  The leading page's image — what the list shows as this
    ///  announcement's thumbnail. <see langword="null"/> when the first
    ///  page has no usable image.
    /// </summary>
    public AnnouncementImage? Thumbnail => Pages.Count > 0 ? Pages[0].Image : null;

    /// <summary>
    ///  Parses one <c>items[]</c> element. <see langword="null"/> when the
    ///  element is not an object or carries no id — a single bad entry must
    ///  not discard the rest of the catalogue.
    /// </summary>
    public static Announcement? FromJson(JsonElement e)
    {
        // Arrays, strings, numbers and null entries in items[] are skipped here and never reach
        // the field parsers.
        if (e.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = JsonEl.Optional(e, "id");
        // A whitespace-only id such as "  " counts as missing, so the entry is dropped. A
        // non-blank id is kept untrimmed, so the caller's ordinal dedupe treats "a" and " a" as
        // different ids.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // The defaults differ by field: Inbox is true when the field is absent, while Popup,
        // Active, Home and Website are false. Any kind other than exactly "feature", including a
        // missing kind or "Feature", becomes Notice.
        return new Announcement(
            Id: id,
            Revision: JsonEl.OptionalInt(e, "revision") ?? 0,
            Kind: JsonEl.Optional(e, "kind") == "feature" ? AnnouncementKind.Feature : AnnouncementKind.Notice,
            Priority: JsonEl.OptionalInt(e, "priority") ?? 0,
            PublishedAt: JsonEl.Date(e, "publishedAt"),
            Active: JsonEl.OptionalBool(e, "active") ?? false,
            Trigger: ParseTrigger(e),
            Frequency: ParseFrequency(e),
            Popup: JsonEl.OptionalBool(e, "popup") ?? false,
            Keyboard: ParseKeyboard(e),
            Inbox: JsonEl.OptionalBool(e, "inbox") ?? true,
            Title: JsonEl.Optional(e, "title") ?? "",
            Pages: ParsePages(e),
            Button: ParseButton(e),
            State: ParseState(e),
            Home: JsonEl.OptionalBool(e, "home") ?? false,
            Website: JsonEl.OptionalBool(e, "website") ?? false);
    }

    private static AnnouncementTrigger ParseTrigger(JsonElement e)
    {
        if (!e.TryGetProperty("trigger", out var t) || t.ValueKind != JsonValueKind.Object)
        {
            return AnnouncementTrigger.OnOpen;
        }

        // Only the exact type "upgrade" keeps its version, which may be null. Any other type falls
        // back to OnOpen, the same as having no trigger object.
        return JsonEl.Optional(t, "type") == "upgrade"
            ? new AnnouncementTrigger(AnnouncementTriggerType.Upgrade, JsonEl.Optional(t, "version"))
            : AnnouncementTrigger.OnOpen;
    }

    private static AnnouncementFrequency ParseFrequency(JsonElement e)
    {
        if (!e.TryGetProperty("frequency", out var f) || f.ValueKind != JsonValueKind.Object)
        {
            return AnnouncementFrequency.Default;
        }

        // Each field absent from the object takes its own value from Default, so {"maxShows":5}
        // keeps the default interval and closeMeansDone.
        var d = AnnouncementFrequency.Default;
        // Negative values are clamped: maxShows -2 becomes 0 and minIntervalHours -1.5 becomes 0.
        return new AnnouncementFrequency(
            MaxShows: Math.Max(0, JsonEl.OptionalInt(f, "maxShows") ?? d.MaxShows),
            MinIntervalHours: Math.Max(0, JsonEl.Double(f, "minIntervalHours") ?? d.MinIntervalHours),
            CloseMeansDone: JsonEl.OptionalBool(f, "closeMeansDone") ?? d.CloseMeansDone);
    }

    private static AnnouncementKeyboard? ParseKeyboard(JsonElement e)
    {
        if (!e.TryGetProperty("keyboard", out var k) || k.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A keyboard object with neither field still yields a keyboard with empty text and three
        // shows, which differs from having no keyboard object at all (null).
        return new AnnouncementKeyboard(
            Text: JsonEl.Optional(k, "text") ?? "",
            MaxShows: JsonEl.OptionalInt(k, "maxShows") ?? 3);
    }

    private static IReadOnlyList<AnnouncementPage> ParsePages(JsonElement e)
    {
        if (!e.TryGetProperty("pages", out var p) || p.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AnnouncementPage>();
        }

        var list = new List<AnnouncementPage>();
        foreach (var item in p.EnumerateArray())
        {
            // Non-object entries are dropped rather than turned into blank pages, so Pages[0] is
            // the first object entry. Thumbnail therefore reads that entry's image.
            if (item.ValueKind == JsonValueKind.Object)
            {
                list.Add(new AnnouncementPage(
                    Image: ParseImage(item),
                    Title: JsonEl.Optional(item, "title") ?? "",
                    Body: JsonEl.Optional(item, "body") ?? ""));
            }
        }
        return list;
    }

    private static AnnouncementImage? ParseImage(JsonElement e)
    {
        if (!e.TryGetProperty("image", out var i) || i.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var url = JsonEl.Optional(i, "url");
        // An image without a usable url is treated as absent, so its page has no image and it is
        // left out of Images.
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // The hash is trimmed and lower-cased, so " ABC " becomes "abc", and copies of one image
        // that differ only in case dedupe in Images. A hash that is only whitespace trims to empty
        // and becomes null, so dedupe falls back to the url.
        var sha = JsonEl.Optional(i, "sha256")?.Trim().ToLowerInvariant();
        return new AnnouncementImage(
            Url: url,
            Sha256: string.IsNullOrEmpty(sha) ? null : sha,
            Width: JsonEl.OptionalInt(i, "width"),
            Height: JsonEl.OptionalInt(i, "height"));
    }

    private static AnnouncementButton? ParseButton(JsonElement e)
    {
        if (!e.TryGetProperty("button", out var b) || b.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var label = JsonEl.Optional(b, "label");
        var url = JsonEl.Optional(b, "url");
        // The button is kept only when both label and url are non-blank. Only the url is trimmed;
        // the label keeps its spacing.
        return string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(url)
            ? null
            : new AnnouncementButton(label, url.Trim());
    }

    private static AnnouncementServerState ParseState(JsonElement e)
    {
        if (!e.TryGetProperty("state", out var s) || s.ValueKind != JsonValueKind.Object)
        {
            return AnnouncementServerState.Empty;
        }

        // Counts are clamped at zero, so a shownCount of -3 becomes 0. A state object with no
        // fields yields zero counts and null dates.
        return new AnnouncementServerState(
            ShownCount: Math.Max(0, JsonEl.OptionalInt(s, "shownCount") ?? 0),
            LastShownAt: JsonEl.Date(s, "lastShownAt"),
            ReadAt: JsonEl.Date(s, "readAt"),
            DoneAt: JsonEl.Date(s, "doneAt"),
            KeyboardShownCount: Math.Max(0, JsonEl.OptionalInt(s, "keyboardShownCount") ?? 0),
            LastKeyboardShownAt: JsonEl.Date(s, "lastKeyboardShownAt"));
    }
}
