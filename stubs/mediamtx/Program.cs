// Stand-in for MediaMTX, the outside RTSP server that BelreTia's MediaServer launches. No registry
// serves MediaMTX here, so this small program does the part BelreTia uses: it reads the YAML that
// MediaServer.WriteConfig writes (rtspAddress, apiAddress, authInternalUsers), relays RTSP over
// interleaved TCP from one publisher per path to any number of readers, and lists the sessions on
// GET /v3/rtspsessions/list. Not MediaMTX's code; written from what BelreTia's callers need.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace MediaMtxStandIn;

internal sealed record User(string Name, string Pass, List<string> Ips, List<string> Actions);

/// <summary>One RTSP connection: a publisher, a reader, or neither yet.</summary>
internal sealed class Session(TcpClient tcp)
{
    public readonly string Id = Guid.NewGuid().ToString();
    public readonly DateTime Created = DateTime.UtcNow;
    public readonly TcpClient Tcp = tcp;
    public readonly Stream Stream = tcp.GetStream();
    public string RemoteAddr => Tcp.Client.RemoteEndPoint?.ToString() ?? "";
    public string? Path;
    public string State = "idle";
    public long BytesSent, BytesReceived;
    /// <summary>Track index → the interleaved RTP channel agreed in SETUP (RTCP is the next one).</summary>
    public readonly Dictionary<int, int> Channels = new();
    /// <summary>Outgoing data; a slow reader loses packets instead of holding up the publisher.</summary>
    public readonly Channel<byte[]> Out = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(2000) { FullMode = BoundedChannelFullMode.DropWrite });
}

/// <summary>A published path: its SDP and its publisher.</summary>
internal sealed class Published(Session publisher, string sdp)
{
    public readonly Session Publisher = publisher;
    public readonly string Sdp = sdp;
    public readonly List<string> Controls = ParseControls(sdp);

    private static List<string> ParseControls(string sdp) =>
        sdp.Split("\nm=").Skip(1).Select(m => m.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("a=control:"))?["a=control:".Length..] ?? "").ToList();

    /// <summary>The track a SETUP address names by its control attribute.</summary>
    public int Track(string url)
    {
        for (var i = 0; i < Controls.Count; i++)
            if (Controls[i].Length > 0 && (url.EndsWith("/" + Controls[i]) || url == Controls[i])) return i;
        return -1;
    }
}

