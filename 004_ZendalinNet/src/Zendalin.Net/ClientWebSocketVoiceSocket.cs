/*
 * Wraps a WebSocket so callers send whole text or binary messages and get each inbound message
 * back as one typed frame. Sends and receives each take their own one-slot semaphore, so one send
 * and one receive can run at once, but never two of the same kind. The receive lock also guards
 * the shared 64 KiB read buffer. A message that fits in one read becomes a frame straight from
 * that buffer, while a fragmented one is gathered in a MemoryStream until its last fragment
 * arrives. Only a socket made by the public constructor can connect. Disposal sets a flag once,
 * and that flag is checked both before and after each lock wait.
 */
using System.Net.WebSockets;
using System.Text;
using Zendalin.Core;
using Zendalin.Core.Pro;

namespace Zendalin.Net;

/// <summary>
/// Adapter keeping every WebSocket API in this class: protocol reassembly,
/// close semantics and Dispose. Callers see typed frames only.
/// Backpressure: a bounded default receive buffer is reused every iteration;
/// inbound messages above <see cref="MaxReceiveMessageBytes"/> are rejected
/// before delivery; sends are single-flight.
/// </summary>
public sealed class ClientWebSocketVoiceSocket : IVoiceSocket
{
  const int ReceiveBufferBytes = 64 * 1024;
  /// <summary>
  /// Limit on the gathered size of a fragmented message: 16 full 64 KiB reads reach exactly 1 MiB
  /// and pass, and any further byte faults the socket.
  /// </summary>
  const int MaxReceiveMessageBytes = 1024 * 1024;

  readonly WebSocket _socket;
  // One recv + one send race independently on .NET ClientWebSocket;
  // single-flight each direction while Receive keeps draining concurrently.
  readonly byte[] _receiveBuffer = new byte[ReceiveBufferBytes];
  readonly SemaphoreSlim _receiveLock = new(1, 1);
  readonly SemaphoreSlim _sendLock = new(1, 1);
  /// <summary>
  /// Stays 0 while the object is live and becomes 1 once disposed, changed only by the Interlocked
  /// call in Dispose.
  /// </summary>
  int _disposed;

  public ClientWebSocketVoiceSocket() : this(new ClientWebSocket()) {}

  /// <summary>
  /// Lets another WebSocket be injected; such a socket can send and receive but cannot connect.
  /// </summary>
  internal ClientWebSocketVoiceSocket(WebSocket socket)
  {
    _socket = socket;
  }

  public async Task ConnectAsync(Uri url, string bearerToken, DeviceIdentity device, CancellationToken ct)
  {
    ThrowIfDisposed();
    // The request headers can only be set through ClientWebSocket options.
    if (_socket is not ClientWebSocket client)
    {
      throw new InvalidOperationException("Injected transport cannot connect");
    }
    client.Options.SetRequestHeader("Authorization", "Bearer " + bearerToken);
    client.Options.SetRequestHeader("X-Zendalin-Device", device.Id);
    client.Options.SetRequestHeader(
      "X-Zendalin-Device-Name",
      DeviceHeaders.EncodedName(device.Name));
    client.Options.SetRequestHeader("X-Zendalin-Locale", Zendalin.Core.I18n.L.LanguageTag);
    await client.ConnectAsync(url, ct).ConfigureAwait(false);
  }

  public Task SendTextAsync(string text, CancellationToken ct)
    => SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, ct);

  public Task SendBinaryAsync(byte[] payload, CancellationToken ct)
    => SendAsync(payload, WebSocketMessageType.Binary, ct);

  async Task SendAsync(byte[] bytes, WebSocketMessageType type, CancellationToken ct)
  {
    ThrowIfDisposed();
    await _sendLock.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      // Checked again after the wait, because Dispose may have run while this send was queued.
      ThrowIfDisposed();
      await _socket.SendAsync(new ArraySegment<byte>(bytes), type, endOfMessage: true, ct).ConfigureAwait(false);
    }
    finally
    {
      _sendLock.Release();
    }
  }

  public async Task<VoiceSocketFrame?> ReceiveAsync(CancellationToken ct)
  {
    ThrowIfDisposed();
    await _receiveLock.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      ThrowIfDisposed();
      WebSocketReceiveResult first = await _socket
        .ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), ct)
        .ConfigureAwait(false);
      if (first.MessageType == WebSocketMessageType.Close)
      {
        // Null tells the caller the peer closed the connection.
        return null;
      }
      // ToFrame copies the bytes out before the lock is released, so the next receive can reuse
      // the buffer.
      if (first.EndOfMessage)
      {
        return ToFrame(first.MessageType, _receiveBuffer.AsSpan(0, first.Count));
      }

      using MemoryStream complete = new();
      WebSocketReceiveResult current = first;
      while (true)
      {
        if (current.MessageType == WebSocketMessageType.Close)
        {
          return null;
        }
        // Every fragment must keep the first fragment's type, and the size limit is checked before
        // any bytes are copied.
        if (current.MessageType != first.MessageType
            || complete.Length + current.Count > MaxReceiveMessageBytes)
        {
          // A misbehaving peer must not grow memory without bound.
          throw new WebSocketException(WebSocketError.Faulted);
        }
        // The first pass writes the first fragment, since current starts as first.
        complete.Write(_receiveBuffer, 0, current.Count);
        if (current.EndOfMessage)
        {
          // GetBuffer exposes the stream's own array, which may be longer than the data, so the
          // span is cut at Length.
          return ToFrame(first.MessageType, complete.GetBuffer().AsSpan(0, (int)complete.Length));
        }
        current = await _socket.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), ct).ConfigureAwait(false);
      }
    }
    finally
    {
      _receiveLock.Release();
    }
  }

  static VoiceSocketFrame ToFrame(WebSocketMessageType type, ReadOnlySpan<byte> payload)
  {
    return type == WebSocketMessageType.Text
      ? new VoiceSocketFrame(IsText: true, Text: Encoding.UTF8.GetString(payload), Binary: null)
      : new VoiceSocketFrame(IsText: false, Text: null, Binary: payload.ToArray());
  }

  void ThrowIfDisposed()
  {
    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
  }

  public void Dispose()
  {
    // Only the first caller sees 0, so the socket is disposed once even when threads race.
    if (Interlocked.Exchange(ref _disposed, 1) != 0)
    {
      return;
    }
    _socket.Dispose();
  }
}
