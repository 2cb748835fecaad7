/*
 * Names three outcomes of delivering text: inserted, copied or failed.
 */
namespace Zendalin.Core.Input;

public enum TextDeliveryOutcome
{
    Inserted,
    Copied,
    Failed,
}
