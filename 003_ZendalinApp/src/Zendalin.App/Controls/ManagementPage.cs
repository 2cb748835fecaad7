/*
 * A lookless page control, styled by default for its own type, that exposes a title, subtitle,
 * actions content, back caption, content width cap and large-title flag for its template to bind.
 * On each template application, it relays the PART_BackButton click as BackClick and the
 * PART_Scroll viewer's ScrollChanged as its own ScrollChanged event. It also keeps that viewer so
 * ScrollToTop and ForwardMouseWheel can act on it. Both methods do nothing until a template
 * containing PART_Scroll has been applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zendalin.App.Controls;

/// <summary>Shared app canvas with a title header above scrolling content.</summary>
public class ManagementPage : ContentControl
{
    public static readonly DependencyProperty PageTitleProperty = DependencyProperty.Register(
        nameof(PageTitle),
        typeof(string),
        typeof(ManagementPage),
        new PropertyMetadata(""));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle),
        typeof(string),
        typeof(ManagementPage),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
        nameof(Actions),
        typeof(object),
        typeof(ManagementPage),
        new PropertyMetadata(null));

    /// <summary>When set, shows a back button beside the page title.</summary>
    public static readonly DependencyProperty BackTitleProperty = DependencyProperty.Register(
        nameof(BackTitle),
        typeof(string),
        typeof(ManagementPage),
        new PropertyMetadata(null));

    /// <summary>
    /// The default must be a double literal such as 900d, because registration rejects a default
    /// value of the wrong type, like the int 900.
    /// </summary>
    public static readonly DependencyProperty ContentMaxWidthProperty = DependencyProperty.Register(
        nameof(ContentMaxWidth),
        typeof(double),
        typeof(ManagementPage),
        new PropertyMetadata(900d));

    public static readonly DependencyProperty IsLargeTitleProperty = DependencyProperty.Register(
        nameof(IsLargeTitle),
        typeof(bool),
        typeof(ManagementPage),
        new PropertyMetadata(false));

    static ManagementPage()
    {
        // Without a style for typeof(ManagementPage), the page renders none of its header or
        // content.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ManagementPage), new FrameworkPropertyMetadata(typeof(ManagementPage)));
    }

    public string PageTitle
    {
        get => (string)GetValue(PageTitleProperty);
        set => SetValue(PageTitleProperty, value);
    }

    public double ContentMaxWidth
    {
        get => (double)GetValue(ContentMaxWidthProperty);
        set => SetValue(ContentMaxWidthProperty, value);
    }

    public bool IsLargeTitle
    {
        get => (bool)GetValue(IsLargeTitleProperty);
        set => SetValue(IsLargeTitleProperty, value);
    }

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    /// <summary>Caption for the back button (e.g. the parent library's name).</summary>
    public string? BackTitle
    {
        get => (string?)GetValue(BackTitleProperty);
        set => SetValue(BackTitleProperty, value);
    }

    /// <summary>Fires when the header back button is pressed.</summary>
    public event RoutedEventHandler? BackClick;

    public override void OnApplyTemplate()
    {
        // The old viewer is unsubscribed before the template changes, so it stops forwarding
        // scroll events after being replaced.
        if (_scroll != null)
        {
            _scroll.ScrollChanged -= OnInnerScrollChanged;
        }

        base.OnApplyTemplate();
        if (GetTemplateChild("PART_BackButton") is System.Windows.Controls.Primitives.ButtonBase backButton)
        {
            backButton.Click += (sender, e) => BackClick?.Invoke(this, e);
        }

        // The as-cast leaves _scroll null when the part is missing or is not a ScrollViewer.
        _scroll = GetTemplateChild("PART_Scroll") as ScrollViewer;
        if (_scroll != null)
        {
            _scroll.ScrollChanged += OnInnerScrollChanged;
        }
    }

    /// <summary>Fires when the internal scroll content scrolls.</summary>
    public event ScrollChangedEventHandler? ScrollChanged;

    /// <summary>
    /// The forwarded sender is the inner viewer, not this page.
    /// </summary>
    private void OnInnerScrollChanged(object? sender, ScrollChangedEventArgs e) => ScrollChanged?.Invoke(sender, e);

    private ScrollViewer? _scroll;

    /// <summary>
    /// This does nothing while _scroll is null.
    /// </summary>
    public void ScrollToTop() => _scroll?.ScrollToTop();

    /// <summary>Passes unhandled page-level wheel events to the inner scroll content.</summary>
    public void ForwardMouseWheel(MouseWheelEventArgs e)
    {
        // Already-handled events are skipped, so content that consumed the wheel does not also
        // scroll the page.
        if (_scroll == null || e.Handled)
        {
            return;
        }

        // The original event is marked handled and a fresh MouseWheel event is raised on the inner
        // viewer with it as source, so that viewer scrolls as if it received the wheel itself.
        e.Handled = true;
        _scroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = _scroll
        });
    }
}
