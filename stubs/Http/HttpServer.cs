// Stand-in HTTP server and proxy for the hosts of the scheduler: a small HTTP/1.1 server on raw
// sockets that serves the control panel and central server ports directly, and on the proxy port
// takes absolute-form requests (http) and CONNECT (https, TLS terminated here with a certificate
// from Certificates.cs), then hands each request to the stand-in of the host it names.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace HttpStandIn;

sealed class Request
{
    public string Method, Url, Host, Path, Query, Site;
    public int Port;
    /// <summary>Whether the request came through the proxy (absolute-form or inside a CONNECT tunnel).</summary>
    public bool Proxied;
    public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Args = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = Array.Empty<byte>();

    public string Text => Encoding.UTF8.GetString(Body);
    public string Arg(string name) => Args.TryGetValue(name, out var v) ? v : null;
    public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : "";

    /// <summary>Name/value pairs of a query string or a form body, decoded.</summary>
    public static Dictionary<string, string> ParsePairs(string text)
    {
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (text ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
            pairs[Decode(eq < 0 ? part : part[..eq])] = eq < 0 ? "" : Decode(part[(eq + 1)..]);
        }
        return pairs;
    }
}

sealed class Response
{
    public int Status = 200;
    public string ContentType = "application/json; charset=utf-8", Action = "_unknown";
    public byte[] Body = Array.Empty<byte>();
    /// <summary>What the request record keeps as body instead of the raw bytes (e.g. for uploads).</summary>
    public string KeepBody;

    public static Response Of(string action, int status, string contentType, string body) =>
        new() { Action = action, Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(body) };
    public static Response Json(string action, int status, object value) =>
        Of(action, status, "application/json; charset=utf-8", System.Text.Json.JsonSerializer.Serialize(value, Plain));
    public static readonly System.Text.Json.JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

/// <summary>Buffered reading of lines and bytes from a socket or TLS stream.</summary>
sealed class Reader
{
    readonly Stream stream;
    readonly byte[] buffer = new byte[65536];
    int pos, len;
    public Reader(Stream s) => stream = s;

    async Task<bool> Fill()
    {
        if (pos < len) return true;
        pos = 0;
        len = await stream.ReadAsync(buffer);
        return len > 0;
    }

    /// <summary>One line without its CR LF, Latin-1 decoded (bytes kept one to one); null at the end.</summary>
    public async Task<string> ReadLine()
    {
        var line = new List<byte>();
        while (await Fill())
        {
            int nl = Array.IndexOf(buffer, (byte)'\n', pos, len - pos);
            int end = nl < 0 ? len : nl;
            line.AddRange(new ArraySegment<byte>(buffer, pos, end - pos));
            pos = nl < 0 ? len : nl + 1;
            if (nl >= 0)
            {
                if (line.Count > 0 && line[^1] == '\r') line.RemoveAt(line.Count - 1);
                return Encoding.Latin1.GetString(line.ToArray());
            }
        }
        return line.Count > 0 ? Encoding.Latin1.GetString(line.ToArray()) : null;
    }

    public async Task<byte[]> ReadBytes(long count)
    {
        var data = new MemoryStream();
        while (data.Length < count && await Fill())
        {
            int n = (int)Math.Min(count - data.Length, len - pos);
            data.Write(buffer, pos, n);
            pos += n;
        }
        if (data.Length < count) throw new EndOfStreamException();
        return data.ToArray();
    }
}

static class HttpServer
{
    static readonly HashSet<string> FixedApiHosts = new(StringComparer.OrdinalIgnoreCase)
        { "portal.example", "partner.portal.example", "api.central.example" };