internal static class Program
{
    private static readonly List<User> Users = new();
    private static readonly ConcurrentDictionary<string, Published> Paths = new();
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();

    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: mediamtx <config.yml>"); return 2; }
        string rtsp = ":8554", api = "127.0.0.1:9997";
        User? user = null;
        var inUsers = false;
        // Only top-level rtspAddress, apiAddress and the authInternalUsers entries are read, line
        // by line; MediaMTX parses the whole YAML file. Any path limits given under a permission
        // are ignored here, while MediaMTX applies them.
        foreach (var raw in File.ReadAllLines(args[0]))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0 || line.TrimStart().StartsWith('#')) continue;
            if (!char.IsWhiteSpace(line[0]))
            {
                inUsers = line == "authInternalUsers:";
                if (Value(line, "rtspAddress:") is { } r) rtsp = r;
                if (Value(line, "apiAddress:") is { } a) api = a;
                continue;
            }
            if (!inUsers) continue;
            var t = line.Trim();
            if (Value(t, "- user:") is { } name) Users.Add(user = new User(name, "", new(), new()));
            else if (user == null) continue;
            else if (Value(t, "pass:") is { } pass) Users[^1] = user = user with { Pass = pass };
            else if (Value(t, "ips:") is { } ips) user.Ips.AddRange(ips.Trim('[', ']').Split(',').Select(Unquote).Where(i => i.Length > 0));
            else if (Value(t, "- action:") is { } action) user.Actions.Add(action);
        }

        var rtspPort = int.Parse(rtsp[(rtsp.LastIndexOf(':') + 1)..]);
        // Only the port of rtspAddress is used, and the socket listens on every address; MediaMTX
        // binds the host part as well.
        var listener = new TcpListener(IPAddress.Any, rtspPort);
        listener.Start();
        _ = ServeApiAsync(api);
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            tcp.NoDelay = true;
            _ = Task.Run(() => ServeAsync(new Session(tcp)));
        }
    }

    private static string? Value(string line, string key) =>
        line.StartsWith(key) ? Unquote(line[key.Length..]) : null;

    private static string Unquote(string v)
    {
        v = v.Trim();
        return v.Length >= 2 && v[0] == '\'' && v[^1] == '\'' ? v[1..^1].Replace("''", "'") : v;
    }

    /// <summary>A row lets the request in when its ips (if any) hold the caller, it grants the action,
    /// and it is either a credential-less "any" row or the Basic login matches it.</summary>
    private static bool Allowed(Session s, string action, string? authorization)
    {
        var ip = (s.Tcp.Client.RemoteEndPoint as IPEndPoint)?.Address;
        if (ip is { IsIPv4MappedToIPv6: true }) ip = ip.MapToIPv4();
        string? name = null, pass = null;
        // Only Basic logins are read here, whereas MediaMTX also answers with and accepts Digest
        // authentication.
        if (authorization?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim()));
                var i = pair.IndexOf(':');
                if (i >= 0) (name, pass) = (pair[..i], pair[(i + 1)..]);
            }
            catch (FormatException) { }
        }
        // Addresses in ips must match exactly as text, and passwords are compared as plain
        // strings; MediaMTX also accepts address ranges and hashed passwords there.
        return Users.Any(u => (u.Ips.Count == 0 || u.Ips.Contains(ip?.ToString() ?? "")) && u.Actions.Contains(action)
            && ((u.Name == "any" && u.Pass == "") || (u.Name == name && u.Pass == pass)));
    }

    private static async Task ServeAsync(Session s)
    {
        Sessions[s.Id] = s;
        var writer = WriteLoopAsync(s);
        try
        {
            var buf = new BufferedStream(s.Stream);
            while (true)
            {
                var first = await ReadByteAsync(buf);
                if (first < 0) break;
                if (first == '$')
                {
                    var head = new byte[3];
                    await buf.ReadExactlyAsync(head);
                    var data = new byte[(head[1] << 8) | head[2]];
                    await buf.ReadExactlyAsync(data);
                    s.BytesReceived += data.Length + 4;
                    if (s.State == "publish") Relay(s, head[0], data);
                    continue;
                }
                var (method, url, headers, body) = await ReadRequestAsync(buf, (char)first);
                var (status, extra, content) = Handle(s, method, url, headers, body);
                var reply = new StringBuilder($"RTSP/1.0 {status}\r\nCSeq: {headers.GetValueOrDefault("cseq", "0")}\r\nServer: mediamtx-stand-in\r\n");
                // The announced 60 second timeout is never enforced here; idle sessions stay open
                // until their socket closes.
                if (s.Path != null) reply.Append($"Session: {s.Id[..8]};timeout=60\r\n");
                foreach (var h in extra) reply.Append(h).Append("\r\n");
                var bytes = Encoding.UTF8.GetBytes(content);
                reply.Append($"Content-Length: {bytes.Length}\r\n\r\n");
                await s.Out.Writer.WriteAsync([.. Encoding.UTF8.GetBytes(reply.ToString()), .. bytes]);
                if (method == "TEARDOWN") break;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException or ObjectDisposedException) { }
        finally
        {
            Close(s);
            await writer;
        }
    }

    private static async Task<(string, string, Dictionary<string, string>, string)> ReadRequestAsync(Stream buf, char first)
    {
        var lines = new List<string>();
        var line = new StringBuilder().Append(first);
        while (true)
        {
            var b = await ReadByteAsync(buf);
            if (b < 0) throw new EndOfStreamException();
            if (b == '\n')
            {
                var l = line.ToString().TrimEnd('\r');
                line.Clear();
                if (l.Length == 0) break;
                lines.Add(l);
            }
            else line.Append((char)b);
        }
        var parts = lines[0].Split(' ');
        var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        var body = new byte[int.TryParse(headers.GetValueOrDefault("content-length"), out var n) ? n : 0];
        await buf.ReadExactlyAsync(body);
        return (parts[0], parts.Length > 1 ? parts[1] : "", headers, Encoding.UTF8.GetString(body));
    }

    private static async Task<int> ReadByteAsync(Stream s)
    {
        var one = new byte[1];
        return await s.ReadAsync(one) == 0 ? -1 : one[0];
    }

    /// <summary>The path a request names: the first segment of its address.</summary>
    private static string PathOf(string url)
    {
        var p = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.AbsolutePath : url;
        return p.Trim('/').Split('/')[0];
    }

    private static (string, string[], string) Handle(Session s, string method, string url, Dictionary<string, string> h, string body)
    {
        var path = PathOf(url);
        string[] none = [];
        string[] challenge = ["WWW-Authenticate: Basic realm=\"mediamtx\""];
        var auth = h.GetValueOrDefault("authorization");
        switch (method)
        {
            case "OPTIONS":
                return ("200 OK", ["Public: DESCRIBE, ANNOUNCE, SETUP, PLAY, RECORD, PAUSE, GET_PARAMETER, TEARDOWN"], "");
            case "GET_PARAMETER":
            case "SET_PARAMETER":
                return ("200 OK", none, "");
            case "ANNOUNCE":
                if (!Allowed(s, "publish", auth)) return ("401 Unauthorized", challenge, "");
                s.Path = path;
                var old = Paths.TryGetValue(path, out var o) ? o.Publisher : null;
                Paths[path] = new Published(s, body);
                if (old != null && old != s) Close(old);
                return ("200 OK", none, "");
            case "DESCRIBE":
                if (!Allowed(s, "read", auth)) return ("401 Unauthorized", challenge, "");
                if (!Paths.TryGetValue(path, out var d) || d.Publisher.State != "publish") return ("404 Not Found", none, "");
                return ("200 OK", ["Content-Type: application/sdp", $"Content-Base: {url.TrimEnd('/')}/"], d.Sdp);
            case "SETUP":
                var transport = h.GetValueOrDefault("transport", "");
                var ch = System.Text.RegularExpressions.Regex.Match(transport, @"interleaved=(\d+)");
                // Only interleaved TCP is accepted, where MediaMTX also serves RTP over UDP and
                // multicast.
                if (!transport.Contains("TCP") || !ch.Success) return ("461 Unsupported Transport", none, "");
                if (!Paths.TryGetValue(path, out var p) || (p.Publisher != s && !Allowed(s, "read", auth)))
                    return p == null ? ("404 Not Found", none, "") : ("401 Unauthorized", challenge, "");
                var track = p.Track(url);
                if (track < 0) track = s.Channels.Count;
                s.Path = path;
                s.Channels[track] = int.Parse(ch.Groups[1].Value);
                return ("200 OK", [$"Transport: {transport}"], "");
            case "RECORD":
                if (s.Path == null || !Paths.TryGetValue(s.Path, out var r) || r.Publisher != s) return ("455 Method Not Valid in This State", none, "");
                s.State = "publish";
                return ("200 OK", none, "");
            case "PLAY":
                if (s.Path == null || s.Channels.Count == 0) return ("455 Method Not Valid in This State", none, "");
                if (!Allowed(s, "read", auth)) return ("401 Unauthorized", challenge, "");
                s.State = "read";
                return ("200 OK", none, "");
            case "TEARDOWN":
                return ("200 OK", none, "");
            default:
                return ("501 Not Implemented", none, "");
        }
    }

    /// <summary>Passes a publisher's packet on to each reader of its path, on that reader's channel for the track.</summary>
    private static void Relay(Session publisher, byte channel, byte[] data)
    {
        foreach (var (track, rtp) in publisher.Channels)
        {
            if (channel != rtp && channel != rtp + 1) continue;
            foreach (var reader in Sessions.Values)
            {
                if (reader.State != "read" || reader.Path != publisher.Path || !reader.Channels.TryGetValue(track, out var rc)) continue;
                var frame = new byte[data.Length + 4];
                frame[0] = (byte)'$';
                frame[1] = (byte)(rc + channel - rtp);
                frame[2] = (byte)(data.Length >> 8);
                frame[3] = (byte)data.Length;
                data.CopyTo(frame, 4);
                if (reader.Out.Writer.TryWrite(frame)) reader.BytesSent += frame.Length;
            }
            return;
        }
    }

    private static async Task WriteLoopAsync(Session s)
    {
        try
        {
            await foreach (var b in s.Out.Reader.ReadAllAsync()) await s.Stream.WriteAsync(b);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { Close(s); }
    }

    /// <summary>Ends a session; a publisher's end also ends its readers, as the stream is gone.</summary>
    private static void Close(Session s)
    {
        if (!Sessions.TryRemove(s.Id, out _)) return;
        s.Out.Writer.TryComplete();
        if (s.Path != null && Paths.TryGetValue(s.Path, out var p) && p.Publisher == s)
        {
            Paths.TryRemove(s.Path, out _);
            foreach (var r in Sessions.Values.Where(r => r.Path == s.Path && r.State == "read")) Close(r);
        }
        // Lets queued replies go out before the socket closes.
        _ = Task.Delay(200).ContinueWith(_ => s.Tcp.Dispose());
    }

    /// <summary>The session list that MediaServer.ClientsAsync reads.</summary>
    private static async Task ServeApiAsync(string address)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://{address}/");
        http.Start();
        while (true)
        {
            var ctx = await http.GetContextAsync();
            // Only the RTSP session list is served, and no credentials are checked; MediaMTX
            // serves many more endpoints and requires the api permission.
            var items = ctx.Request.Url?.AbsolutePath == "/v3/rtspsessions/list"
                ? Sessions.Values.Where(s => s.Path != null).Select(s => new
                {
                    id = s.Id, created = s.Created.ToString("o"), remoteAddr = s.RemoteAddr, state = s.State,
                    path = s.Path, transport = "TCP", bytesReceived = s.BytesReceived, bytesSent = s.BytesSent,
                }).ToList()
                : null;
            ctx.Response.StatusCode = items == null ? 404 : 200;
            ctx.Response.ContentType = "application/json";
            var json = JsonSerializer.SerializeToUtf8Bytes(new { itemCount = items?.Count ?? 0, pageCount = 1, items });
            await ctx.Response.OutputStream.WriteAsync(json);
            ctx.Response.Close();
        }
    }
}
