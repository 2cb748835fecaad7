/*
 * Pairs a Google sign-in status with an optional bind outcome and ticket; Message is derived from
 * Status alone.
 */
namespace Zendalin.Core.Auth;

/// <summary>「用已有账户登录」的结果：状态码 <see cref="GoogleSignInStatus"/>，命中候选账户时附带绑定结果与票据。
/// 界面按状态取可读消息。</summary>
public sealed record GoogleBindResult(GoogleSignInStatus Status, BindOutcome? Outcome = null, GoogleBindTicket? Ticket = null)
{
    public string Message => GoogleSignInRules.MessageFor(Status);
}
