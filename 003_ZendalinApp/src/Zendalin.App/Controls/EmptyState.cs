/*
 * Declares a lookless control whose visuals come from a default style keyed to its own type. It
 * exposes a glyph, an optional geometry icon, a title, a subtitle and an action caption as
 * dependency properties for that template to bind. It relays clicks on the template's PART_Action
 * button as its own ActionClick event. Glyph defaults to a fixed code point and Title to an empty
 * string, while IconData, Subtitle and ActionTitle default to null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zendalin.App.Controls;

public sealed class EmptyState : Control
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph),
        typeof(string),
        typeof(EmptyState),
        new PropertyMetadata("\uE7C3"));

    public static readonly DependencyProperty IconDataProperty = DependencyProperty.Register(
        nameof(IconData),
        typeof(Geometry),
        typeof(EmptyState),
        new PropertyMetadata(null));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(EmptyState),
        new PropertyMetadata(""));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle),
        typeof(string),
        typeof(EmptyState),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ActionTitleProperty = DependencyProperty.Register(
        nameof(ActionTitle),
        typeof(string),
        typeof(EmptyState),
        new PropertyMetadata(null));

    static EmptyState()
    {
        // With the default style key set to this type, the control renders nothing unless a style
        // for typeof(EmptyState) is available.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(EmptyState), new FrameworkPropertyMetadata(typeof(EmptyState)));
    }

    public Geometry? IconData
    {
        get => (Geometry?)GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string? ActionTitle
    {
        get => (string?)GetValue(ActionTitleProperty);
        set => SetValue(ActionTitleProperty, value);
    }

    public event RoutedEventHandler? ActionClick;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // If the template has no Button named PART_Action, no handler is attached and ActionClick
        // never fires.
        if (GetTemplateChild("PART_Action") is Button button)
        {
            // The event is re-raised with this control as sender, but with the button's original
            // RoutedEventArgs.
            button.Click += (sender, e) => ActionClick?.Invoke(this, e);
        }
    }
}
