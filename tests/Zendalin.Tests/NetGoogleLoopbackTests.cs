/*
 * Starts GoogleLoopbackReceiver on a local port and plays the browser with a proxy-free
 * HttpClient. A request to another path gets 404 without ending the wait. The callback path gets a
 * completion page, and its raw query is handed back and parsed as a bind ticket.
 */
using System.Net;
using Xunit;
using Zendalin.Core.Auth;
using Zendalin.Net;

namespace Zendalin.Tests;

public sealed class NetGoogleLoopbackTests
{
    [Fact]
    public async Task TheGoogleCallbackIsAnsweredAndHandedBack()
    {
        using var receiver = GoogleLoopbackReceiver.Start();
        var wait = receiver.WaitAsync(TimeSpan.FromSeconds(10));
        using var browser = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        var ticket = new string('A', 43);

        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"http://127.0.0.1:{receiver.Port}/favicon.ico")).StatusCode);
        var page = await browser.GetStringAsync($"http://127.0.0.1:{receiver.Port}/google?ticket={ticket}&intent=bind");

        Assert.Contains("已完成", page);
        var query = await wait;
        Assert.Equal($"ticket={ticket}&intent=bind", query);
        Assert.Equal(new GoogleCallback(GoogleCallbackKind.Ticket, ticket), GoogleSignInRules.ParseCallback(query, GoogleIntent.Bind));
    }
}
