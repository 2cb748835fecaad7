/*
 * Declares three layout values numbered 0 to 2, so an unset HudLayout is Controls.
 */
namespace Zendalin.Core.Overlay;

public enum HudLayout
{
    Controls,
    Text,
    Busy,
}
