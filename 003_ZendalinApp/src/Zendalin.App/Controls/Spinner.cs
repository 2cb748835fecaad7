/*
 * A lookless control with no members of its own, whose appearance comes entirely from a default
 * style keyed to Spinner.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zendalin.App.Controls;

public sealed class Spinner : Control
{
    static Spinner()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Spinner), new FrameworkPropertyMetadata(typeof(Spinner)));
    }
}
