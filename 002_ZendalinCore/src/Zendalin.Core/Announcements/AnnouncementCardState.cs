using Zendalin.Core.I18n;

namespace Zendalin.Core.Announcements;

/// <summary>What the card's primary button does.</summary>
public enum AnnouncementCardAction
{
    NextPage,
    OpenLink,
    GotIt,
}

/// <summary>
/// The announcement card (popup or inbox) at one page. The primary button turns to the next page; on the last
/// page it follows the item's button link when this app can open it, else it closes the card.
/// </summary>
public sealed record AnnouncementCardState(Announcement Item, AnnouncementPlacement Placement, int PageIndex = 0)
{
    public static string CloseTooltip => L.T("关闭");

    public static string GotItButtonTitle => L.T("知道了");

    public static string OpenOnWebsiteTooltip => AnnouncementWebsite.OpenOnWebsiteTitle;

    /// <summary>The item's pages; an item without pages shows its title on one empty page.</summary>
    public IReadOnlyList<AnnouncementPage> Pages =>
        Item.Pages.Count > 0 ? Item.Pages : [new AnnouncementPage(null, Item.Title, "")];

    public int PageCount => Pages.Count;

    public AnnouncementPage Page => Pages[Math.Clamp(PageIndex, 0, PageCount - 1)];

    /// <summary>The page title, or the item title on a page without one.</summary>
    public string Title => string.IsNullOrWhiteSpace(Page.Title) ? Item.Title : Page.Title;

    public IReadOnlyList<AnnouncementLine> Body => AnnouncementBody.Lines(Page.Body);

    public bool ShowDots => PageCount > 1;

    /// <summary>Where the item's button leads.</summary>
    public AnnouncementLink Link => AnnouncementLink.Resolve(Item.Button?.Url);

    public AnnouncementCardAction PrimaryAction =>
        PageIndex < PageCount - 1 ? AnnouncementCardAction.NextPage
        : Item.Button is not null && Link.IsSupported ? AnnouncementCardAction.OpenLink
        : AnnouncementCardAction.GotIt;

    public string PrimaryTitle => PrimaryAction switch
    {
        AnnouncementCardAction.NextPage => L.T("下一页"),
        AnnouncementCardAction.OpenLink => Item.Button!.Label,
        _ => GotItButtonTitle,
    };

    /// <summary>"Got it" beside the link button, so the reader can close without following the link.</summary>
    public bool ShowSecondary => PrimaryAction == AnnouncementCardAction.OpenLink;

    public bool ShowOpenOnWebsite => Item.Website;

    public string OpenOnWebsiteUrl => AnnouncementWebsite.ItemUrl(Item.Id);

    /// <summary>The card <paramref name="delta"/> pages on, or null past either end.</summary>
    public AnnouncementCardState? Turn(int delta)
    {
        var next = PageIndex + delta;
        return next >= 0 && next < PageCount ? this with { PageIndex = next } : null;
    }

    /// <summary>The analytics row for the page on screen. Producing the event posts nothing.</summary>
    public AnnouncementEvent Event(AnnouncementEventType type, DateTimeOffset at) =>
        new(Item.Id, Item.Revision, type, Placement, PageIndex, at);
}
