/*
 * Shows a string on one line in a horizontally scrollable viewer with a hidden scrollbar. Line
 * breaks become spaces, and the scroll offset resets whenever Text changes. A left press and
 * release that moves no further than the system drag distance, or Enter or Space, raises the
 * bubbling Open event. A larger horizontal drag, or the wheel with Shift held, scrolls the text
 * instead. After every scroll or size change, an opacity mask fades each edge that has hidden text
 * beyond it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zendalin.App.Controls;

/// <summary>
/// Single-line content viewport with content-aware edge fades and restrained clicking/dragging.
/// </summary>
public sealed class LibraryScrollableText : ScrollViewer
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text),
        typeof(string),
        typeof(LibraryScrollableText),
        new PropertyMetadata("", static (d, e) => ((LibraryScrollableText)d).SetText((string?)e.NewValue)));

    public static readonly RoutedEvent OpenEvent =
        EventManager.RegisterRoutedEvent(nameof(Open), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LibraryScrollableText));

    /// <summary>
    /// The 16-pixel side margins are wider than the fade, which is at most 12 pixels, so at offset
    /// 0 the first character lies outside the faded band.
    /// </summary>
    private readonly TextBlock _textBlock = new()
    {
        TextWrapping = TextWrapping.NoWrap,
        Margin = new Thickness(16, 0, 16, 0)
    };

    /// <summary>
    /// _dragOrigin is set on press and cleared on release, _dragOffset holds the offset at press
    /// time, and _isDragging turns true only once the drag threshold is passed.
    /// </summary>
    private Point? _dragOrigin;
    private double _dragOffset;
    private bool _isDragging;

    public LibraryScrollableText()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        PanningMode = PanningMode.HorizontalOnly;
        Focusable = true;
        Cursor = Cursors.Hand;
        Content = _textBlock;
        ScrollChanged += OnScrollChanged;
        SizeChanged += OnSizeChanged;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public event RoutedEventHandler Open
    {
        add => AddHandler(OpenEvent, value);
        remove => RemoveHandler(OpenEvent, value);
    }

    private void SetText(string? value)
    {
        _textBlock.Text = (value ?? "")
            .Replace("\r\n", " ")
            .Replace('\n', ' ')
            .Replace('\r', ' ');
        // The automation name keeps the raw value, including its line breaks, while the visible
        // text is flattened.
        AutomationProperties.SetName(this, value ?? "");
        ScrollToHorizontalOffset(0);
    }

    private void UpdateFadeMask()
    {
        // The fade is a fraction of the brush width. For example, ViewportWidth 240 gives 12/240 =
        // 0.05, while 40 gives 0.3, which is clamped to 0.25. Math.Max(1, …) avoids dividing by
        // zero before layout.
        var fadeWidth = Math.Min(12 / Math.Max(1, ViewportWidth), 0.25);
        var stops = new GradientStopCollection();
        // The left stop is transparent only once scrolled more than half a pixel, and the right
        // stop only while more than half a pixel remains. This tolerance absorbs fractional
        // offsets.
        stops.Add(new GradientStop(HorizontalOffset > 0.5 ? Colors.Transparent : Colors.Black, 0));
        stops.Add(new GradientStop(Colors.Black, fadeWidth));
        stops.Add(new GradientStop(Colors.Black, 1 - fadeWidth));
        stops.Add(new GradientStop(HorizontalOffset < ScrollableWidth - 0.5 ? Colors.Transparent : Colors.Black, 1));
        OpacityMask = new LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5));
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _dragOrigin = e.GetPosition(this);
        _dragOffset = HorizontalOffset;
        _isDragging = false;
        // The press is not marked handled, so base ScrollViewer processing still runs.
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (_dragOrigin is { } origin && e.LeftButton == MouseButtonState.Pressed)
        {
            var delta = e.GetPosition(this).X - origin.X;
            // When the text fits (ScrollableWidth 0), no drag can start, so any press followed by
            // a release counts as a click. Capturing the mouse keeps move events coming after the
            // pointer leaves the control.
            if (!_isDragging && ScrollableWidth > 0 && Math.Abs(delta) > SystemParameters.MinimumHorizontalDragDistance)
            {
                _isDragging = true;
                CaptureMouse();
            }

            if (_isDragging)
            {
                // The content follows the pointer. Dragging right by 30 from offset 100 scrolls to
                // 70.
                ScrollToHorizontalOffset(_dragOffset - delta);
                e.Handled = true;
            }
        }

        base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A click needs a press seen by this control with no drag started since then.
        var clicked = _dragOrigin.HasValue && !_isDragging;
        _dragOrigin = null;
        _isDragging = false;
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        if (clicked)
        {
            RaiseEvent(new RoutedEventArgs(OpenEvent, this));
        }

        // The release is always marked handled, so the bubbling MouseLeftButtonUp does not reach
        // ordinary handlers.
        e.Handled = true;
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && ScrollableWidth > 0)
        {
            // A positive Delta (wheel up) lowers the offset by Delta pixels, which is 120 per
            // standard notch, moving the text toward its start.
            ScrollToHorizontalOffset(HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        base.OnPreviewMouseWheel(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // This needs keyboard focus, which the constructor allows by setting Focusable.
        if (e.Key is Key.Enter or Key.Space)
        {
            RaiseEvent(new RoutedEventArgs(OpenEvent, this));
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateFadeMask();

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateFadeMask();
}
