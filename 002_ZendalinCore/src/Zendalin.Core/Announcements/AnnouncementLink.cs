/*
 * Turns an announcement's action URL into an app action. https links become External, and zendalin
 * links map their host through a table to a kind. Anything else becomes the shared Unsupported
 * value. Page and ContextMode then translate the kind into a Shell tab and a context-page mode.
 * The Announcement kind also carries an id read from the path, and the Upgrade kind carries a flag
 * read from the query.
 */
using Zendalin.Core.Pages;

namespace Zendalin.Core.Announcements;

/// <summary>ประตูเดียวที่แปลง action_url เป็น action ของแอป</summary>
public sealed record AnnouncementLink(
    AnnouncementLinkKind Kind,
    Uri? Url = null,
    string? AnnouncementId = null,
    bool ProFeatureReason = false)
{
    /// <summary>
    /// Hosts are matched ignoring case, and both invite and invites map to Invites.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AnnouncementLinkKind> Hosts =
        new Dictionary<string, AnnouncementLinkKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["home"] = AnnouncementLinkKind.Home,
            ["settings"] = AnnouncementLinkKind.Settings,
            ["upgrade"] = AnnouncementLinkKind.Upgrade,
            ["invite"] = AnnouncementLinkKind.Invites,
            ["invites"] = AnnouncementLinkKind.Invites,
            ["souls"] = AnnouncementLinkKind.Souls,
            ["knowledge"] = AnnouncementLinkKind.Knowledge,
            ["snippets"] = AnnouncementLinkKind.Snippets,
            ["history"] = AnnouncementLinkKind.History,
            ["notifications"] = AnnouncementLinkKind.Notifications,
            ["announcement"] = AnnouncementLinkKind.Announcement,
        };

    /// เป้าหมายที่ไม่จำ → ละเว้น — ไม่ push route
    public static AnnouncementLink Unsupported { get; } = new(AnnouncementLinkKind.Unsupported);

    /// แอปรองรับ action นี้หรือไม่
    public bool IsSupported => Kind != AnnouncementLinkKind.Unsupported;

    /// แท็บของ Shell ที่ action นี้เป็นตัวแทน — ที่ไม่ใช่แท็บคือ null เช่น Upgrade (เป็น sheet) หรือ External
    public ShellItem? Page => Kind switch
    {
        AnnouncementLinkKind.Home => ShellItem.Home,
        AnnouncementLinkKind.Settings => ShellItem.Settings,
        AnnouncementLinkKind.Invites => ShellItem.Invites,
        AnnouncementLinkKind.Souls => ShellItem.Souls,
        AnnouncementLinkKind.History => ShellItem.History,
        AnnouncementLinkKind.Notifications => ShellItem.Notifications,
        AnnouncementLinkKind.Knowledge or AnnouncementLinkKind.Snippets => ShellItem.Context,
        _ => null,
    };

    /// โหมดของหน้าบริบทที่ action นี้ขอ
    public ContextMode? ContextMode => Kind switch
    {
        AnnouncementLinkKind.Knowledge => Pages.ContextMode.Knowledge,
        AnnouncementLinkKind.Snippets => Pages.ContextMode.Phrases,
        _ => null,
    };

    /// <summary>host ทั้งหมดที่รองรับ</summary>
    public static IReadOnlyCollection<string> SupportedHosts => Hosts.Keys.ToList();

    /// <summary>Announcement action_url → สิ่งที่เรา push route ได้ — ที่ไม่เข้าใจคือ Unsupported</summary>
    public static AnnouncementLink Resolve(string? url)
    {
        // The URL is trimmed before parsing, so surrounding spaces are allowed, and relative URLs
        // fail TryCreate and become Unsupported.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return Unsupported;
        // Only https counts as external; plain http fails the zendalin scheme check below and
        // becomes Unsupported.
        if (uri.Scheme == Uri.UriSchemeHttps)
            return new AnnouncementLink(AnnouncementLinkKind.External, Url: uri);
        if (!string.Equals(uri.Scheme, "zendalin", StringComparison.OrdinalIgnoreCase))
            return Unsupported;
        if (!Hosts.TryGetValue(uri.Host, out var kind))
            return Unsupported;

        switch (kind)
        {
            case AnnouncementLinkKind.Announcement:
                {
                    var path = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
                    return new AnnouncementLink(kind, AnnouncementId: path is { Length: > 0 } ? path : null);
                }
            case AnnouncementLinkKind.Upgrade:
                // Only an exact reason=proFeature sets the flag, because the comparison is
                // case-sensitive.
                return new AnnouncementLink(kind, ProFeatureReason: Query(uri, "reason") == "proFeature");
            default:
                return new AnnouncementLink(kind);
        }
    }

    /// ค่าแรกของ key ใน query — ไม่มี key คือ null
    private static string? Query(Uri uri, string key)
    {
        // The raw query is split on & before unescaping, so an encoded & or = inside a key or
        // value cannot break the split.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var k = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (k != key) continue;
            // A key with no = returns an empty string, which tells ?reason apart from a missing
            // key, which returns null.
            return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }
}
