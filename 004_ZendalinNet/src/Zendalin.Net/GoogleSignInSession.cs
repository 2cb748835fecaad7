/*
 * Runs Google login and account binding through the system browser and a local callback, and turns
 * every outcome into a status. BrowserAuthorizationAsync is the shared first stage. It probes the
 * service, creates a verifier, starts a loopback receiver, asks the backend for the authorize URL
 * and opens it. It then waits for the callback and pairs the returned ticket with the verifier.
 * Login then exchanges that pair for stored credentials, and binding sends it to the backend bind
 * call. The catch blocks turn exceptions into Cancelled (caller token) or Failed.
 */
using Zendalin.Core.Auth;

namespace Zendalin.Net;

/// <summary>
/// 把 Google 登录的副作用（随机回调端口、浏览器、后端票换取）收进一处。
/// 这样 UI 层就只剩“认证成功 / 认证取消 / 网络或服务端失败”三种已分类结果。
/// </summary>
public sealed class GoogleSignInSession
{
    private readonly ZendalinBackendClient _client;
    private readonly Func<string, bool> _openBrowser;
    private readonly Func<CancellationToken, Task<bool>> _probe;
    private readonly TimeSpan _callbackTimeout;

    public GoogleSignInSession(ZendalinBackendClient backend, Func<string, bool> openBrowser,
        Func<CancellationToken, Task<bool>>? probe = null, TimeSpan? callbackTimeout = null)
    {
        _client = backend;
        _openBrowser = openBrowser;
        // Injectable so the reachability check can be replaced; by default it asks the backend
        // client.
        _probe = probe ?? _client.ProbeGoogleAsync;
        _callbackTimeout = callbackTimeout ?? GoogleSignInRules.CallbackTimeout;
    }

    /// <param name="browserOpened">签名 URL 已交给系统浏览器之后调用，用来切“正在等待”视图。</param>
    public Task<GoogleLoginResult> LoginAsync(Action? browserOpened = null, CancellationToken ct = default)
        => BrowserAuthAsync(GoogleIntent.Login, browserOpened, ct);

    /// <summary>
    /// On success the result carries the ticket, which ConfirmMergeAsync needs to repeat the bind
    /// with merging confirmed.
    /// </summary>
    public Task<GoogleBindResult> BindAsync(Action? browserOpened = null, CancellationToken ct = default)
        => BindAuthAsync(browserOpened, ct);

    /// <summary>
    /// No browser step here: it resends the ticket and verifier from an earlier BindAsync result
    /// with confirmMerge set to true.
    /// </summary>
    public Task<GoogleBindResult> ConfirmMergeAsync(GoogleBindTicket ticket, CancellationToken ct = default)
        => ExchangeBindingAsync(ticket, confirmMerge: true, ct);

    private async Task<GoogleLoginResult> BrowserAuthAsync(GoogleIntent intent, Action? browserOpened, CancellationToken ct)
    {
        var (status, bindTicket) = await BrowserAuthorizationAsync(intent, browserOpened, ct).ConfigureAwait(false);
        // A null ticket means the first stage already settled the status (Unreachable, Cancelled
        // or Failed), so it is passed through unchanged.
        if (bindTicket is null) return new GoogleLoginResult(status, null);
        try
        {
            var stored = await _client.ExchangeGoogleTicketAsync(bindTicket.Ticket, bindTicket.Verifier, ct).ConfigureAwait(false);
            return new GoogleLoginResult(GoogleSignInStatus.Succeeded, stored);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation caused by the caller's token counts as Cancelled; any other
            // cancellation exception falls through to Failed.
            return new GoogleLoginResult(GoogleSignInStatus.Cancelled, null);
        }
        catch (Exception)
        {
            return new GoogleLoginResult(GoogleSignInStatus.Failed, null);
        }
    }

    private async Task<GoogleBindResult> BindAuthAsync(Action? browserOpened, CancellationToken ct)
    {
        var (status, bindTicket) = await BrowserAuthorizationAsync(GoogleIntent.Bind, browserOpened, ct).ConfigureAwait(false);
        if (bindTicket is null) return new GoogleBindResult(status, null, null);
        return await ExchangeBindingAsync(bindTicket, false, ct).ConfigureAwait(false);
    }

    private async Task<(GoogleSignInStatus Status, GoogleBindTicket? Ticket)> BrowserAuthorizationAsync(GoogleIntent intent, Action? browserOpened, CancellationToken ct)
    {
        try
        {
            // Checked before any port is opened or browser launched, so an unreachable service
            // never leaves the user waiting on a callback.
            if (!await _probe(ct).ConfigureAwait(false)) return (GoogleSignInStatus.Unreachable, null);
            var verifier = GoogleSignInRules.NewVerifier();
            // The using disposes the receiver on every return and exception path below.
            using var receiver = GoogleLoopbackReceiver.Start();
            // Only the challenge derived from the verifier is sent here; the verifier stays local
            // until the ticket exchange.
            var url = await _client.StartGoogleSignInAsync(intent, receiver.Port,
                GoogleSignInRules.Challenge(verifier), ct).ConfigureAwait(false);
            // If the URL is rejected or the browser cannot be opened, browserOpened is never
            // invoked, so the UI does not switch to the waiting view.
            if (!GoogleSignInRules.IsOpenableAuthorizeUrl(url) || !_openBrowser(url))
                return (GoogleSignInStatus.Failed, null);
            browserOpened?.Invoke();
            var raw = await receiver.WaitAsync(_callbackTimeout, ct).ConfigureAwait(false);
            // A null callback is reported as Cancelled, not Failed.
            if (raw is null) return (GoogleSignInStatus.Cancelled, null);
            var callback = GoogleSignInRules.ParseCallback(raw, intent);
            // Only a Ticket callback yields Succeeded; any kind other than Ticket or Cancelled
            // maps to Failed.
            return callback.Kind switch
            {
                GoogleCallbackKind.Ticket => (GoogleSignInStatus.Succeeded, new GoogleBindTicket(callback.Ticket!, verifier)),
                GoogleCallbackKind.Cancelled => (GoogleSignInStatus.Cancelled, null),
                _ => (GoogleSignInStatus.Failed, null),
            };
        }
        // 调用已取消：走“用户取消”而不是“服务不可用”。
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (GoogleSignInStatus.Cancelled, null);
        }
        catch (Exception)
        {
            return (GoogleSignInStatus.Failed, null);
        }
    }

    private async Task<GoogleBindResult> ExchangeBindingAsync(GoogleBindTicket ticket, bool confirmMerge, CancellationToken ct)
    {
        try
        {
            var outcome = await _client.BindGoogleAsync(ticket.Ticket, ticket.Verifier, confirmMerge, ct).ConfigureAwait(false);
            // The ticket is returned with the outcome so a merge confirmation can reuse it.
            return new GoogleBindResult(GoogleSignInStatus.Succeeded, outcome, ticket);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new GoogleBindResult(GoogleSignInStatus.Cancelled, null, null);
        }
        catch (Exception)
        {
            return new GoogleBindResult(GoogleSignInStatus.Failed, null, null);
        }
    }
}
