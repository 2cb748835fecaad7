/*
 * Shows server announcements from the shared AnnouncementCenter as an inbox, wrapping each row in
 * a NotificationRow that carries a pre-decoded thumbnail brush. Render rebuilds every row and
 * switches between the list and the empty state. It also shows or hides the website button. Render
 * runs on construction and on load, after a refresh and after thumbnails are ensured, and whenever
 * the center raises Changed. Clicking a row hands its announcement to the App to record and
 * display.
 */
using System;
using System.Linq;
using Zendalin.App.Controls;
using Zendalin.Core.Announcements;
using Zendalin.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Zendalin.Core.I18n;

namespace Zendalin.App.Pages;

// 消息页：服务器公告的收件箱。
public partial class NotificationsPage : UserControl
{
    private readonly AnnouncementCenter announcements = AppServices.Shared.Announcements;

    private readonly AnnouncementImageCache images = AppServices.Shared.AnnouncementImages;

    public NotificationsPage()
    {
        InitializeComponent();
        ManagementView.PageTitle = AnnouncementInboxRow.PageTitle;
        EmptyStateView.Title = AnnouncementInboxRow.EmptyText;
        ViewOnWebsiteText.Text = AnnouncementWebsite.ViewOnWebsiteTitle;
        AutomationProperties.SetName(ViewOnWebsiteButton, AnnouncementWebsite.ViewOnWebsiteTitle);
        ViewOnWebsiteButton.Click += (_, _) => App.OpenUrl(AnnouncementWebsite.PageUrl());
        announcements.Changed += OnAnnouncementsChanged;
        Loaded += OnLoaded;
        Render();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Render();
        try
        {
            // Refreshes only when the center reports stale data at the current UTC time. The
            // renders between steps show cached rows first, then refreshed rows, then rows with
            // thumbnails.
            if (announcements.IsStale(DateTimeOffset.UtcNow)) await announcements.RefreshAsync();
            Render();
            await announcements.EnsureThumbnailsAsync();
        }
        catch (Exception) { }
        Render();
    }

    private void Render()
    {
        var rows = announcements.InboxRows();
        // New NotificationRow objects are built on every render, so thumbnails are loaded again
        // from their cached files each time.
        ItemsList.ItemsSource = rows.Select(CreateRow).ToList();
        ListBorder.Visibility = VisibilityHelpers.ToVisibility(rows.Count > 0);
        EmptyStateView.Visibility = VisibilityHelpers.ToVisibility(rows.Count == 0);
        ViewOnWebsiteButton.Visibility = VisibilityHelpers.ToVisibility(AnnouncementWebsite.ShowViewOnWebsite(rows.Select(row => row.Item)));
    }

    private void OnRowClicked(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the NotificationRow bound through ItemsSource. Any
        // other context is ignored.
        if (((FrameworkElement)sender).DataContext is not NotificationRow row) return;
        (System.Windows.Application.Current as App)?.RecordAndShowAnnouncement(row.Source.Item);
    }

    /// <summary>
    /// Render touches controls, so it is queued on the page's dispatcher. InvokeAsync does not
    /// block whoever raised Changed.
    /// </summary>
    private void OnAnnouncementsChanged() => Dispatcher.InvokeAsync(Render);

    private NotificationRow CreateRow(AnnouncementInboxRow row) => new NotificationRow(row, images);
}

/// <summary>
/// Binding model for one inbox row. The thumbnail and glyph visibility are computed once in the
/// constructor, and the other values pass through from the source row.
/// </summary>
public sealed class NotificationRow
{
    private readonly AnnouncementInboxRow source;

    private readonly System.Windows.Media.Brush? thumbnail;

    private readonly Visibility glyphVisibility;

    internal NotificationRow(AnnouncementInboxRow source, AnnouncementImageCache images)
    {
        this.source = source;
        thumbnail = LoadThumbnail(source.Item.Thumbnail, images);
        // The glyph is shown only when no thumbnail brush could be made.
        glyphVisibility = VisibilityHelpers.ToVisibility(Thumbnail == null);
    }

    public AnnouncementInboxRow Source => source;

    public string Title => Source.Title;

    public string KindLabel => Source.KindLabel;

    public string DateLabel => Source.DateLabel;

    public string Glyph => Source.Glyph;

    public FontWeight TitleWeight => Source.IsUnread ? FontWeights.SemiBold : FontWeights.Normal;

    public Visibility UnreadVisibility => VisibilityHelpers.ToVisibility(Source.IsUnread);

    public System.Windows.Media.Brush? Thumbnail => thumbnail;

    public Visibility GlyphVisibility => glyphVisibility;

    private static System.Windows.Media.Brush? LoadThumbnail(AnnouncementImage? image, AnnouncementImageCache images)
    {
        // Without an image, or without a local cached file for it, there is no brush and the row
        // falls back to its glyph.
        if (image == null) return null;
        var path = images.LocalPath(image);
        if (path == null) return null;
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit. IgnoreImageCache re-reads it even if the
            // same URI was decoded before.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            // Decodes at 112 pixels wide, with the height scaled to keep the aspect ratio.
            bitmap.DecodePixelWidth = 112;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // Freezing makes the bitmap and brush read-only and usable from any thread.
            bitmap.Freeze();
            var brush = new System.Windows.Media.ImageBrush(bitmap) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            brush.Freeze();
            return brush;
        }
        catch (Exception)
        {
            // A file that fails to decode gives the glyph rather than an error.
            return null;
        }
    }
}
