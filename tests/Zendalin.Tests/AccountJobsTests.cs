using System.Net;
using System.Text;
using Xunit;
using Zendalin.Core;
using Zendalin.Core.Auth;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;
using Zendalin.Core.Pay;
using Zendalin.Core.Pro;
using Zendalin.Net;

namespace Zendalin.Tests;

/// <summary>
/// Shares the I18nTests collection, so xUnit never runs these tests in parallel with it.
/// </summary>
[Collection(nameof(I18nTests))]
public sealed class AccountJobsTests
{
    /// <summary>
    /// One hour ahead at type load, so tokens built with it stay unexpired for the whole run and
    /// AuthGate.IsLoggedIn holds.
    /// </summary>
    private static readonly long Future = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;

    /// <summary>
    /// xUnit builds a new instance per test, so Clear in one test leaves every other test's tokens
    /// signed in.
    /// </summary>
    private readonly NetBackendClientTests.Tokens tokens = new(new StoredToken("t1", Future, null, "13800138000", LoginMethod.Phone));

    /// <summary>
    /// Replies with the queued responses in order. Queue.Dequeue throws once they run out, so each
    /// test queues exactly the calls it expects, retries included.
    /// </summary>
    private sealed class Server(params HttpResponseMessage[] responses) : HttpMessageHandler
    {
        private readonly Queue<HttpResponseMessage> queue = new(responses);
        public readonly List<(HttpRequestMessage Request, string Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is captured at send time so tests can compare the exact JSON sent. Bodiless
            // requests record "".
            Seen.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
            return queue.Dequeue();
        }
    }

    private static HttpResponseMessage Json(int status, string body) =>
        new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The retry delay completes at once, so the 503 and 502 retries below cost no real time.
    /// </summary>
    private ZendalinBackendClient Client(Server server) =>
        new(new HttpClient(server), new BackendConfig(new Uri("https://api.test")), tokens, retryDelay: (_, _) => Task.CompletedTask);

    /// <summary>
    /// Indexes count every request sent, including rejected and retried ones.
    /// </summary>
    private static string Url(Server server, int i) => server.Seen[i].Request.RequestUri!.ToString();

    [Fact]
    public async Task PhoneSignInMapsARejectedCodeThenStoresTheVerifiedSession()
    {
        // Starts signed out, so IsLoggedIn below can only be true if the verified session was
        // stored.
        tokens.Clear();
        // One response each for the code request, the rejected verify and the accepted verify.
        var server = new Server(Json(200, "{}"),
            Json(400, """{"error":{"code":"code_rejected","message":"no"}}"""),
            Json(200, $$"""{"sessionToken":"s1","expiresAt":{{Future}},"phone":"13800138000"}"""));
        var client = Client(server);
        var flow = new PhoneLoginFlow(client.RequestPhoneCodeAsync, client.VerifyPhoneAsync);

        // The sent body shows the number normalised: "+86 138-0013-8000" goes out as
        // "13800138000".
        await flow.SendCodeAsync("+86 138-0013-8000");
        await flow.VerifyAsync("111111");
        // A rejected code keeps the flow at CodeSent with a localised message, so the user can
        // retry without requesting a new code.
        Assert.Equal((PhoneLoginStage.CodeSent, L.T("验证码不正确或已失效，请重新获取")), (flow.State.Stage, flow.State.ErrorMessage));
        await flow.VerifyAsync("123456");

        Assert.Equal(PhoneLoginStage.Done, flow.State.Stage);
        Assert.True(AuthGate.IsLoggedIn(tokens.Current, DateTimeOffset.UtcNow));
        Assert.Equal(("s1", LoginMethod.Phone), (tokens.Current!.Token, tokens.Current.Method));
        Assert.Equal(("https://api.test/auth/sms/request-code", """{"phone":"13800138000"}"""), (Url(server, 0), server.Seen[0].Body));
        // Index 2, because index 1 is the rejected attempt.
        Assert.Equal(("https://api.test/auth/sms/verify", """{"phone":"13800138000","code":"123456"}"""), (Url(server, 2), server.Seen[2].Body));
    }

    [Fact]
    public void PhoneAccountOffersGoogleBindOnlyWhileEnabledAndUnbound()
    {
        var me = QuotaSnapshot.Parse("""{"daily":{},"weekly":{},"loginChannels":{"phone":"138****8000","google":false}}""");
        var state = new AccountPageState(me.Channels.Phone, me.Channels.Email, me.Channels.Apple,
            GoogleBound: me.Channels.Google, CurrentMethod: LoginMethod.Phone, GoogleSignInEnabled: true);

        // Signed in by phone with Google sign-in enabled, all four channels are listed.
        Assert.Equal([LoginChannel.Phone, LoginChannel.Email, LoginChannel.Apple, LoginChannel.Google], state.VisibleChannels);
        // A bind button appears for Email and Google, but not for Phone or Apple.
        Assert.Equal([false, true, false, true], state.VisibleChannels.Select(state.ShowBindButton));
        // Signed in with Google, only Google and Phone are listed.
        Assert.Equal([LoginChannel.Google, LoginChannel.Phone], (state with { CurrentMethod = LoginMethod.Google }).VisibleChannels);
    }

