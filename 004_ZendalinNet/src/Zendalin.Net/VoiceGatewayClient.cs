/*
 * Keeps one voice WebSocket connection at a time to the backend gateway, opened with sockets from
 * a caller-supplied factory. ConnectAsync reads the stored session, puts a fresh socket in place
 * under the lock, connects it with the session token and device identity, and then sends Hello.
 * RunReceiveLoopAsync reads frames from that socket, raises audio and message events, and passes
 * each parsed text frame to session renewal. ConnectAsync and Close share a generation counter, so
 * a newer call voids an older connect that is still in flight. Every send goes to whatever socket
 * is current, so a ConnectAsync must have installed one first.
 */
using System.Net.WebSockets;
using Zendalin.Core;
using Zendalin.Core.Pro;
using Zendalin.Core.Voice;

namespace Zendalin.Net;

/// <summary>连语音 WebSocket 网关（/voice/v1/）。连接时带会话 token 和设备身份，连上后发 Hello（片段名 + 环境上下文）。</summary>
public sealed class VoiceGatewayClient
{
    private readonly BackendConfig _config;
    private readonly ISessionTokenStore _tokens;
    /// <summary>WebSocket 工厂——每次连接新建一个 socket。</summary>
    private readonly Func<IVoiceSocket> _socketFactory;
    private readonly DeviceIdentity _device;
    /// <summary>
    /// Incremented under _gate by every ConnectAsync and Close; after each await, a connect
    /// compares it with the value it took to learn whether it was superseded.
    /// </summary>
    private long _generation;
    private IVoiceSocket? _socket;
    /// <summary>
    /// The session token the current socket was opened with; it is cleared together with _socket.
    /// </summary>
    private string? _socketToken;
    private string? _sessionId;
    private string? _expectedAccountKey;
    private object? _environmentContext;
    private readonly Lock _gate = new();
    private IReadOnlyList<string> _snippetNames = Array.Empty<string>();
    /// <summary>这条连接上收到的会话 ID。</summary>
    public string? SessionId { get => _sessionId; private set => _sessionId = value; }

    /// <summary>下行 JSON 消息（已解析）。</summary>
    public event Action<ServerMessage>? MessageReceived;
    /// <summary>下行音频帧（二进制）——在读循环线程上触发，订阅者不应在这里阻塞。</summary>
    public event Action<byte[]>? AudioReceived;

    public VoiceGatewayClient(BackendConfig config, ISessionTokenStore tokens, Func<IVoiceSocket> socketFactory, DeviceIdentity? device = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(socketFactory);
        _config = config;
        _tokens = tokens;
        _socketFactory = socketFactory;
        _device = device ?? DeviceIdentity.Ephemeral();
    }

    /// <summary>由 BaseUrl 推出语音网关地址：https 换成 wss、其余换成 ws，路径换成 /voice/v1/，默认端口不写出。</summary>
    public static Uri WebSocketUrl(BackendConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var ub = new UriBuilder(config.BaseUrl)
        {
            Scheme = config.BaseUrl.Scheme == "https" ? "wss" : "ws",
            Path = "/voice/v1/",
        };
        if (ub.Uri.IsDefaultPort) ub.Port = -1;
        return ub.Uri;
    }

    /// <summary>设了则只在存储的会话属于这个账号时才连接，否则取消连接。</summary>
    public string? ExpectedAccountKey { get => _expectedAccountKey; set => _expectedAccountKey = value; }

    /// <summary>随 Hello 发送的片段名。</summary>
    public IReadOnlyList<string> SnippetNames { get => _snippetNames; set => _snippetNames = value; }

    /// <summary>随 Hello 发送的环境上下文。</summary>
    public object? EnvironmentContext { get => _environmentContext; set => _environmentContext = value; }