    /// <summary>Binds 127.0.0.1:port now and returns the accept loop; each connection runs on its own.</summary>
    public static Task Listen(int port, Func<Stream, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                        try { await serve(client.GetStream()); }
                        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or System.Security.Authentication.AuthenticationException) { }
                        catch (Exception e) { Console.Error.WriteLine("connection failed: " + e); }
                });
            }
        });
    }

    /// <summary>
    /// Which stand-in answers a host: "api" (control panel, central server, data manager and the fixed
    /// portal hosts), "vcount", "telegram", or null for a host this program does not serve. Requests to
    /// 127.0.0.1 are kept under their port; the others under the host name.
    /// </summary>
    static (string kind, string site) Site(string host, int port)
    {
        if (host is "127.0.0.1" or "localhost")
            return port == Program.ControlPanelPort || port == Program.CentralPort || port == Program.ProxyPort
                ? ("api", port.ToString()) : (null, host + "_" + port);
        host = host.ToLowerInvariant();
        if (FixedApiHosts.Contains(host)) return ("api", host);
        if (host == "cloud.v-count.com") return ("vcount", host);
        if (host == "api.telegram.org") return ("telegram", host);
        return (null, host);
    }

    /// <summary>
    /// Serves HTTP/1.1 requests on one connection until it closes. host and port name the server the
    /// connection reached (the listener, or the CONNECT target inside a tunnel).
    /// </summary>
    public static async Task Serve(Stream stream, string host, int port, bool tls = false)
    {
        var reader = new Reader(stream);
        while (true)
        {
            string line = await reader.ReadLine();
            if (line == null) return;
            if (line.Length == 0) continue;
            var parts = line.Split(' ');
            if (parts.Length < 3) { await Write(stream, Response.Of("_bad", 400, "text/plain", "bad request line"), true); return; }
            var q = new Request { Method = parts[0].ToUpperInvariant(), Host = host, Port = port, Proxied = tls };
            for (string h; !string.IsNullOrEmpty(h = await reader.ReadLine());)
            {
                int colon = h.IndexOf(':');
                if (colon > 0) q.Headers[h[..colon].Trim()] = h[(colon + 1)..].Trim();
            }

            if (q.Method == "CONNECT" && !tls)
            {
                var target = parts[1].Split(':');
                int targetPort = target.Length > 1 ? int.Parse(target[1]) : 443;
                if (Site(target[0], targetPort).kind == null)
                {
                    await Write(stream, Response.Of("CONNECT", 502, "text/plain", "the stand-in does not serve " + parts[1]), true);
                    return;
                }
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificates.For(target[0]) });
                await Serve(ssl, target[0], targetPort, true);
                return;
            }

            string scheme = tls ? "https" : "http";
            string path = parts[1];
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(path);
                (scheme, q.Host, q.Port, path, q.Proxied) = (uri.Scheme, uri.Host, uri.Port, uri.PathAndQuery, true);
            }
            q.Url = $"{scheme}://{q.Host}:{q.Port}{path}";
            int qm = path.IndexOf('?');
            q.Query = qm < 0 ? "" : Uri.UnescapeDataString(path[(qm + 1)..]);
            q.Args = Request.ParsePairs(qm < 0 ? "" : path[(qm + 1)..]);
            q.Path = "/" + string.Join('/', (qm < 0 ? path : path[..qm]).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));

            if (q.Header("Expect").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            if (q.Header("Transfer-Encoding").Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                var body = new MemoryStream();
                for (long size; (size = Convert.ToInt64((await reader.ReadLine()).Split(';')[0].Trim(), 16)) > 0;)
                {
                    body.Write(await reader.ReadBytes(size));
                    await reader.ReadLine();
                }
                while (!string.IsNullOrEmpty(await reader.ReadLine())) { }
                q.Body = body.ToArray();
            }
            else if (long.TryParse(q.Header("Content-Length"), out long length) && length > 0)
                q.Body = await reader.ReadBytes(length);

            var response = Dispatch(q);
            bool close = q.Header("Connection").Equals("close", StringComparison.OrdinalIgnoreCase)
                || q.Header("Proxy-Connection").Equals("close", StringComparison.OrdinalIgnoreCase) || parts[2] == "HTTP/1.0";
            await Write(stream, response, q.Method != "HEAD", close);
            if (close) return;
        }
    }

    static Response Dispatch(Request q)
    {
        var (kind, site) = Site(q.Host, q.Port);
        q.Site = site;
        Response r;
        try
        {
            r = kind switch
            {
                "api" => ControlPanel.Handle(q),
                "vcount" => VCount.Handle(q),
                "telegram" => Telegram.Handle(q),
                _ => Response.Of("_unknown", 502, "text/plain", "the stand-in does not serve " + q.Host + ":" + q.Port),
            };
        }
        catch (Exception e)
        {
            r = Response.Json("_error", 500, new { IsSuccessful = false, ErrorMessage = "stand-in error: " + e.Message });
        }
        try { Recorder.SaveRequest(q, r); }
        catch (Exception e) { Console.Error.WriteLine("could not record " + q.Url + ": " + e.Message); }
        return r;
    }

    static readonly Dictionary<int, string> Reasons = new()
        { [200] = "OK", [400] = "Bad Request", [401] = "Unauthorized", [403] = "Forbidden", [404] = "Not Found", [500] = "Internal Server Error", [502] = "Bad Gateway" };

    static async Task Write(Stream stream, Response r, bool withBody, bool close = true)
    {
        string head = $"HTTP/1.1 {r.Status} {Reasons.GetValueOrDefault(r.Status, "Status")}\r\nContent-Type: {r.ContentType}\r\n" +
                      $"Content-Length: {r.Body.Length}\r\nDate: {DateTime.UtcNow:R}\r\nConnection: {(close ? "close" : "keep-alive")}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (withBody) await stream.WriteAsync(r.Body);
        await stream.FlushAsync();
    }
}
