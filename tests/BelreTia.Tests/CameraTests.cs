/*
 * Runs the camera end to end through Harness. Each test starts a server with its own sources and
 * users, starts the camera, and waits until every source streams or is disabled. It then checks
 * what an NVR would meet: RTSP streams read by ffmpeg, ONVIF SOAP with a Basic or WS-Security
 * digest login, WS-Discovery, pull and push events, snapshots, the status page, the connection
 * list and the error for a busy port. Soap wraps every body in an envelope that declares the
 * shared prefixes, and Read runs ffmpeg against a stream URL and reduces its output to an exit
 * code and a stream summary.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelreTia.Tests;

/// <summary>The camera as ControlServer starts it, with ffmpeg and the MediaMTX stand-in.</summary>
public class CameraTests
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post;
    /// <summary>
    /// Declared on every envelope Soap sends, so test bodies can use the s, tds, trt and tev
    /// prefixes without declaring them; elements with other prefixes, such as wsnt, carry their own
    /// xmlns.
    /// </summary>
    private const string Ns = "xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\" " +
                              "xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tev=\"http://www.onvif.org/ver10/events/wsdl\"";

    /// <summary>
    /// Starting is asynchronous, so the state is polled until every source reports streaming or
    /// disabled; a test that read a stream right after the POST would race the encoders, and a
    /// source that never gets there fails the assert with "sources did not stream".
    /// </summary>
    private static async Task<Harness> StartCamera(Action<CameraConfig> setup)
    {
        var h = await Harness.StartAsync(setup);
        await h.Send(Post, "/api/camera/start");
        Assert.True(await Harness.Eventually(async () =>
            (await h.State()).GetProperty("sources").EnumerateArray().All(s => s.GetProperty("state").GetString() is "streaming" or "disabled")),
            "sources did not stream");
        return h;
    }

    /// <summary>
    /// Both ports come from the config the harness built, so no test hard-codes a port.
    /// </summary>
    private static int Onvif(Harness h) => h.Server.Config.Network.OnvifPort;
    private static int Rtsp(Harness h) => h.Server.Config.Network.RtspPort;

    /// <summary>
    /// Posts one SOAP 1.2 envelope to the ONVIF port; header may carry a WS-Security block, and
    /// basic a "user:password" pair sent as HTTP Basic. The status comes back with the body instead
    /// of throwing, because several tests expect 401.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Xml)> Soap(Harness h, string path, string body, string header = "", string? basic = null)
    {
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(Post, $"http://127.0.0.1:{Onvif(h)}{path}")
        {
            Content = new StringContent($"<s:Envelope {Ns}>{header}<s:Body>{body}</s:Body></s:Envelope>", Encoding.UTF8, "application/soap+xml"),
        };
        if (basic != null) req.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(basic)));
        using var resp = await http.SendAsync(req);
        return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Builds a WS-Security UsernameToken with PasswordDigest, where the digest is
    /// Base64(SHA1(nonce bytes + Created text + password)). The raw 16-byte nonce and the Created
    /// text are sent too, so the server can recompute the digest from the same three parts; a wrong
    /// password yields a different digest.
    /// </summary>
    private static string UsernameToken(string user, string password)
    {
        var nonce = RandomNumberGenerator.GetBytes(16);
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var digest = Convert.ToBase64String(SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created + password)]));
        return "<s:Header><Security xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"><UsernameToken>" +
               $"<Username>{user}</Username><Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">{digest}</Password>" +
               $"<Nonce>{Convert.ToBase64String(nonce)}</Nonce><Created>{created}</Created></UsernameToken></Security></s:Header>";
    }

    /// <summary>ffmpeg reads a few frames (and the audio) as an NVR would; returns its exit code and the stream summary.</summary>
    private static async Task<(int Exit, string Streams)> Read(string url)
    {
        var psi = new ProcessStartInfo(Tools.Ffmpeg) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-rtsp_transport", "tcp", "-i", url, "-frames:v", "5", "-f", "null", "-" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading stderr to its end before waiting keeps ffmpeg from blocking on a full pipe; the
        // 30 second token then bounds the wait for its exit.
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync(new CancellationTokenSource(30000).Token);
        return (p.ExitCode, string.Join("\n", err.Split('\n').Where(l => l.Contains("Stream #0"))));
    }

    [Fact]
    public async Task CameraStreamsEverySourceAndStopsAndRestarts()
    {
        // The four sources cover each type: a plain test source, a test source with G.711 audio
        // and a text overlay, a wall tiling a and b, and a picture-in-picture over a with b at the
        // top right at 25 percent. Wall and pip name the other sources by id.
        await using var h = await StartCamera(c => c.Sources.AddRange([
            Harness.Test("a"),
            new SourceConfig { Id = "b", Type = SourceType.Test, Width = 320, Height = 240, Fps = 10, BitrateKbps = 300,
                               Audio = "test", AudioCodec = "g711", Overlay = "{name} {time}" },
            new SourceConfig { Id = "wall", Type = SourceType.Wall, Tiles = ["a", "b"], Width = 320, Height = 240, Fps = 10, BitrateKbps = 300 },
            new SourceConfig { Id = "pip", Type = SourceType.Pip, MainSource = "a", Width = 320, Height = 240, Fps = 10, BitrateKbps = 300,
                               Overlays = [new PipOverlay { Source = "b", Position = "topRight", Size = 25 }] },
        ]));
        foreach (var id in new[] { "a", "wall", "pip" })
            Assert.Equal(0, (await Read($"rtsp://127.0.0.1:{Rtsp(h)}/{id}")).Exit);
        // b is read on its own because its summary is checked: its g711 audio shows in ffmpeg as
        // pcm_mulaw, next to h264 video.
        var b = await Read($"rtsp://127.0.0.1:{Rtsp(h)}/b");
        Assert.Contains("pcm_mulaw", b.Streams);
        Assert.Contains("h264", b.Streams);

        // After stop the state reports running false and the first source stopped, and ffmpeg can
        // no longer read the path, so its exit code is non-zero.
        await h.Send(Post, "/api/camera/stop");
        var st = await h.State();
        Assert.False(st.GetProperty("running").GetBoolean());
        Assert.Equal("stopped", st.GetProperty("sources")[0].GetProperty("state").GetString());
        Assert.NotEqual(0, (await Read($"rtsp://127.0.0.1:{Rtsp(h)}/a")).Exit);

        // Restart reports running at once, but the stream takes time to come back, so the read is
        // retried through Eventually.
        await h.Send(Post, "/api/camera/restart");
        Assert.True((await h.State()).GetProperty("running").GetBoolean());
        Assert.True(await Harness.Eventually(async () => (await Read($"rtsp://127.0.0.1:{Rtsp(h)}/a")).Exit == 0));
    }

    [Fact]
    public async Task SnapshotsAndTheStatusPageWithUsers()
    {
        await using var h = await StartCamera(c =>
        {
            c.Sources.Add(Harness.Test("cam"));
            c.Users.Add(new OnvifUser { Username = "nvr", Password = "secret" });
        });
        // The control API's preview needs no login. A JPEG is recognised by its first two bytes,
        // FF D8, and an unknown source id gives 404.
        using var preview = await h.Http.GetAsync("/api/sources/cam/snapshot.jpg");
        Assert.Equal("image/jpeg", preview.Content.Headers.ContentType?.MediaType);
        Assert.Equal([0xFF, 0xD8], (await preview.Content.ReadAsByteArrayAsync())[..2]);
        Assert.Equal(HttpStatusCode.NotFound, (await h.Http.GetAsync("/api/sources/none/snapshot.jpg")).StatusCode);

        using var camera = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Onvif(h)}") };
        // Once a user exists, the same snapshot on the ONVIF port needs a login. The Basic
        // credentials nvr:secret let it through, and the request for CAM.jpg shows that the source
        // id matches regardless of case.
        Assert.Equal(HttpStatusCode.Unauthorized, (await camera.GetAsync("/snapshot/cam.jpg")).StatusCode);
        camera.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("nvr:secret")));
        var jpg = await camera.GetByteArrayAsync("/snapshot/CAM.jpg");
        Assert.Equal([0xFF, 0xD8], jpg[..2]);

        // The status page at the ONVIF root lists each stream URL and sums up the users and
        // whether authentication is on.
        var page = await camera.GetStringAsync("/");
        Assert.Contains($"rtsp://127.0.0.1:{Rtsp(h)}/cam", page);
        Assert.Contains("1 ONVIF user(s), authentication on", page);
    }

    [Fact]
    public async Task OnvifAnswersAnNvrAddingTheCamera()
    {
        await using var h = await StartCamera(c =>
        {
            c.Sources.Add(new SourceConfig { Id = "cam", Type = SourceType.Test, Width = 320, Height = 240, Fps = 10, BitrateKbps = 300, Audio = "test" });
            c.Users.Add(new OnvifUser { Username = "nvr", Password = "secret" });
        });
        // GetCapabilities on the device service answers without credentials, and the media service
        // address it gives carries the configured ONVIF port.
        var caps = await Soap(h, "/onvif/device_service", "<tds:GetCapabilities/>");
        Assert.Equal(HttpStatusCode.OK, caps.Status);
        Assert.Contains($"<tt:XAddr>http://127.0.0.1:{Onvif(h)}/onvif/media_service</tt:XAddr>", caps.Xml);

        // GetProfiles gives 401 and a NotAuthorized SOAP fault both with no token and with a
        // digest built from the wrong password.
        var refused = await Soap(h, "/onvif/media_service", "<trt:GetProfiles/>");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        Assert.Contains("ter:NotAuthorized", refused.Xml);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Soap(h, "/onvif/media_service", "<trt:GetProfiles/>", UsernameToken("nvr", "wrong"))).Status);

        // With a correct digest the profile token is "Profile_" plus the source id and its video
        // source is "VS_" plus the id. The source sets audio but no codec, and the profile reports
        // AAC.
        var profiles = await Soap(h, "/onvif/media_service", "<trt:GetProfiles/>", UsernameToken("nvr", "secret"));
        Assert.Equal(HttpStatusCode.OK, profiles.Status);
        Assert.Contains("token=\"Profile_cam\"", profiles.Xml);
        Assert.Contains("<tt:SourceToken>VS_cam</tt:SourceToken>", profiles.Xml);
        Assert.Contains("<tt:Encoding>AAC</tt:Encoding>", profiles.Xml);

        // HTTP Basic is accepted in place of a WS-Security token. An unknown profile token gives a
        // NoProfile fault, Reboot gives ActionNotSupported, and GetUsers lists the configured
        // user.
        var uri = await Soap(h, "/onvif/media_service", "<trt:GetStreamUri><trt:ProfileToken>Profile_cam</trt:ProfileToken></trt:GetStreamUri>", basic: "nvr:secret");
        Assert.Contains($"<tt:Uri>rtsp://127.0.0.1:{Rtsp(h)}/cam</tt:Uri>", uri.Xml);
        var none = await Soap(h, "/onvif/media_service", "<trt:GetStreamUri><trt:ProfileToken>x</trt:ProfileToken></trt:GetStreamUri>", basic: "nvr:secret");
        Assert.Contains("ter:NoProfile", none.Xml);
        Assert.Contains("ter:ActionNotSupported", (await Soap(h, "/onvif/device_service", "<tds:Reboot/>", basic: "nvr:secret")).Xml);
        Assert.Contains("<tt:Username>nvr</tt:Username>", (await Soap(h, "/onvif/device_service", "<tds:GetUsers/>", basic: "nvr:secret")).Xml);
    }

    [Fact]
    public async Task MotionReachesPullAndPushSubscriptionsAndThePage()
    {
        await using var h = await StartCamera(c => c.Sources.Add(Harness.Test("yard", motion: true)));
        // Completes with the id of the first source that reports motion as on; events with on
        // false leave it pending.
        var motion = new TaskCompletionSource<string>();
        h.Server.Motion += (s, on) => { if (on) motion.TrySetResult(s.Id); };

        // The pull point answers with its own address; only the path is kept, because Soap always
        // posts to the ONVIF port.
        var created = await Soap(h, "/onvif/event_service", "<tev:CreatePullPointSubscription><tev:InitialTerminationTime>PT60S</tev:InitialTerminationTime></tev:CreatePullPointSubscription>");
        var address = System.Text.RegularExpressions.Regex.Match(created.Xml, "<wsa:Address>([^<]+)</wsa:Address>").Groups[1].Value;
        var path = new Uri(address).AbsolutePath;
        var messages = new StringBuilder();
        // Replies pile up across polls, each PullMessages waiting up to 2 s, so an Initialized
        // message from an early poll and an IsMotion true message from a later one are both found.
        // The whole text becomes the failure message.
        Assert.True(await Harness.Eventually(async () =>
        {
            messages.Append((await Soap(h, path, "<tev:PullMessages><tev:Timeout>PT2S</tev:Timeout><tev:MessageLimit>10</tev:MessageLimit></tev:PullMessages>")).Xml);
            return messages.ToString().Contains("<tt:SimpleItem Name=\"IsMotion\" Value=\"true\"/>");
        }, 60), messages.ToString());
        // The first pull carries the initial state, marked Initialized. Events name the source by
        // its video source configuration token, "VSC_" plus the id.
        Assert.Contains("PropertyOperation=\"Initialized\"", messages.ToString());
        Assert.Contains("Value=\"VSC_yard\"", messages.ToString());
        Assert.Equal("yard", await motion.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // Once motion has been seen, the source's change field in the state is no longer null.
        Assert.NotEqual(JsonValueKind.Null, (await h.State()).GetProperty("sources")[0].GetProperty("change").ValueKind);

        // A push subscription gets the current state at its consumer's address.
        using var consumer = new HttpListener();
        // The consumer must be listening before Subscribe goes out, because the current state is
        // pushed to it at once; that is why GetContextAsync is started before the request and
        // awaited after it.
        var port = Harness.FreePort();
        consumer.Prefixes.Add($"http://127.0.0.1:{port}/notify/");
        consumer.Start();
        var pushed = consumer.GetContextAsync();
        var subscribed = await Soap(h, "/onvif/event_service", "<wsnt:Subscribe xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\" xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">" +
            $"<wsnt:ConsumerReference><wsa:Address>http://127.0.0.1:{port}/notify/</wsa:Address></wsnt:ConsumerReference></wsnt:Subscribe>");
        Assert.Contains("<wsnt:SubscribeResponse>", subscribed.Xml);
        var notify = await pushed.WaitAsync(TimeSpan.FromSeconds(10));
        var note = await new StreamReader(notify.Request.InputStream).ReadToEndAsync();
        notify.Response.Close();
        Assert.Contains("<wsnt:Notify>", note);
        Assert.Contains("tns1:RuleEngine/CellMotionDetector/Motion", note);
        // A synchronization point sends the current state to the push consumer again.
        Assert.Contains("SetSynchronizationPointResponse", (await Soap(h, "/onvif/event_service", "<tev:SetSynchronizationPoint/>")).Xml);
        // Other notifications may arrive first, so requests are read and answered until one
        // carries an Initialized message; each wait is capped at 10 s.
        for (note = ""; !note.Contains("PropertyOperation=\"Initialized\"");)
        {
            var next = await consumer.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            note = await new StreamReader(next.Request.InputStream).ReadToEndAsync();
            next.Response.Close();
        }
        // A Subscribe without a consumer address is rejected with InvalidArgVal.
        Assert.Contains("InvalidArgVal", (await Soap(h, "/onvif/event_service", "<wsnt:Subscribe xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\"/>")).Xml);

        // After Unsubscribe, a pull on the same address reports an unknown subscription.
        Assert.Contains("UnsubscribeResponse", (await Soap(h, path, "<wsnt:Unsubscribe xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\"/>")).Xml);
        Assert.Contains("Unknown subscription", (await Soap(h, path, "<tev:PullMessages/>")).Xml);
    }

    [Fact]
    public async Task DiscoveryAnswersAProbeForAVideoTransmitter()
    {
        await using var h = await StartCamera(c => c.Sources.Add(Harness.Test("cam")));
        // Discovery is built over the running host's manager, so its reply names the real ONVIF
        // port. HandleProbe is called with the probe text directly, with no UDP involved.
        var discovery = new Discovery(h.Server.Host!.Manager!, NullLogger<Discovery>.Instance);
        const string probe = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\"><s:Header><a:MessageID>urn:uuid:42</a:MessageID></s:Header>" +
            "<s:Body><d:Probe><d:Types>dn:{0}</d:Types></d:Probe></s:Body></s:Envelope>";
        // The {0} placeholder sets the probed type. NetworkVideoTransmitter gets a reply that
        // relates to the probe's MessageID and carries the device service address and a name
        // scope; Printer gets null, meaning no answer.
        var reply = discovery.HandleProbe(string.Format(probe, "NetworkVideoTransmitter"));
        Assert.NotNull(reply);
        Assert.Contains("<wsa:RelatesTo>urn:uuid:42</wsa:RelatesTo>", reply);
        Assert.Contains($"<d:XAddrs>http://127.0.0.1:{Onvif(h)}/onvif/device_service</d:XAddrs>", reply);
        Assert.Contains("onvif://www.onvif.org/name/BelreTia", reply);
        Assert.Null(discovery.HandleProbe(string.Format(probe, "Printer")));
    }

    [Fact]
    public async Task ConnectionsListAStreamReaderAndAnOnvifClient()
    {
        await using var h = await StartCamera(c => c.Sources.Add(Harness.Test("cam")));
        // One SOAP call creates the ONVIF connection entry, and its action is the body element's
        // name, GetDeviceInformation.
        await Soap(h, "/onvif/device_service", "<tds:GetDeviceInformation/>");

        // A reader from another loopback address, as an NVR on the network would be.
        using var reader = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        await reader.ConnectAsync(IPAddress.Loopback, Rtsp(h));
        var rtsp = reader.GetStream();
        var url = $"rtsp://127.0.0.1:{Rtsp(h)}/cam";
        // DESCRIBE, a SETUP of the first track on interleaved channels 0-1, and PLAY, with CSeq 1
        // to 3, make the session a reader. Each reply is read with a single ReadAsync and checked
        // only for a 200 status.
        foreach (var (req, seq) in new[] { ($"DESCRIBE {url}", 1), ($"SETUP {url}/streamid=0", 2), ($"PLAY {url}", 3) })
        {
            var transport = req.StartsWith("SETUP") ? "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n" : "";
            await rtsp.WriteAsync(Encoding.ASCII.GetBytes($"{req} RTSP/1.0\r\nCSeq: {seq}\r\n{transport}\r\n"));
            var buf = new byte[4096];
            Assert.StartsWith("RTSP/1.0 200", Encoding.ASCII.GetString(buf, 0, await rtsp.ReadAsync(buf)));
        }

        // Exactly one stream connection and one ONVIF connection are expected; the stream entry
        // carries the reader's address and the path cam.
        var c = await h.Send(Get, "/api/connections");
        var stream = Assert.Single(c.GetProperty("stream").EnumerateArray());
        Assert.StartsWith("127.0.0.2:", stream.GetProperty("ip").GetString());
        Assert.Equal("cam", stream.GetProperty("path").GetString());
        var onvif = Assert.Single(c.GetProperty("onvif").EnumerateArray());
        Assert.Equal("GetDeviceInformation", onvif.GetProperty("action").GetString());
    }

    [Fact]
    public async Task ABusyPortIsNamedWithItsOwner()
    {
        // A listener in this test process holds the RTSP port, so starting the camera fails with
        // 400. The error names this process's name and id as the owner, and the camera stays
        // stopped; the finally block frees the port even when an assert fails.
        var port = Harness.FreePort();
        var taken = new TcpListener(IPAddress.Any, port);
        taken.Start();
        try
        {
            await using var h = await Harness.StartAsync(c => { c.Sources.Add(Harness.Test("cam")); c.Network.RtspPort = port; });
            var err = await h.Send(Post, "/api/camera/start", expect: HttpStatusCode.BadRequest);
            Assert.Equal($"RTSP port {port} is already used by \"{Process.GetCurrentProcess().ProcessName}\" (process {Environment.ProcessId}). " +
                         "Close that program, or choose another RTSP port in Settings → Network.", err.GetProperty("error").GetString());
            Assert.False((await h.State()).GetProperty("running").GetBoolean());
        }
        finally { taken.Stop(); }
    }
}
