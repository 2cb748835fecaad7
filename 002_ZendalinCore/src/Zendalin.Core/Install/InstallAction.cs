/*
 * Names four install decisions, with RunNormally as the default.
 */
namespace Zendalin.Core.Install;

public enum InstallAction
{
    RunNormally,
    OfferInstall,
    OfferUpgrade,
    LaunchInstalledCopy,
}
