/*
 * Runs one dictate learning round through ZendalinBackendClient over an HttpMessageHandler that
 * records every request and answers locally. The session is started with the delivered text and
 * its context, then reads the field until it sees the user's edit, with Enter pressed between
 * reads. The test checks the learned term, the exact outcome JSON posted, the emptied learning
 * outbox, and the follow-up dictionary deletion.
 */
using System.Net;
using Xunit;
using Zendalin.Core;
using Zendalin.Core.Dictate;
using Zendalin.Net;

namespace Zendalin.Tests;

public sealed class DictateLearningTests
{
    /// <summary>
    /// Records each request's path and body; the outcome endpoint replies with "John" as an
    /// auto-added term, and every other path echoes the request body back.
    /// </summary>
    private sealed class Server : HttpMessageHandler
    {
        public readonly List<(string Path, string Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = await request.Content!.ReadAsStringAsync(ct);
            Seen.Add((request.RequestUri!.AbsolutePath, body));
            var reply = request.RequestUri.AbsolutePath == "/me/dictate/outcome" ? """{"autoAddedTerms":[{"term":"John"}]}""" : body;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) };
        }
    }

    [Fact]
    public async Task CorrectedDictationIsDeliveredLearnedAndCanBeTakenBack()
    {
        var server = new Server();
        var outbox = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "dictate-outcomes.json");
        // The token expires an hour from now, so no refresh is needed during the test.
        var token = new StoredToken("t1", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600, "a@b.c", null, LoginMethod.Email);
        var client = new ZendalinBackendClient(new HttpClient(server), new BackendConfig(new Uri("https://api.test")),
            new NetBackendClientTests.Tokens(token), learningOutboxPath: outbox);
        var session = new DictateLearningSession(outcome => client.DeliverDictateLearningAsync(outcome, AccountKey.Of(token)),
            delay: (_, _) => Task.CompletedTask);
        string? learned = null;
        session.Learned += term => learned = term;
        // The first read still shows "Hi Jon Smith"; Enter is pressed during the second read,
        // which returns the corrected text, and the posted finalText "John Smith" is that text
        // without the "Hi " before it.
        var reads = new Queue<string>(["Hi Jon Smith", "Hi John Smith"]);

        await session.Begin("r1", "Jon Smith", "Hi ", "", _ =>
        {
            if (reads.Count == 1) session.NotifyEnterPressed();
            return Task.FromResult(reads.Count > 0 ? reads.Dequeue() : "Hi John Smith");
        });

        Assert.Equal("John", learned);
        var (path, body) = Assert.Single(server.Seen);
        Assert.Equal("/me/dictate/outcome", path);
        Assert.Equal("""{"requestId":"r1","captureReason":"sent","windowComplete":true,"finalText":"John Smith","awaitLearning":true}""", body);
        // Once the outcome is delivered, the outbox file is left as an empty JSON array.
        Assert.Equal("[]", File.ReadAllText(outbox));

        // Removes the term from the semicolon-separated cached list, and the deletion is then
        // posted to the dictionary mutations endpoint as a removed entry.
        Assert.Equal("Acme", DictLearnUndo.CachedDictionaryWithout("Acme;John", "John"));
        Assert.True(await client.QueueDictionaryDeletionAsync("John"));
        Assert.Equal("/me/dictionary/mutations", server.Seen[1].Path);
        Assert.Contains("\"removed\":[\"John\"]", server.Seen[1].Body);
    }
}
