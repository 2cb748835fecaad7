using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Zendalin.Core.Announcements;
using Zendalin.Net;

namespace Zendalin.App.Pages
{
    /// <summary>
    /// Card-style announcement dialog.
    ///
    /// Keys on the dialog: Left/Right turn pages, Escape or the Close button closes.
    /// Dragging the card body moves the window.
    ///
    /// `Owner` is set to the caller's window when it is visible; otherwise the dialog
    /// starts centered on the screen.
    ///
    /// Page turns are recorded, and how the dialog was closed is recorded once.
    /// </summary>
    public partial class AnnouncementDialog : Window
    {
        private const double PopupWidth = 480;
        private const double CompactWidth = 400;
        private const int TransitionMilliseconds = 200;

        private readonly AnnouncementCenter Announcements;
        private readonly AnnouncementImageCache Images;

        private AnnouncementCardState State;
        /// <summary>True once an action was reported / the dialog is closing, so that events are recorded exactly once.</summary>
        private bool WasReported;
        /// <summary>The direct link the user chose to open (null when closed without one).</summary>
        public AnnouncementLink? ChosenLink { get; private set; }

        // Transitions render the current card into a bitmap first; the generation lets a superseded slide ignore its completion.
        private int TransitionGeneration;

        /// <summary>Creates the dialog for one announcement; <paramref name="owner"/> is used only when it is visible.</summary>
        public AnnouncementDialog(Window? owner, Announcement item, AnnouncementPlacement placement)
        {
            InitializeComponent();
            // WPF rejects an owner window that has never been shown, so a hidden caller window is
            // not used.
            Owner = owner is { IsVisible: true } ? owner : null;
            if (Owner is null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Title = item.Title;
            Announcements = AppServices.Shared.Announcements;
            Images = AppServices.Shared.AnnouncementImages;
            State = new AnnouncementCardState(item, placement);
            // The width is chosen once for all pages, so the window keeps its size while paging.
            // Any page with an image gives 480, otherwise 400.
            Width = State.Pages.Any(page => page.Image is not null) ? PopupWidth : CompactWidth;
            CloseButton.ToolTip = AnnouncementCardState.CloseTooltip;
            SecondaryButton.Content = AnnouncementCardState.GotItButtonTitle;
            OpenWebsiteButton.Visibility = VisibilityHelpers.ToVisibility(State.ShowOpenOnWebsite);
            OpenWebsiteButton.ToolTip = AnnouncementCardState.OpenOnWebsiteTooltip;
            AutomationProperties.SetName(OpenWebsiteButton, AnnouncementCardState.OpenOnWebsiteTooltip);
            OpenWebsiteButton.Click += OpenOnWebsiteButton_Click;

            BuildAttentionPages();
            Render();
            // Focus is set once loaded, so Enter triggers the primary action from the start.
            Loaded += (_, _) => PrimaryButton.Focus();
        }

        /// <summary>Renders the current state over the window.</summary>
        private void Render()
        {
            BitmapImage? image = LoadImage(State.Page.Image);
            ImageFrame.Visibility = VisibilityHelpers.ToVisibility(image is not null);
            // The image height follows its aspect ratio at the inner width. For example, a window
            // width of 480 gives 478, and an aspect ratio of 2.0 gives 239.
            ImageFrame.Height = State.Page.Image is { } metadata ? ImageWidth / metadata.DisplayAspectRatio : 0;
            ImageBackground.Background = image is null
                ? null
                : new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            CloseButton.Background = image is null
                ? (Brush)FindResource("SubtleFillBrush")
                : new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00));
            HeaderText.Foreground = image is null ? (Brush)FindResource("PrimaryTextBrush") : Brushes.White;
            OpenWebsiteButton.Background = CloseButton.Background;
            FooterText.Foreground = HeaderText.Foreground;
            TitleText.Text = State.Title;
            TitleText.Margin = TitleMargin(hasImage: image is not null);
            RenderLines(BodyStack, State.Body);
            // Each page starts scrolled to the top.
            CardScrollViewer.ScrollToTop();

            PageDots.Visibility = VisibilityHelpers.ToVisibility(State.ShowDots);
            PageDots.Children.Clear();
            for (int dot = 0; dot < State.PageCount; dot++)
            {
                PageDots.Children.Add(new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Margin = new Thickness(0, 0, 6, 0),
                    Fill = (Brush)FindResource(dot == State.PageIndex ? "PrimaryTextBrush" : "SubtleFillBrush"),
                });
            }