    [Fact]
    public async Task SavedDisplayNameComesBackFromTheServerAndMemoriesArePosted()
    {
        var server = new Server(Json(200, """{"displayName":"小明"}"""), Json(200, "{}"));
        var client = Client(server);
        // The surrounding spaces and newline are dropped by TrimmedName before sending.
        var editor = DisplayNameEditorState.ForEdit("旧名") with { Name = "  小明 \n" };

        Assert.True(editor.CanSave);
        var saved = await client.PatchDisplayNameAsync(editor.TrimmedName);
        await client.AddMemoryAsync("喜欢简洁");

        // An editor opened on the name the server returned has nothing new to save.
        Assert.False(DisplayNameEditorState.ForEdit(saved).CanSave);
        Assert.Equal(("PATCH", "https://api.test/me", """{"displayName":"小明"}"""), (server.Seen[0].Request.Method.Method, Url(server, 0), server.Seen[0].Body));
        Assert.Equal(("POST", "https://api.test/me/memories", """{"content":"喜欢简洁"}"""), (server.Seen[1].Request.Method.Method, Url(server, 1), server.Seen[1].Body));
    }

    [Fact]
    public async Task QuotaLoopRetriesAFailedFetchThenAppliesMeAndStopsWhenSignedOut()
    {
        var server = new Server(Json(503, "{}"), Json(200, """
            {"tier":"free","daily":{"used":3,"limit":20,"remaining":17},"weekly":{"used":3,"limit":100,"remaining":97},
             "entitlements":{"customSoulMaxItems":2,"features":{"voiceAgent":"locked"}}}
            """));
        var client = Client(server);
        var center = new EntitlementsCenter();
        var changed = 0;
        center.Changed += () => changed++;
        var delays = new List<TimeSpan>();
        // The delay delegate records each wait instead of sleeping, so the retry count can be read
        // back.
        var loop = new QuotaFetchLoop(
            async ct => { center.ApplyQuota(await client.GetQuotaAsync(ct)); return true; },
            () => AuthGate.IsLoggedIn(tokens.Current, DateTimeOffset.UtcNow),
            (delay, _) => { delays.Add(delay); return Task.CompletedTask; });

        await loop.Restart();

        // One delay means exactly one retry after the 503. Changed fires only for the successful
        // apply.
        Assert.Equal((1, 1), (delays.Count, changed));
        // A cap of customSoulMaxItems 2 means two existing souls leave no room for another.
        Assert.Equal((17, false), (center.Quota!.Daily.Remaining, center.SoulCap.CanAdd(2)));
        // The "locked" voiceAgent feature gates VoiceDialog, while Ask stays On.
        Assert.Equal(FeatureGate.State.Locked, FeatureGate.StateOf(HotkeyAction.VoiceDialog, center.Current));
        Assert.Equal(FeatureGate.State.On, FeatureGate.StateOf(HotkeyAction.Ask, center.Current));
        Assert.Equal("https://api.test/me/quota", Url(server, 1));
        tokens.Clear();
        await loop.Restart();
        // Signed out, Restart sends nothing, so the count stays at the two earlier requests.
        Assert.Equal(2, server.Seen.Count);
    }

    [Fact]
    public async Task AlipayOrderIsPolledThroughTransientFailuresUntilPaid()
    {
        // Create, then pending, then a transient 502, then paid. The poller must survive the 502.
        var server = new Server(
            Json(200, """{"outTradeNo":"o1","payUrl":"https://pay.test/c"}"""),
            Json(200, """{"status":"pending"}"""),
            Json(502, "{}"),
            Json(200, """{"status":"paid","proUntil":1900000000000}"""));
        var client = Client(server);

        var order = await client.CreateAlipayOrderAsync("year");
        var outcome = await AlipayOrderPoller.PollUntilPaidAsync(
            ct => client.GetAlipayOrderStatusAsync(order.OutTradeNo, ct), (_, _) => Task.CompletedTask, () => DateTimeOffset.UtcNow);

        Assert.Equal((true, 1900000000000L), (outcome.Paid, outcome.ProUntil));
        Assert.True(UpgradePageState.Fresh().Applied(outcome).IsPaid);
        Assert.Equal(("https://api.test/pay/alipay/create", """{"planId":"year"}"""), (Url(server, 0), server.Seen[0].Body));
        // The third status request carries the trade number as a query parameter.
        Assert.Equal("https://api.test/pay/alipay/status?outTradeNo=o1", Url(server, 3));

        var start = DateTimeOffset.UtcNow;
        var tick = 0;
        // Each clock read jumps six minutes, so an order that stays pending hits the poller's time
        // limit with no real waiting.
        var late = await AlipayOrderPoller.PollUntilPaidAsync(
            _ => Task.FromResult(new AlipayOrderStatus("pending", 0)), (_, _) => Task.CompletedTask, () => start.AddMinutes(6 * tick++));
        Assert.Equal((true, UpgradePageState.TimedOutText), (late.TimedOut, UpgradePageState.Fresh().Applied(late).Message));
    }

