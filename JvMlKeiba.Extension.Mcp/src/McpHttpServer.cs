/*
 * Serves HTTP/1.1 on a loopback TCP port, parsing each request by hand and passing the UTF-8 body
 * of every accepted POST to the handler given to Start. A string reply becomes a 200 JSON body and
 * a null reply becomes a 202. Start binds the listener and launches the accept loop. Each accepted
 * connection gets its own Serve task, which reads and responds in a loop until the client closes,
 * asks for close, or sends a request that cannot be read. Dispose cancels the shared token and
 * stops the listener, which ends the accept loop. Because connections run in parallel, the handler
 * may be invoked concurrently.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JvMlKeiba.Extension.Mcp;

/// <summary>
/// MCP の Streamable HTTP トランスポート。
/// 窓口（<c>POST /mcp</c>）が 1 つだけのサーバーとして実装している。
///
/// 仕様の制約として Origin を検証する（DNS リバインディング対策）。待受けの
/// アドレスは 127.0.0.1 だけに閉じているが、ブラウザは「別のサイトから同じ
/// マシンのポートへ投げる」ことができるので、Origin が付いていてローカル発でなければ
/// 拒否する。ほかのオプションは入れていない:
/// ストリーム返却（レスポンスは常に Content-Length を付けて一括で返す）、
/// GET/DELETE（受けたら 405。サーバーから送る要求は持たない）。
/// </summary>
public sealed class McpHttpServer : IDisposable
{
    /// <summary>窓口の path。</summary>
    public const string Path = "/mcp";

    /// <summary>
    /// Reading stops with no response once more than this many bytes arrive without the blank line
    /// that ends the header block.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;
    /// <summary>
    /// A declared Content-Length above 1 MiB (1,048,576 bytes) is refused by closing the connection
    /// before the body is read, not with a status code.
    /// </summary>
    private const int MaxBodyBytes = 1024 * 1024;

    private readonly TcpListener _listener;
    /// <summary>
    /// Shared by the accept loop and every connection loop, and checked only between accepts and
    /// between requests.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<string, string?> _handle;
    private readonly Action<string>? _log;

    public int Port { get; }

    private McpHttpServer(int port, Func<string, string?> handle, Action<string>? log)
    {
        Port = port;
        _handle = handle;
        _log = log;
        // ループバックだけで待つ。LAN や外からにはつなげない。
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>指定ポートで待ち受ける。既に使われていれば例外が出る。</summary>
    public static McpHttpServer Start(int port, Func<string, string?> handle, Action<string>? log)
    {
        var server = new McpHttpServer(port, handle, log);
        // Binding happens here, so a port already in use surfaces as an exception from Start
        // rather than inside the background loop.
        server._listener.Start();
        // The accept loop runs unobserved in the background, and Start returns as soon as the
        // socket is listening.
        _ = Task.Run(server.AcceptLoop);
        return server;
    }

    public void Dispose()
    {
        // Cancel first so the loop sees the stop, then stop the listener so the pending accept
        // throws one of the exceptions the accept loop treats as shutdown.
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            { return; }
            // Each connection runs on its own task, so an idle keep-alive client never blocks new
            // accepts.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                // 接続は使い回す（keep-alive）。agent は同じ窓口に何度も話しかける。
                while (!_stop.IsCancellationRequested)
                {
                    // Null means the peer closed, the header was too long or malformed, or the
                    // body was too large or cut short; in every case the connection closes without
                    // a reply.
                    var request = await ReadRequest(stream);
                    if (request is null) { return; }
                    // Keep-alive is the default: only an explicit Connection: close, in any case,
                    // ends the loop after the response, so a missing header keeps the connection
                    // open.
                    var keepAlive = !string.Equals(request.Header("connection"), "close",
                        StringComparison.OrdinalIgnoreCase);
                    await Respond(stream, request, keepAlive);
                    if (!keepAlive) { return; }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
            { /* 相手が閉じた */ }
        }
    }

    private async Task Respond(NetworkStream stream, Request request, bool keepAlive)
    {
        // DNS リバインディング対策: 仕様どおり Origin を検証する。
        var origin = request.Header("origin");
        // A request without Origin, typical of non-browser clients, passes. A request with any
        // non-loopback origin gets 403 before the path or method is checked.
        if (origin is not null && !IsLocalOrigin(origin))
        {
            await Write(stream, 403, null, keepAlive);
            return;
        }

        // The query string is ignored, so /mcp?x=1 matches, but the comparison is case-sensitive,
        // so /MCP gets 404.
        if (request.Target.Split('?')[0] != Path)
        {
            await Write(stream, 404, null, keepAlive);
            return;
        }

        // Every method other than POST gets 405 with an Allow header. Method was upper-cased when
        // parsed, so a lower-case post counts as POST.
        switch (request.Method)
        {
            case "GET" or "DELETE":
                // SSE の履歴再生・セッション終了は持たない。
                await Write(stream, 405, null, keepAlive, "Allow: POST\r\n");
                return;
            case not "POST":
                await Write(stream, 405, null, keepAlive, "Allow: POST\r\n");
                return;
        }

        string? reply;
        try
        {
            // An empty body, as with no Content-Length, reaches the handler as an empty string.
            reply = _handle(Encoding.UTF8.GetString(request.Body));
        }
        catch (Exception ex)
        {
            // Any handler exception is logged and answered with 500, and a keep-alive connection
            // stays open for the next request.
            _log?.Invoke($"MCP: {ex.Message}");
            await Write(stream, 500, null, keepAlive);
            return;
        }

        // 通知（返答の要らないメッセージ）には 202 + 本文なし。
        if (reply is null)
        {
            await Write(stream, 202, null, keepAlive);
        }
        else
        {
            await Write(stream, 200, reply, keepAlive);
        }
    }

    /// <summary>
    /// Origins that are not absolute URIs, such as the literal null, fail TryCreate and are
    /// refused; loopback addresses and the host localhost are accepted.
    /// </summary>
    private static bool IsLocalOrigin(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out var uri)
           && (uri.IsLoopback || uri.Host == "localhost");

    private static async Task Write(NetworkStream stream, int status, string? json, bool keepAlive,
        string extraHeaders = "")
    {
        var body = json is null ? [] : Encoding.UTF8.GetBytes(json);
        // Any status not listed falls back to Internal Server Error, which is also the phrase for
        // 500.
        var reason = status switch
        {
            200 => "OK",
            202 => "Accepted",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            413 => "Payload Too Large",
            _ => "Internal Server Error"
        };

        var head = new StringBuilder();
        head.Append(FormattableString.Invariant($"HTTP/1.1 {status} {reason}\r\n"));
        // Bodyless responses still carry Content-Length: 0, which lets keep-alive clients find
        // where each response ends.
        if (json is not null)
        {
            head.Append("Content-Type: application/json; charset=utf-8\r\n");
        }
        head.Append(FormattableString.Invariant($"Content-Length: {body.Length}\r\n"));
        head.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
        // Extra headers are appended verbatim and must each end in CRLF, as the Allow header for
        // 405 does.
        head.Append(extraHeaders);
        head.Append("\r\n");
        var headBytes = Encoding.ASCII.GetBytes(head.ToString());
        await stream.WriteAsync(headBytes);
        if (body.Length > 0)
        {
            await stream.WriteAsync(body);
        }
        await stream.FlushAsync();
    }

    private sealed class Request
    {
        public string Method = "";
        public string Target = "";
        /// <summary>
        /// ReadRequest stores keys lower-cased, so Header lookups must use lower-case names, and a
        /// repeated header keeps only its last value.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new();
        public byte[] Body = [];

        public string? Header(string name)
            => Headers.TryGetValue(name, out var value) ? value : null;
    }

    private static async Task<Request?> ReadRequest(NetworkStream stream)
    {
        // ヘッダ終端（\r\n\r\n）までを 1 バイトずつ読む。ヘッダは短い。
        var buffer = new List<byte>();
        // Reading one byte at a time consumes nothing past the blank line, so the body and any
        // following request stay in the stream for the exact-length read below.
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) { return null; }
            buffer.Add(one[0]);
            var count = buffer.Count;
            if (count >= 4 && buffer[count - 4] == '\r' && buffer[count - 3] == '\n'
                && buffer[count - 2] == '\r' && buffer[count - 1] == '\n')
            {
                break;
            }
            if (count > MaxHeaderBytes) { return null; }
        }

        // The trailing blank line yields empty entries, which have no colon and are skipped by the
        // header loop.
        var lines = Encoding.ASCII.GetString(buffer.ToArray()).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        // A request line needs at least a method and a target; the HTTP version, if present, is
        // ignored.
        if (requestLine.Length < 2) { return null; }

        var request = new Request { Method = requestLine[0].ToUpperInvariant(), Target = requestLine[1] };
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                request.Headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
            }
        }

        // NumberStyles.None accepts plain digits only, so a missing, signed, non-numeric or
        // int-overflowing Content-Length becomes 0 and the body is treated as empty.
        var length = int.TryParse(request.Header("content-length"), NumberStyles.None,
            CultureInfo.InvariantCulture, out var n) ? n : 0;
        if (length > MaxBodyBytes) { return null; }

        request.Body = new byte[length];
        var read = 0;
        while (read < length)
        {
            // One read may return fewer bytes than asked for, so the loop runs until the declared
            // length is filled; a zero read means the peer closed mid-body and the request is
            // dropped.
            var n2 = await stream.ReadAsync(request.Body.AsMemory(read, length - read));
            if (n2 == 0) { return null; }
            read += n2;
        }
        return request;
    }
}