            PrimaryButton.Content = State.PrimaryTitle;
            SecondaryButton.Visibility = VisibilityHelpers.ToVisibility(State.ShowSecondary);
        }

        /// <summary>Renders one announcement item's body lines (or one its attention page) into a panel.</summary>
        private void RenderLines(Panel panel, IReadOnlyList<AnnouncementLine> lines)
        {
            panel.Children.Clear();
            foreach (AnnouncementLine line in lines)
            {
                TextBlock text = new()
                {
                    FontSize = 15,
                    LineHeight = 19.5,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("PrimaryTextBrush"),
                    MinHeight = 19.5,
                };
                foreach (AnnouncementRun run in line.Runs)
                {
                    text.Inlines.Add(new Run(run.Text) { FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal });
                }

                if (!line.IsListItem)
                {
                    panel.Children.Add(text);
                }
                else
                {
                    // The bullet is docked left and the text fills the rest, so wrapped lines stay
                    // indented past the bullet.
                    DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };
                    TextBlock bullet = new()
                    {
                        Text = "•",
                        FontSize = 15,
                        LineHeight = 19.5,
                        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                        Margin = new Thickness(2, 0, 8, 0),
                        Foreground = (Brush)FindResource("MutedTextBrush"),
                    };
                    DockPanel.SetDock(bullet, Dock.Left);
                    row.Children.Add(bullet);
                    row.Children.Add(text);
                    panel.Children.Add(row);
                }
            }
        }

        /// <summary>The image/card width, inside the window border.</summary>
        private double ImageWidth => Width - 2;

        /// <summary>Adds a layout copy of every page to the pages grid.</summary>
        private void BuildAttentionPages()
        {
            // Each page panel goes into the grid with no row or column set, so all pages share one
            // cell and the grid measures to the largest page.
            PagesGrid.Children.Clear();
            for (int page = 0; page < State.PageCount; page++)
            {
                // The with expression copies the state for another page; State itself keeps its
                // page index.
                AnnouncementCardState pageState = State with { PageIndex = page };
                StackPanel pagePanel = new();
                // Space for an image is reserved only when a local file exists, the same test
                // LoadImage makes before decoding.
                if (pageState.Page.Image is { } metadata && Images.LocalPath(metadata) is not null)
                {
                    pagePanel.Children.Add(new Border { Height = ImageWidth / metadata.DisplayAspectRatio });
                }

                StackPanel lines = new() { Margin = TitleStack.Margin };
                lines.Children.Add(new TextBlock
                {
                    Text = pageState.Title,
                    FontSize = TitleText.FontSize,
                    FontWeight = TitleText.FontWeight,
                    TextWrapping = TitleText.TextWrapping,
                    Margin = TitleMargin(hasImage: pagePanel.Children.Count > 0),
                });
                StackPanel body = new() { Margin = BodyStack.Margin };
                RenderLines(body, pageState.Body);
                lines.Children.Add(body);
                pagePanel.Children.Add(lines);
                PagesGrid.Children.Add(pagePanel);
            }
        }

        /// <summary>Title margin: without an image, the top right buttons need room when the website button is shown.</summary>
        private Thickness TitleMargin(bool hasImage)
            => new(0, 0, !hasImage && State.ShowOpenOnWebsite ? 60 : 0, 0);

        /// <summary>Clips the card and the slide layer to rounded top corners.</summary>
        private void CardClip_SizeChanged(object sender, System.Windows.SizeChangedEventArgs args)
        {
            // The rectangle reaches 11 below the bottom edge, so its lower rounded corners fall
            // outside the element and only the top corners are clipped. The radius is 11.
            RectangleGeometry corners = new(new Rect(0, 0, args.NewSize.Width, args.NewSize.Height + 11), 11, 11);
            // Frozen so the one geometry can be shared by both clipped elements.
            corners.Freeze();
            CardScrollViewer.Clip = corners;
            SlideImageFrame.Clip = corners;
        }

        /// <summary>The locally cached image, or null when it is missing or cannot be loaded.</summary>
        private BitmapImage? LoadImage(AnnouncementImage? image)
        {
            if (image is null || Images.LocalPath(image) is not { } path)
            {
                return null;
            }
            try
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not kept open
                // afterwards. IgnoreImageCache makes a rewritten file at the same path load again.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // 960 is twice PopupWidth.
                bitmap.DecodePixelWidth = 960;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                // An unreadable or undecodable file shows the page without an image.
                return null;
            }
        }

        /// <summary>Turns the page, records the turn and slides to the new page.</summary>
        private void Turn(int delta)
        {
            // Null means there is no page in that direction: nothing is recorded or animated.
            AnnouncementCardState? turned = State.Turn(delta);
            if (turned is null)
            {
                return;
            }
            // The snapshot has to be taken before State changes and Render runs, because it
            // captures whatever the scroll viewer shows right now; taken afterwards it would show
            // the new page sliding out.
            BitmapSource? from = SnapshotCard();
            State = turned;
            // RecordEvent reads State, so recording after the assignment logs the turn against the
            // page just turned to.
            RecordEvent(AnnouncementEventType.Page);
            Render();
            AnimateTransition(from, Math.Sign(delta));
        }

        /// <summary>The card as it was rendered just before, captured before the live one changes.</summary>
        private BitmapSource? SnapshotCard()
        {
            double width = CardScrollViewer.ActualWidth;
            double height = CardScrollViewer.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            DpiScale dpi = VisualTreeHelper.GetDpi(CardScrollViewer);
            DrawingVisual visual = new();
            using (DrawingContext drawing = visual.RenderOpen())
            {
                drawing.DrawRectangle(new VisualBrush(CardScrollViewer), null, new Rect(0, 0, width, height));
            }
            RenderTargetBitmap bitmap = new(
                Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY)),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>Slides the previous card out while the new one comes in.</summary>
        private void AnimateTransition(BitmapSource? from, int delta)
        {
            double width = CardScrollViewer.ActualWidth;
            if (width <= 0 || delta == 0)
            {
                return;
            }
            // A quick second turn reuses SlideImage. The generation lets the first slide's
            // Completed handler see that it was superseded, so it does not hide the newer slide.
            int generation = ++TransitionGeneration;
            Duration duration = new(TimeSpan.FromMilliseconds(TransitionMilliseconds));
            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
            // The new card starts one card width off to the side the turn comes from. With delta
            // +1 and width 400, it moves from 400 to 0 while the snapshot moves from 0 to -400.
            CurrentSlideTransform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(delta * width, 0, duration) { EasingFunction = ease });
            // Without a snapshot, for instance when the card had no size yet, only the new card
            // slides in.
            if (from is null)
            {
                return;
            }
            SlideImage.Source = from;
            SlideImageFrame.Visibility = VisibilityHelpers.ToVisibility(true);
            DoubleAnimation exit = new(0, -delta * width, duration) { EasingFunction = ease };
            exit.Completed += (_, _) =>
            {
                if (generation != TransitionGeneration)
                {
                    return;
                }
                SlideImageFrame.Visibility = VisibilityHelpers.ToVisibility(false);
                // Dropping the source releases the snapshot bitmap.
                SlideImage.Source = null;
            };
            SlideImageTransform.BeginAnimation(TranslateTransform.XProperty, exit);
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs args)
        {
            switch (State.PrimaryAction)
            {
                case AnnouncementCardAction.NextPage:
                    Turn(+1);
                    break;
                case AnnouncementCardAction.OpenLink:
                    // ChosenLink is set before Finish closes the window, so the caller can read it
                    // once the dialog has closed.
                    ChosenLink = State.Link;
                    Finish(AnnouncementEventType.Click);
                    break;
                default:
                    Finish(AnnouncementEventType.Complete);
                    break;
            }
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs args) => Finish(AnnouncementEventType.Complete);

        private void Close_Click(object sender, RoutedEventArgs args) => Finish(AnnouncementEventType.Dismiss);

        /// <summary>
        /// Opening the website neither closes the dialog nor records an event.
        /// </summary>
        private void OpenOnWebsiteButton_Click(object sender, RoutedEventArgs args) => App.OpenUrl(State.OpenOnWebsiteUrl);

        private void Window_PreviewKeyDown(object sender, KeyEventArgs args)
        {
            switch (args.Key)
            {
                case Key.Left:
                    Turn(-1);
                    args.Handled = true;
                    break;
                case Key.Right:
                    Turn(+1);
                    args.Handled = true;
                    break;
                case Key.Escape:
                    Finish(AnnouncementEventType.Dismiss);
                    args.Handled = true;
                    break;
            }
        }

        private void CardBody_MouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            // DragMove throws unless the left button is still down.
            if (args.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // The button was released between the press and the move request; a plain click does not drag.
            }
        }

        /// <summary>Reports the user's action once and closes the dialog.</summary>
        private void Finish(AnnouncementEventType outcome)
        {
            if (WasReported)
            {
                return;
            }
            // This is set before Close so that OnClosing does not record a second Dismiss for the
            // same close. A second Finish, for example Escape pressed while closing, does nothing.
            WasReported = true;
            RecordEvent(outcome);
            Close();
        }

        /// <summary>Stores one event for the page on screen; failures leave the dialog unchanged.</summary>
        private void RecordEvent(AnnouncementEventType type)
        {
            try
            {
                // Events are stamped in UTC.
                Announcements.Record(State.Event(type, DateTimeOffset.UtcNow), State.Item);
            }
            catch (Exception)
            {
                // The announcement dialog never fails because reporting failed.
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close that did not come through a button counts as dismissing the announcement.
            if (!WasReported)
            {
                WasReported = true;
                RecordEvent(AnnouncementEventType.Dismiss);
            }
            base.OnClosing(e);
        }
    }
}
