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
        if (e.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = e.Str("id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return new Announcement(
            Id: id,
            Revision: e.Int("revision") ?? 0,
            Kind: e.Str("kind") == "feature" ? AnnouncementKind.Feature : AnnouncementKind.Notice,
            Priority: e.Int("priority") ?? 0,
            PublishedAt: e.Time("publishedAt"),
            Active: e.Bool("active") ?? false,
            Trigger: ParseTrigger(e),
            Frequency: ParseFrequency(e),
            Popup: e.Bool("popup") ?? false,
            Keyboard: ParseKeyboard(e),
            Inbox: e.Bool("inbox") ?? true,
            Title: e.Str("title") ?? "",
            Pages: ParsePages(e),
            Button: ParseButton(e),
            State: ParseState(e),
            Home: e.Bool("home") ?? false,
            Website: e.Bool("website") ?? false);
    }

    private static AnnouncementTrigger ParseTrigger(JsonElement e)
    {
        if (!e.TryGetProperty("trigger", out var t) || t.ValueKind != JsonValueKind.Object)
        {
            return AnnouncementTrigger.OnOpen;
        }

        return t.Str("type") == "upgrade"
            ? new AnnouncementTrigger(AnnouncementTriggerType.Upgrade, t.Str("version"))
            : AnnouncementTrigger.OnOpen;
    }

    private static AnnouncementFrequency ParseFrequency(JsonElement e)
    {
        if (!e.TryGetProperty("frequency", out var f) || f.ValueKind != JsonValueKind.Object)
        {
            return AnnouncementFrequency.Default;
        }

        var d = AnnouncementFrequency.Default;
        return new AnnouncementFrequency(
            MaxShows: Math.Max(0, f.Int("maxShows") ?? d.MaxShows),
            MinIntervalHours: Math.Max(0, f.Number("minIntervalHours") ?? d.MinIntervalHours),
            CloseMeansDone: f.Bool("closeMeansDone") ?? d.CloseMeansDone);
    }

    private static AnnouncementKeyboard? ParseKeyboard(JsonElement e)
    {
        if (!e.TryGetProperty("keyboard", out var k) || k.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new AnnouncementKeyboard(
            Text: k.Str("text") ?? "",
            MaxShows: k.Int("maxShows") ?? 3);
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
            if (item.ValueKind == JsonValueKind.Object)
            {
                list.Add(new AnnouncementPage(
                    Image: ParseImage(item),
                    Title: item.Str("title") ?? "",
                    Body: item.Str("body") ?? ""));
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

        var url = i.Str("url");
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var sha = i.Str("sha256")?.Trim().ToLowerInvariant();
        return new AnnouncementImage(
            Url: url,
            Sha256: string.IsNullOrEmpty(sha) ? null : sha,
            Width: i.Int("width"),
            Height: i.Int("height"));
    }

    private static AnnouncementButton? ParseButton(JsonElement e)
    {
        if (!e.TryGetProperty("button", out var b) || b.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var label = b.Str("label");
        var url = b.Str("url");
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

        return new AnnouncementServerState(
            ShownCount: Math.Max(0, s.Int("shownCount") ?? 0),
            LastShownAt: s.Time("lastShownAt"),
            ReadAt: s.Time("readAt"),
            DoneAt: s.Time("doneAt"),
            KeyboardShownCount: Math.Max(0, s.Int("keyboardShownCount") ?? 0),
            LastKeyboardShownAt: s.Time("lastKeyboardShownAt"));
    }
}
