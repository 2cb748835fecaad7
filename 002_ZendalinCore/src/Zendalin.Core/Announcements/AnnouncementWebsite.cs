using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Announcements
{
    /// <summary>Official-site URLs for announcements, relative to the base from
    /// WebsiteLinks: the index page and one item page per website-flagged
    /// announcement.</summary>
    public static class AnnouncementWebsite
    {
        /// <summary>Absolute path of the announcements index page.</summary>
        public const string PagePath = "/announcements";
        /// <summary>Literal catalogue string "在官网打开" (mobile
        /// announcementWebsiteTitle).</summary>
        public static string OpenOnWebsiteTitle => L.T("在官网打开");

        /// <summary>Literal catalogue string "在官网查看" (mobile
        /// announcementWebsiteShowTitle); shown instead of OpenOnWebsiteTitle
        /// when any cached record has the website flag (ShowViewOnWebsite).</summary>
        public static string ViewOnWebsiteTitle => L.T("在官网查看");

        /// <summary>Absolute URL of the announcements index page.</summary>
        public static string PageUrl() => WebsiteLinks.Link(PagePath);
        /// <summary>
        /// The index URL for a given UI language rather than the default one.
        /// </summary>
        public static string PageUrl(AppLanguage language) => WebsiteLinks.Link(PagePath, language);

        /// <summary>Absolute URL of an announcement's page:
        /// PageUrl with the id appended as an encoded hash fragment.</summary>
        public static string ItemUrl(string id) =>
            PageUrl() + "#" + Uri.EscapeDataString(id);

        /// <summary>
        /// This keeps the same fragment rule as ItemUrl(string), and the two must stay in step.
        /// Escaping keeps the id one fragment token, so "a b" becomes "#a%20b" and a "#" inside the
        /// id cannot split it.
        /// </summary>
        public static string ItemUrl(string id, AppLanguage language) =>
            PageUrl(language) + "#" + Uri.EscapeDataString(id);

        /// <summary>Whether any cached announcement asks to be viewed on the
        /// official website (record.website); drives the index link's
        /// "在官网查看" title.</summary>
        public static bool ShowViewOnWebsite(IEnumerable<Announcement> inbox) =>
            inbox.Any(item => item.Website);
    }
}
