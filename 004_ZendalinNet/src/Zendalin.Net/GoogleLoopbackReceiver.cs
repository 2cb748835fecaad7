using System.Net;
using System.Net.Sockets;
using System.Text;
using Zendalin.Core.Auth;

namespace Zendalin.Net;

public sealed class GoogleLoopbackReceiver : IDisposable
{
    /// <summary>
    /// Per-connection limit for reading the head and writing the reply, on top of the overall wait
    /// timeout.
    /// </summary>
    public static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(5);
    public const int MaxHeadBytes = 16 * 1024;
    const string DoneCn = "已完成，可以回到 Zendalin 了。";
    const string DoneEn = "Done. You can return to Zendalin.";

    readonly TcpListener listener;
    /// <summary>
    /// disposed and delivered are 0/1 flags switched with Interlocked, so Dispose and the delivery
    /// each take effect once across concurrent handlers.
    /// </summary>
    int disposed;
    int delivered;
    public int Port { get; }

    private GoogleLoopbackReceiver(TcpListener listener, int port)
    {
        this.listener = listener;
        Port = port;
    }

    public static GoogleLoopbackReceiver Start()
    {
        // Attempts 0 to 3 keep a port only if it is in range; attempt 4 keeps whatever port it
        // got, so there are at most five binds.
        for (int attempt = 0; ; attempt++)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            if ((port >= GoogleSignInRules.MinLoopbackPort && port <= GoogleSignInRules.MaxLoopbackPort) || attempt >= 4)
                return new GoogleLoopbackReceiver(l, port);
            l.Stop();
        }
    }

    /// <summary>
    /// Returns the query of the delivered callback, or null if the timeout or ct fires first.
    /// </summary>
    public async Task<string> WaitAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        // Asynchronous continuations keep TrySetResult inside a handler from running this method's
        // finally block, which awaits that same handler, inline.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var acceptLoop = AcceptLoopAsync(tcs, linked.Token);
        try
        {
            try { return await tcs.Task.WaitAsync(linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return null; }
        }
        finally
        {
            // Stopping the listener fails the pending accept, and cancelling ends open handlers.
            // Awaiting the loop then waits for every handler, so none outlives this call.
            Dispose();
            await linked.CancelAsync().ConfigureAwait(false);
            await acceptLoop.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        try { listener.Stop(); }
        catch (SocketException) { }
    }

    async Task AcceptLoopAsync(TaskCompletionSource<string> tcs, CancellationToken ct)
    {
        var handlers = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                // Cancellation or a stopped listener surfaces here as one of these exceptions and
                // ends the loop quietly.
                try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException or InvalidOperationException)
                { return; }
                // Handlers run concurrently and are only collected, so the finally block can wait
                // for all of them.
                handlers.Add(HandleAsync(client, tcs, ct));
            }
        }
        finally
        {
            await Task.WhenAll(handlers).ConfigureAwait(false);
        }
    }

    async Task HandleAsync(TcpClient client, TaskCompletionSource<string> tcs, CancellationToken ct)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectionTimeout);
        try
        {
            var stream = client.GetStream();
            string head = await ReadHeadAsync(stream, timeout.Token).ConfigureAwait(false);
            if (head == null)
                return;
            if (!TryParseRequest(head, out string method, out string path, out string query))
            {
                await WriteAsync(stream, HttpStatusCode.BadRequest, "Bad Request", "", timeout.Token).ConfigureAwait(false);
                return;
            }
            // && binds tighter than ||, so this rejects a non-GET, any other path, or a second
            // matching request. CompareExchange runs only when the first two checks pass, so bad
            // requests never use up the single delivery.
            if (method != "GET" || path != "/google" && path != "/google/" || Interlocked.CompareExchange(ref delivered, 1, 0) != 0)
            {
                await WriteAsync(stream, HttpStatusCode.NotFound, "Not Found", "", timeout.Token).ConfigureAwait(false);
                return;
            }
            // Once this request has claimed delivery, the listener is stopped so no further
            // connections arrive.
            Dispose();
            // The result only chooses the page text; the query is delivered whether or not either
            // intent parses it as a ticket.
            bool ok = GoogleSignInRules.ParseCallback(query, GoogleIntent.Login).Kind == GoogleCallbackKind.Ticket
                   || GoogleSignInRules.ParseCallback(query, GoogleIntent.Bind).Kind == GoogleCallbackKind.Ticket;
            // The result is set in finally, so the query is delivered even when writing the reply
            // fails.
            try { await WriteAsync(stream, HttpStatusCode.OK, "OK", Page(ok), timeout.Token).ConfigureAwait(false); }
            finally { tcs.TrySetResult(query); }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
    }

    static async Task<string> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[MaxHeadBytes];
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
                return null;
            // The search restarts up to 3 bytes before the new data so a split terminator is
            // found, e.g. read=10 ending in CR LF CR and the next chunk starting with LF gives
            // from=7.
            int from = Math.Max(0, read - 3);
            read += n;
            if (HasHeadEnd(buffer.AsSpan(from, read - from)))
                return Encoding.Latin1.GetString(buffer, 0, read);
        }
        // A head that fills 16 KiB without a terminator is dropped, and the connection closes with
        // no reply.
        return null;
    }

    static bool HasHeadEnd(ReadOnlySpan<byte> block) =>
        block.IndexOf("\r\n\r\n"u8) >= 0 || block.IndexOf("\n\n"u8) >= 0;

    internal static bool TryParseRequest(string head, out string method, out string path, out string query)
    {
        method = path = query = "";
        // "GET /google?code=x HTTP/1.1" gives method GET, path /google and query code=x; any extra
        // space makes the part count differ from three and fails.
        int eol = head.IndexOfAny(['\r', '\n']);
        string[] parts = (eol < 0 ? head : head[..eol]).Split(' ');
        if (parts.Length != 3 || parts[0].Length == 0 || !parts[1].StartsWith('/') || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return false;
        method = parts[0];
        string target = parts[1];
        int q = target.IndexOf('?');
        path = q < 0 ? target : target[..q];
        query = q < 0 ? "" : target[(q + 1)..];
        return true;
    }

    static async Task WriteAsync(NetworkStream stream, HttpStatusCode status, string reason, string body, CancellationToken ct)
    {
        byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
        // Content-Length counts UTF-8 bytes, not characters, because the body contains Chinese
        // text.
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {(int)status} {reason}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct).ConfigureAwait(false);
        if (bodyBytes.Length > 0)
            await stream.WriteAsync(bodyBytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    static string Page(bool ok)
    {
        // Without a ticket, the page drops the "done" wording but still tells the user to return.
        string cn = ok ? DoneCn : "可以回到 Zendalin 了。";
        string en = ok ? DoneEn : "You can return to Zendalin.";
        return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Zendalin</title>" +
               "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
               "font-family:system-ui,-apple-system,\"Segoe UI\",sans-serif;background:#fff;color:#111}main{text-align:center;padding:24px}" +
               "h1{font-size:20px;font-weight:600;margin:0 0 8px}p{margin:0;color:#888;font-size:14px}" +
               "@media (prefers-color-scheme:dark){body{background:#111;color:#eee}}</style></head>" +
               $"<body><main><h1>{cn}</h1><p>{en}</p></main></body></html>";
    }
}
