/*
 * Tests ZendalinBackendClient over a message handler that replays queued responses and records
 * each request together with its body text. The session token store sends renewal through
 * SessionRenewal.Replacement. Each test queues one response per expected call and runs client
 * methods in order. It then checks the parsed results or the thrown BackendException, the request
 * URI, headers and body, and whether the stored token changed. Retry delays are replaced by a
 * completed task so that retries add no waiting.
 */
using System.Net;
using System.Text;
using Xunit;
using Zendalin.Core;
using Zendalin.Core.Dictate;
using Zendalin.Net;

namespace Zendalin.Tests;

public sealed class NetBackendClientTests
{
    /// <summary>
    /// This is computed once, one hour after the clock reading at type initialization. The stored
    /// token and the response expiries are set relative to it.
    /// </summary>
    private static readonly double Future = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;

    /// <summary>
    /// The voice gateway tests also use this store. TryRenew accepts a renewal only when
    /// SessionRenewal.Replacement returns a token; otherwise it returns false and leaves Current as
    /// it was.
    /// </summary>
    internal sealed class Tokens(StoredToken? token) : ISessionTokenStore
    {
        public StoredToken? Current = token;
        public StoredToken? Get() => Current;
        public void Set(StoredToken token) => Current = token;
        public void Clear() => Current = null;
        public string SessionToken() => Current!.Token;

        public bool TryRenew(string requestToken, string renewedToken, double expiresAt)
        {
            if (SessionRenewal.Replacement(Current, requestToken, renewedToken, expiresAt) is not { } next) return false;
            Current = next;
            return true;
        }
    }

