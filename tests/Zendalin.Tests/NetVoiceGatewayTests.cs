/*
 * Drives VoiceGatewayClient against a socket that replays queued frames and records the text it is
 * sent. The test calls connect, the receive loop and start listening in that order. The loop
 * raises MessageReceived for each parsed text frame and AudioReceived for each binary one, and it
 * stops once the socket yields a null frame. Afterwards the test checks the derived socket URL,
 * the session renewal from the hello message and the JSON the client sent.
 */
using System.Text.Json;
using Xunit;
using Zendalin.Core;
using Zendalin.Core.Pro;
using Zendalin.Core.Voice;
using Zendalin.Net;

namespace Zendalin.Tests;

public sealed class NetVoiceGatewayTests
{
    private sealed class Socket(params VoiceSocketFrame?[] frames) : IVoiceSocket
    {
        private readonly Queue<VoiceSocketFrame?> inbound = new(frames);
        public readonly List<string> Sent = [];
        public Uri? Url;

        public Task ConnectAsync(Uri url, string bearerToken, DeviceIdentity device, CancellationToken ct)
        {
            Url = url;
            return Task.CompletedTask;
        }

        public Task SendTextAsync(string text, CancellationToken ct)
        {
            Sent.Add(text);
            return Task.CompletedTask;
        }

        public Task SendBinaryAsync(byte[] payload, CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// Once the queue is empty this yields null, which is what ends the receive loop.
        /// </summary>
        public Task<VoiceSocketFrame?> ReceiveAsync(CancellationToken ct) => Task.FromResult(inbound.Count > 0 ? inbound.Dequeue() : null);
        public void Dispose() { }
    }

    private static VoiceSocketFrame Text(string json) => new(true, json, null);

    [Fact]
    public async Task FramesBecomeServerMessagesAndAudio()
    {
        var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7200;
        // Phone login token t1 expires in one hour, while the hello frame offers t2 expiring in
        // two.
        var tokens = new NetBackendClientTests.Tokens(new StoredToken("t1", expires - 3600, null, "138", LoginMethod.Phone));
        // The frame that is not JSON produces no message, so only hello, stt and action are
        // reported.
        var socket = new Socket(
            Text($$"""{"type":"hello","sessionId":"s1","sessionToken":"t2","expiresAt":{{expires}}}"""),
            new VoiceSocketFrame(false, null, [1, 2, 3]),
            Text("""{"type":"stt","text":"你好"}"""),
            Text("not json"),
            Text("""{"type":"action","action":{"kind":"options","options":["A","B"]},"voiceTurns":{"used":5,"limit":5,"exceeded":true}}"""));
        var gateway = new VoiceGatewayClient(new BackendConfig(new Uri("https://api.test")), tokens, () => socket) { SnippetNames = ["地址"] };
        var messages = new List<ServerMessage>();
        var audio = new List<byte[]>();
        gateway.MessageReceived += messages.Add;
        gateway.AudioReceived += audio.Add;

        await gateway.ConnectAsync(default);
        await gateway.RunReceiveLoopAsync(default);
        await gateway.StartListeningAsync(default);

        // The https base URI becomes a wss URL under /voice/v1/.
        Assert.Equal("wss://api.test/voice/v1/", socket.Url!.ToString());
        Assert.Equal(["hello", "stt", "action"], messages.Select(m => m.Type));
        Assert.Equal("你好", messages[1].Text);
        Assert.Equal(["A", "B"], messages[2].Action!.Options!);
        Assert.True(messages[2].VoiceTurns!.Exceeded);
        Assert.Equal([1, 2, 3], Assert.Single(audio));
        Assert.Equal("t2", tokens.Current!.Token);
        // The first text sent carries the gateway's snippet names. The second is the listen start,
        // tagged with the session id taken from hello.
        Assert.Equal("地址", JsonDocument.Parse(socket.Sent[0]).RootElement.GetProperty("snippetNames")[0].GetString());
        var listen = JsonDocument.Parse(socket.Sent[1]).RootElement;
        Assert.Equal(("listen", "start", "s1"), (listen.GetProperty("type").GetString(), listen.GetProperty("state").GetString(), listen.GetProperty("sessionId").GetString()));
    }
}
