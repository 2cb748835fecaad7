/*
 * Shows a short message that fades and slides in, stays for 1.8 seconds (3.5 for errors), then
 * fades out and collapses. The most recently constructed instance is kept in a static field. The
 * static Show posts to the given page's dispatcher and presents the text on that instance only if
 * the page is visible when the work runs. A new message while one is showing replaces the text and
 * restarts the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Zendalin.App.Controls;

public sealed class ToastHost : Control
{
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(ToastHost), new PropertyMetadata(""));

    public static readonly DependencyProperty IsErrorProperty =
        DependencyProperty.Register(nameof(IsError), typeof(bool), typeof(ToastHost), new PropertyMetadata(false));

    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(1.8);
    private static readonly TimeSpan ErrorDuration = TimeSpan.FromSeconds(3.5);
    private static readonly Duration Motion = new(TimeSpan.FromMilliseconds(180));
    /// <summary>
    /// Each constructor overwrites this field. While it is null, Show posts work that does nothing.
    /// </summary>
    private static ToastHost? _current;
    private readonly DispatcherTimer _timer = new();
    private readonly TranslateTransform _slide = new();

    static ToastHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToastHost), new FrameworkPropertyMetadata(typeof(ToastHost)));
    }

    public ToastHost()
    {
        RenderTransform = _slide;
        Visibility = Visibility.Collapsed;
        Opacity = 0;
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Hide();
        };
        _current = this;
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsError
    {
        get => (bool)GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public static void Show(FrameworkElement page, string text, bool isError = false)
    {
        // Null or empty text is ignored without touching the dispatcher.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // InvokeAsync queues the work, so page visibility is checked when it runs, not when Show
        // is called.
        page.Dispatcher.InvokeAsync(() =>
        {
            if (page.IsVisible)
            {
                _current?.Present(text, isError);
            }
        });
    }

    private void Present(string text, bool isError)
    {
        Message = text;
        IsError = isError;
        Visibility = Visibility.Visible;
        // The target-only animation starts from the current opacity, so a message shown mid-fade
        // brightens from where it is.
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, Motion));
        _slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, 0, Motion));
        // Stopping before changing the interval restarts the full countdown for the newest
        // message.
        _timer.Stop();
        _timer.Interval = isError ? ErrorDuration : DefaultDuration;
        _timer.Start();
    }

    private void Hide()
    {
        var animation = new DoubleAnimation(0, Motion);
        animation.Completed += (_, _) =>
        {
            // If another message started the timer again during the fade, the control stays
            // visible instead of collapsing.
            if (!_timer.IsEnabled)
            {
                Visibility = Visibility.Collapsed;
            }
        };
        BeginAnimation(OpacityProperty, animation);
    }
}