    [Fact]
    public async Task InviteShareTextFillsTheServerTemplateAndOnlyAvailableCodesCopy()
    {
        var server = new Server(Json(200, """
            {"rewards":{"inviterProDays":30,"rewardedInviteCount":2},"shareTextTemplate":" 码 {code} 下载 {downloadLink} ",
             "codes":[{"code":"ab12","status":"available"},{"code":"CD34","status":"claimed"}]}
            """));
        var state = new InvitePageState(await Client(server).GetInvitesAsync());

        Assert.Equal(ListContentKind.Items, state.ListContent);
        // Only the "available" code gets a copy button. A claimed one does not.
        Assert.Equal([true, false], state.Codes.Select(InvitePageState.ShowCopyButton));
        Assert.Equal($"码 AB12 下载 {WebsiteLinks.Download}", InvitePageState.ShareText(state.Snapshot!.ShareTextTemplate!, "ab12"));
        Assert.Equal((30, 2), (state.Rewards.InviterProDays, state.Rewards.RewardedInviteCount));
        Assert.Equal("https://api.test/me/invites", Url(server, 0));
    }

    [Fact]
    public async Task SavedPresetOrderLeadsWithTheDefaultSoulAndAMoveIsPersisted()
    {
        var server = new Server(
            Json(200, """{"souls":[{"id":"system.poet","isPreset":true},{"id":"system.natural","isPreset":true},{"id":"system.brief","isPreset":true}]}"""),
            Json(200, """{"ids":["system.brief","system.poet"]}"""),
            Json(200, "{}"));
        var client = Client(server);

        var presets = SoulsPageState.OrderPresets(await client.GetSystemSoulsAsync(), await client.GetPresetOrderAsync());
        var state = new SoulsPageState(presets, []);
        // Moving index 2 (poet) up swaps it with brief, so natural, poet, brief is saved.
        await client.SetPresetOrderAsync(SoulReorder.MoveUp(presets, 2)!.Ids);

        // The default natural soul leads, then the saved ids in their saved order.
        Assert.Equal(["system.natural", "system.brief", "system.poet"], presets.Select(s => s.Id));
        Assert.Equal("system.natural", state.ActiveSoul!.Id);
        // An active id that no longer matches any soul must be cleared.
        Assert.True((state with { ActiveSoulId = "custom.gone" }).ShouldClearActive);
        Assert.Equal(("https://api.test/me/preset-order", """{"ids":["system.natural","system.poet","system.brief"]}"""), (Url(server, 2), server.Seen[2].Body));
    }

    [Fact]
    public async Task CustomSkillMoveSavesOnlyCustomIdsAndEnableGoesByItsId()
    {
        var server = new Server(
            Json(200, """{"skills":[{"id":1,"name":"内置"},{"id":5,"ownerUid":"u","name":"a"},{"id":7,"ownerUid":"u","name":"b"}]}"""),
            Json(200, "{}"),
            Json(200, """{"ok":true}"""));
        var client = Client(server);

        var plan = new SkillsPageState(await client.GetSkillsAsync()).MoveCustomSkillDown(0)!;
        await client.ReorderSkillsAsync(plan.Ids);

        Assert.True(await client.SetSkillEnabledAsync(7, true));
        // Custom skills come before the built-in one. Moving the first custom down puts 7 ahead of
        // 5.
        Assert.Equal([7, 5, 1], plan.Items.Select(s => s.Id));
        // Only custom ids are sent.
        Assert.Equal(("https://api.test/me/skills/reorder", """{"ids":[7,5]}"""), (Url(server, 1), server.Seen[1].Body));
        Assert.Equal(("https://api.test/me/skills/7/enabled", """{"enabled":true}"""), (Url(server, 2), server.Seen[2].Body));
    }
}
