/*
 * Names two token errors: Missing (the default) and Expired.
 */
namespace Zendalin.Core;

public enum SessionTokenError
{
    Missing,
    Expired,
}
