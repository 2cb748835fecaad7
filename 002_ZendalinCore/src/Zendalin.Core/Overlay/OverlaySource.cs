/*
 * Names the two overlay sources, with Dictate as the default.
 */
namespace Zendalin.Core.Overlay;

public enum OverlaySource
{
    Dictate,
    Ask,
}
