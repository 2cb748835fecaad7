/*
 * Names the two automatic update check results, with UpToDate as the default.
 */
namespace Zendalin.Core.Update;

public enum UpdateAutoCheckOutcome
{
    UpToDate,
    Available,
}
