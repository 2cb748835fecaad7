/*
 * Names three upgrade phases: Choosing (the default), Paying and Paid.
 */
namespace Zendalin.Core.Pages;

public enum UpgradePhase
{
    Choosing,
    Paying,
    Paid,
}
