/*
 * Names three sign-in methods: Phone (the default), Email and Google.
 */
namespace Zendalin.Core;

public enum LoginMethod
{
    Phone,
    Email,
    Google,
}