    private sealed class Server(params HttpResponseMessage[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// Dequeue throws InvalidOperationException when the client sends more requests than there
        /// are queued responses, so each test must queue at least one response per call.
        /// </summary>
        private readonly Queue<HttpResponseMessage> queue = new(responses);
        public readonly List<(HttpRequestMessage Request, string Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request without content is recorded with an empty body string.
            Seen.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
            var response = queue.Dequeue();
            response.RequestMessage = request;
            return response;
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Stored token t1 expires half an hour from now.
    /// </summary>
    private readonly Tokens tokens = new(new StoredToken("t1", Future - 1800, "a@b.c", null, LoginMethod.Email));

    private ZendalinBackendClient Client(Server server) =>
        new(new HttpClient(server), new BackendConfig(new Uri("https://api.test")), tokens, retryDelay: (_, _) => Task.CompletedTask);

    [Fact]
    public async Task MeListIsSentWithAuthHeadersParsedAndRenewsTheSession()
    {
        var ok = Json(HttpStatusCode.OK, """{"skills":[{"id":3,"name":"周报","description":"d","body":"b","enabled":true,"sortOrder":1,"createdAt":5}]}""");
        // These renewal headers are on a successful response, so after the call the store is
        // expected to hold t2.
        ok.Headers.Add("X-Zendalin-Session-Token", "t2");
        ok.Headers.Add("X-Zendalin-Session-Expires-At", Future.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var server = new Server(ok);

        var skills = await Client(server).GetSkillsAsync();

        var skill = Assert.Single(skills);
        Assert.Equal((3, "周报", true), (skill.Id, skill.Name, skill.Enabled));
        var request = server.Seen[0].Request;
        Assert.Equal("https://api.test/me/skills", request.RequestUri!.ToString());
        // The request carries the token held before the call, t1. The renewed token only applies
        // afterwards.
        Assert.Equal("Bearer t1", request.Headers.Authorization!.ToString());
        foreach (var header in new[] { "X-Zendalin-Device", "X-Zendalin-Device-Name", "X-Zendalin-Client", "X-Request-Id", "X-Tz-Offset", "X-Zendalin-Locale" })
            Assert.True(request.Headers.Contains(header), header);
        Assert.Equal("t2", tokens.Current!.Token);
    }

    [Fact]
    public async Task SoulPromptIsSentUnderTheNameItIsReadBack()
    {
        var server = new Server(Json(HttpStatusCode.OK, "{}"), Json(HttpStatusCode.OK, "{}"));
        var client = Client(server);

        await client.AddSoulAsync("s1", "老板", "🧑", "说话简短", "直说");
        await client.UpdateSoulAsync("s1", "老板", "🧑", "说话更短", "直说");

        // The added soul's body is wrapped in a souls list and read back with Soul.ParseList. The
        // field the client writes for the prompt must therefore be the one the parser reads.
        var added = Assert.Single(Zendalin.Core.Profile.Soul.ParseList($$"""{"souls":[{{server.Seen[0].Body}}]}"""));
        Assert.Equal("说话简短", added.PromptText);
        using var updated = System.Text.Json.JsonDocument.Parse(server.Seen[1].Body);
        Assert.Equal("说话更短", updated.RootElement.GetProperty("promptText").GetString());
    }

    [Fact]
    public async Task ErrorStatusAndBodyBecomeBackendException()
    {
        // In the nested error form the code, limit and message come from the error object, and the
        // message language comes from the response header.
        var denied = Json(HttpStatusCode.Forbidden, """{"error":{"code":"quota_exceeded","message":"今日额度已用完","limit":20}}""");
        denied.Headers.Add("X-Zendalin-Message-Lang", "zh-CN");
        // This is the flat form, with the code as a plain string. Its renewal headers must not
        // replace the stored token, which stays t1 after the 401.
        var unauthorized = Json(HttpStatusCode.Unauthorized, """{"error":"unauthorized","message":"expired"}""");
        unauthorized.Headers.Add("X-Zendalin-Session-Token", "t2");
        unauthorized.Headers.Add("X-Zendalin-Session-Expires-At", Future.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var client = Client(new Server(denied, unauthorized));

        var e = await Assert.ThrowsAsync<BackendException>(() => client.GetStatsAsync());
        Assert.Equal((403, "quota_exceeded", 20, "zh-CN"), (e.StatusCode, e.Error!.Code, e.Error.Limit, e.Error.MessageLang));
        Assert.Equal("今日额度已用完", e.Message);

        e = await Assert.ThrowsAsync<BackendException>(() => client.GetMemoriesAsync());
        Assert.Equal((401, "unauthorized"), (e.StatusCode, e.Error!.Code));
        Assert.Equal("t1", tokens.Current!.Token);
    }

    [Fact]
    public async Task BindConflictCarriesTheMergePreviewAndBothProIsItsOwnOutcome()
    {
        // A 409 with a merge preview comes back as a result, and so does a 409 with both_pro. Any
        // other 409, such as taken, is thrown.
        var server = new Server(
            Json(HttpStatusCode.Conflict, """{"error":"conflict","preview":{"pro":true,"memories":3,"dictionaryTerms":2,"phrases":1}}"""),
            Json(HttpStatusCode.Conflict, """{"error":"both_pro"}"""),
            Json(HttpStatusCode.Conflict, """{"error":"taken"}"""));
        var client = Client(server);

        var conflict = await client.BindEmailAsync("x@y.z", "123456", confirmMerge: true);
        Assert.Equal((3, 2, 1, true), (conflict.Preview!.Memories, conflict.Preview.DictionaryTerms, conflict.Preview.Phrases, conflict.Preview.Pro));
        Assert.Equal("https://api.test/auth/email/bind", server.Seen[0].Request.RequestUri!.ToString());
        // The bind body is compact JSON holding email, code and confirmMerge in that order.
        Assert.Equal("""{"email":"x@y.z","code":"123456","confirmMerge":true}""", server.Seen[0].Body);
        Assert.True((await client.BindPhoneAsync("13800000000", "123456")).IsBothPro);
        Assert.Equal(409, (await Assert.ThrowsAsync<BackendException>(() => client.BindGoogleAsync("t", "v"))).StatusCode);
    }

    [Fact]
    public async Task DictateStreamPostsMultipartAndFoldsTheEvents()
    {
        // The stream has two chunk deltas and a result with the request id and timing. Its
        // corrected event's after text replaces the result text.
        var stream = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(
                "event: chunk\ndata: {\"delta\":\"你\"}\n\nevent: chunk\ndata: {\"delta\":\"好\"}\n\n" +
                "event: result\ndata: {\"text\":\"你好\",\"requestId\":\"r9\",\"asrMs\":120}\n\nevent: corrected\ndata: {\"after\":\"你好。\"}\n\n",
                Encoding.UTF8, "text/event-stream"),
        };
        var server = new Server(stream);
        var chunks = new List<string>();

        // The audio bytes are not a WAV file, and the client still sends them as given.
        var result = await Client(server).DictateStreamAsync("not a wav"u8.ToArray(), 1500, new DictateContext { Locale = "zh-CN" }, chunks.Add);

        Assert.Equal(["你", "好"], chunks);
        Assert.Equal(("你好。", "r9", 120), (result.Text, result.RequestId, result.Timing.AsrMs));
        var (request, body) = server.Seen[0];
        Assert.Equal("https://api.test/dictate", request.RequestUri!.ToString());
        Assert.StartsWith("multipart/form-data; boundary=", request.Content!.Headers.ContentType!.ToString());
        // The multipart body has stream set to true, duration_ms, an audio part named clip.wav,
        // and the context serialized as JSON with its locale.
        Assert.Contains("name=\"stream\"\r\n\r\ntrue", body);
        Assert.Contains("name=\"duration_ms\"\r\n\r\n1500", body);
        Assert.Contains("name=\"audio\"; filename=\"clip.wav\"", body);
        Assert.Contains("\"locale\":\"zh-CN\"", body);
    }
}
