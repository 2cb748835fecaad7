using System;
using Zendalin.Core.I18n;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Announcements
{
    /// <summary>The Home card's payload: the first page of an announcement's
    /// pages, stably, not the displayed one (announcements_fetch.md, "The Home
    /// card"). The card does not track which page the reader has open.
    /// Viewing events use placement "home" (AnnouncementPlacement.Home).</summary>
    public sealed record AnnouncementHomeCard(Announcement Item)
    {
        /// <summary>Maximum number of summary lines the card shows.</summary>
        public const int SummaryMaxLines = 2;

        /// <summary>The learn-more link's title (literal: not in the mobile
        /// catalogue; mobile hardcodes Chinese here too).</summary>
        public static string LearnMoreTitle => L.T("了解更多");

        /// <summary>Close control's accessibility name. Routed through
        /// AnnouncementCardState.CloseTooltip: one lookup site.</summary>
        public static string CloseTooltip => AnnouncementCardState.CloseTooltip;
        /// <summary>The lead page: Item.Pages[0] stably; null when the record
        /// has no page.</summary>
        private AnnouncementPage? FirstPage => Item.Pages.Count > 0 ? Item.Pages[0] : null;

        /// <summary>The first page's lead image, which the shell may download;
        /// null when that page has none.</summary>
        public AnnouncementImage? Image => FirstPage?.Image;

        /// <summary>The card title: the item title, falling back to the first
        /// page's title when the item title is empty.</summary>
        public string Title =>
            string.IsNullOrWhiteSpace(Item.Title) ? FirstPage?.Title ?? "" : Item.Title;

        /// <summary>The card's snapshot text: the first page's body rendered as
        /// plain text; the shell crops it to SummaryMaxLines lines. Falls back to
        /// the page title when the body renders to nothing, and to "" only when
        /// that too is empty.</summary>
        public string Summary
        {
            get
            {
                // FirstPage is null when the record has no pages, so the body passed here may be
                // null.
                var body = AnnouncementBody.PlainText(FirstPage?.Body);
                // A whitespace-only body counts as empty. The fallback is the page title, then ""
                // when there is no page or no title.
                return string.IsNullOrWhiteSpace(body) ? FirstPage?.Title ?? "" : body;
            }
        }

        /// <summary>The image slot height for an available width:
        /// width / DisplayAspectRatio, capped at width. A non-positive
        /// <paramref name="width"/> yields 0 (a pre-load cell).</summary>
        public static double ImageHeight(AnnouncementImage image, double width)
        {
            // Widths of zero or below return before the division, so a cell not yet laid out gets
            // no image slot and never a negative height.
            if (width <= 0)
            {
                return 0;
            }
            // For example, width 300 at ratio 1.5 gives 200. At ratio 0.5 it gives 600, which is
            // capped to 300, so the slot is never taller than square. A zero ratio divides to
            // infinity and is also capped to width.
            return Math.Min(width / image.DisplayAspectRatio, width);
        }

        /// <summary>The official-site URL for the card's learn-more link: the
        /// item page when the record's website flag is on; null when the flag is
        /// off (the shell hides the link).</summary>
        public string? WebsiteUrl =>
            Item.Website ? AnnouncementWebsite.ItemUrl(Item.Id) : null;
        /// <summary>The URL for the given desktop UI language.</summary>
        public string? WebsiteUrlFor(AppLanguage language) =>
            Item.Website ? AnnouncementWebsite.ItemUrl(Item.Id, language) : null;
        /// <summary>The analytics row for this card's payload: placement "home",
        /// no page. Producing the event posts nothing.</summary>
        public AnnouncementEvent Event(AnnouncementEventType type, DateTimeOffset at) =>
            new(Item.Id, Item.Revision, type, AnnouncementPlacement.Home, null, at);
    }
}
