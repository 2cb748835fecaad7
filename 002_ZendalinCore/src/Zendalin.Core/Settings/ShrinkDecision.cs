/*
 * Names three shrink decisions, with Defer as the default value.
 */
namespace Zendalin.Core.Settings;

public enum ShrinkDecision
{
    Defer,
    Decline,
    Apply,
}
