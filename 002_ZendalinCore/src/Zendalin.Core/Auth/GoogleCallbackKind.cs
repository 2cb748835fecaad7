/*
 * Kinds of Google callback result: a ticket, a cancellation or a failure.
 */
namespace Zendalin.Core.Auth;

public enum GoogleCallbackKind
{
    Ticket,
    Cancelled,
    Failed,
}