    /// <summary>连接并发 Hello。新连接会替换并释放旧连接；被更新的 Connect/Close 作废时以取消结束。</summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        var stored = _tokens.Get() ?? throw new InvalidOperationException("未登录，无法连接语音网关");
        var expected = ExpectedAccountKey;
        // An account mismatch is reported as cancellation rather than an error, and it happens
        // before any socket is created.
        if (expected != null && AccountKey.Of(stored) != expected) throw new OperationCanceledException();
        var socket = _socketFactory();
        long generation;
        IVoiceSocket? previous;
        lock (_gate)
        {
            generation = ++_generation; // 占世代，旧的连接操作会发现已被作废
            previous = _socket;
            _socket = socket;
            _socketToken = stored.Token;   // 这个 socket 归属的会话 token
            SessionId = null;
        }
        try { previous?.Dispose(); } catch { } // 锁外释放旧 socket
        try
        {
            await socket.ConnectAsync(WebSocketUrl(_config), stored.Token, _device, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            lock (_gate) if (generation != _generation) throw new OperationCanceledException(); // 被更新的 Close/Connect 作废：不再发 Hello。
            await socket.SendTextAsync(VoiceMessages.Hello(SnippetNames, EnvironmentContext), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Even after Hello is sent, a superseded connect throws, so the caller never treats it
            // as the live connection.
            lock (_gate) if (generation != _generation) throw new OperationCanceledException();
        }
        catch
        {
            // 失败时只拆自己这个 socket：已被更新的连接替换时不动新连接。
            bool stillOurs = false;
            // Example: connect A is replaced by connect B, so _socket is B; A's catch leaves B
            // alone, and A was already disposed as B's previous socket. After a Close, _socket is
            // null and Close has already disposed it.
            lock (_gate) { if (ReferenceEquals(_socket, socket)) { _socket = null; _socketToken = null; stillOurs = true; } }
            if (stillOurs) try { socket.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>读循环：收下行 JSON 消息和音频帧，直到取消、连接结束或 socket 被替换。事件在读循环线程上触发。</summary>
    public async Task RunReceiveLoopAsync(CancellationToken ct)
    {
        // Throws if no socket has been installed; this captured socket is the only one this loop
        // reads from.
        var socket = CurrentSocket();
        // Read outside the lock; renewal then uses this token and not whatever the store holds
        // later.
        var ownerToken = _socketToken; // 这个 socket 归属的会话 token，用于续期
        while (!ct.IsCancellationRequested)
        {
            var frame = await socket.ReceiveAsync(ct).ConfigureAwait(false);
            // A null frame means the connection ended; the loop also stops once _socket no longer
            // refers to the captured socket.
            if (frame == null || !ReferenceEquals(socket, _socket) || ct.IsCancellationRequested) break;
            if (!frame.IsText)
            {
                var audio = frame.Binary;
                // Null or empty binary frames are dropped silently.
                if (audio is { Length: > 0 }) AudioReceived?.Invoke(audio);
                continue;
            }
            var msg = VoiceMessages.Parse(frame.Text ?? "");
            // Text that does not parse is skipped without renewal or events.
            if (msg == null) continue;
            if (ownerToken != null && ReferenceEquals(socket, _socket))
            {
                // Only these three exception types are swallowed; any other exception ends the
                // loop.
                try { SessionRenewal.ApplyHello(_tokens, ownerToken, frame.Text ?? ""); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.Cryptography.CryptographicException) { } // 续期是尽力而为——IO、权限或加密失败不打断读循环。
            }
            var sid = msg.SessionId;
            // Only a non-empty ID overwrites the value, so a message without one keeps the
            // previous SessionId.
            if (sid is { Length: > 0 }) SessionId = sid;
            MessageReceived?.Invoke(msg);
        }
    }

    /// <summary>发环境消息——防抖是调用方的事。</summary>
    public Task RefreshEnvironmentAsync(object environment, CancellationToken ct) => CurrentSocket().SendTextAsync(VoiceMessages.Environment(environment), ct);

    /// <summary>请求换一组选项。</summary>
    public Task RedoOptionsAsync(CancellationToken ct) => CurrentSocket().SendTextAsync(VoiceMessages.RedoOptions(), ct);

    /// <summary>上行发一帧裸 Opus（编码器的事，这里只管搬运）。</summary>
    public Task SendAudioFrameAsync(byte[] barePacket, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(barePacket);
        return CurrentSocket().SendBinaryAsync(barePacket, ct);
    }

    /// <summary>
    /// These three send the latest SessionId, which ConnectAsync resets to null until a received
    /// message carries an ID.
    /// </summary>
    public Task StartListeningAsync(CancellationToken ct)
        => CurrentSocket().SendTextAsync(VoiceMessages.ListenStart(SessionId), ct);
    public Task StopListeningAsync(CancellationToken ct)
        => CurrentSocket().SendTextAsync(VoiceMessages.ListenStop(SessionId), ct);
    public Task AbortAsync(CancellationToken ct)
        => CurrentSocket().SendTextAsync(VoiceMessages.Abort(SessionId), ct);

    public void Close()
    {
        IVoiceSocket? socket;
        lock (_gate)
        {
            // The increment makes any ConnectAsync still awaiting throw OperationCanceledException
            // instead of sending Hello; its catch then finds _socket no longer its own and does
            // not dispose it a second time.
            _generation++;
            socket = _socket;
            _socket = null;
            _socketToken = null;
            SessionId = null;
        }
        try { socket?.Dispose(); } catch { }
    }

    /// <summary>
    /// Reads _socket without taking the lock; throws before the first connect and after Close.
    /// </summary>
    private IVoiceSocket CurrentSocket() => _socket ?? throw new InvalidOperationException("还没连接语音网关");
}

/// <summary>语音网关的 WebSocket 封装：ConnectAsync 带 bearer token 和设备身份连接；SendText 发文本帧；SendBinary 发二进制帧；ReceiveAsync 返回下一帧（文本或二进制）。</summary>
public interface IVoiceSocket : IDisposable
{
    Task ConnectAsync(Uri url, string bearerToken, DeviceIdentity device, CancellationToken ct);
    Task SendTextAsync(string text, CancellationToken ct);
    Task SendBinaryAsync(byte[] payload, CancellationToken ct);
    /// <summary>
    /// RunReceiveLoopAsync treats a null result as the end of the connection.
    /// </summary>
    Task<VoiceSocketFrame?> ReceiveAsync(CancellationToken ct);
}
