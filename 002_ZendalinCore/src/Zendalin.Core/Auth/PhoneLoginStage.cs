/*
 * Steps of a phone login, from entering the number through to done.
 */
namespace Zendalin.Core.Auth;

public enum PhoneLoginStage
{
    EnteringPhone,
    SendingCode,
    CodeSent,
    Verifying,
    Done,
}
