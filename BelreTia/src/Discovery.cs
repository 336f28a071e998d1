/*
 * Runs as a background service that answers WS-Discovery for the camera over UDP multicast, unless
 * discovery is turned off in the config. After it binds the port and joins the group, it
 * multicasts a Hello and then loops on received datagrams. Each datagram that parses as a Probe
 * for a matching type gets a ProbeMatches reply, sent unicast to the sender after a short random
 * wait. Hello, ProbeMatch and Bye share Description and Envelope, so the endpoint, scopes and
 * service address are read from CameraManager each time a message is built. StopAsync multicasts
 * Bye and then disposes the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace BelreTia;

/// <summary>WS-Discovery (ONVIF UDP multicast) responder, port 3702. Same handshake as Dahua/Hikvision
/// IPCs, and what ONVIF-mode Frigate/NVRs use to auto-discover.</summary>
public sealed class Discovery(CameraManager cam, ILogger<Discovery> log) : BackgroundService
{
    private const int Port = 3702;
    private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
    private readonly CameraManager _cam = cam;
    private readonly ILogger _log = log;
    private UdpClient? _udp;

    private string EndpointRef => "urn:uuid:" + _cam.Config.Device.Uuid;
    private string XAddr => $"http://{_cam.Adapter.Ip}:{_cam.OnvifPort}/onvif/device_service";
    private string ScopesText => string.Join(" ", OnvifService.ScopeUris(_cam.Config));

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_cam.Config.Network.Discovery) { _log.LogInformation("WS-Discovery disabled"); return; }
        try
        {
            _udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress is set before Bind so the bind can still succeed when another socket on
            // the host already holds port 3702.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            // The group is joined on the adapter's own address, which picks the network interface.
            // A loopback or unparsable address falls back to Any, and the OS then chooses the
            // interface.
            var local = IPAddress.TryParse(_cam.Adapter.Ip, out var l) && !IPAddress.IsLoopback(l) ? l : IPAddress.Any;
            _udp.JoinMulticastGroup(Group, local);
            _udp.MulticastLoopback = true;
        }
        catch (SocketException e)
        {
            _log.LogError("WS-Discovery unavailable (UDP {Port}: {Msg}). Add the camera to the NVR manually with its ONVIF address.", Port, e.Message);
            return;
        }
        _log.LogInformation("WS-Discovery listening on UDP {Port}", Port);
        await SendAsync(Hello(), new IPEndPoint(Group, Port));
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult msg;
            // Cancellation ends the loop. A socket error on one receive drops only that datagram,
            // and the loop keeps listening.
            try { msg = await _udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            var reply = HandleProbe(System.Text.Encoding.UTF8.GetString(msg.Buffer));
            if (reply is null) continue;
            // The upper bound of Random.Next is exclusive, so the wait is 20 to 199 ms.
            await Task.Delay(Random.Shared.Next(20, 200), ct); // ONVIF spec asks for a small random jitter
            await SendAsync(reply, msg.RemoteEndPoint);
            _log.LogInformation("Answered discovery probe from {Ep}", msg.RemoteEndPoint);
        }
    }

    /// <summary>Reply to a Probe, or null if it isn't for a camera (e.g. a client probing for something else).</summary>
    public string? HandleProbe(string xml)
    {
        XDocument doc;
        // Malformed XML gives null, so the receive loop ignores the datagram without logging it.
        try { doc = XDocument.Parse(xml); } catch (System.Xml.XmlException) { return null; }
        // Body and Probe are matched by local name only, so any namespace prefix or SOAP version
        // is accepted.
        var body = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
        var probe = body?.Elements().FirstOrDefault(e => e.Name.LocalName == "Probe");
        if (probe is null) return null;
        // A missing or blank Types matches every probe. Otherwise a case-insensitive substring
        // check decides: "dn:NetworkVideoTransmitter" passes and "wsdp:Printer" returns null.
        var types = probe.Elements().FirstOrDefault(e => e.Name.LocalName == "Types")?.Value ?? "";
        if (types.Trim().Length > 0 && !types.Contains("NetworkVideoTransmitter", StringComparison.OrdinalIgnoreCase)
            && !types.Contains("Device", StringComparison.OrdinalIgnoreCase)) return null;
        // MessageID is looked up anywhere in the document. If it is absent, RelatesTo is left
        // empty. It is escaped because the sender supplies it.
        var msgId = doc.Root!.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageID")?.Value.Trim() ?? "";
        return Envelope("http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches",
            $"<wsa:RelatesTo>{Soap.Escape(msgId)}</wsa:RelatesTo><wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>",
            $"<d:ProbeMatches><d:ProbeMatch>{Description()}</d:ProbeMatch></d:ProbeMatches>");
    }

    /// <summary>
    /// The MetadataVersion stays fixed at 1 because the description text is generated the same way
    /// for Hello and for ProbeMatch.
    /// </summary>
    private string Description() =>
        $"<wsa:EndpointReference><wsa:Address>{EndpointRef}</wsa:Address></wsa:EndpointReference>" +
        $"<d:Types>dn:NetworkVideoTransmitter tds:Device</d:Types>" +
        $"<d:Scopes>{Soap.Escape(ScopesText)}</d:Scopes><d:XAddrs>{XAddr}</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion>";

    private string Hello() =>
        Envelope("http://schemas.xmlsoap.org/ws/2005/04/discovery/Hello",
            "<wsa:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</wsa:To>",
            $"<d:Hello>{Description()}</d:Hello>");

    private string Bye() =>
        Envelope("http://schemas.xmlsoap.org/ws/2005/04/discovery/Bye",
            "<wsa:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</wsa:To>",
            $"<d:Bye><wsa:EndpointReference><wsa:Address>{EndpointRef}</wsa:Address></wsa:EndpointReference></d:Bye>");

    /// <summary>
    /// Each envelope gets a fresh random MessageID, and extraHeaders are placed after Action in the
    /// header.
    /// </summary>
    private static string Envelope(string action, string extraHeaders, string body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"" +
        " xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"" +
        " xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\"" +
        " xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\">" +
        $"<s:Header><wsa:MessageID>urn:uuid:{Guid.NewGuid()}</wsa:MessageID><wsa:Action>{action}</wsa:Action>{extraHeaders}</s:Header>" +
        $"<s:Body>{body}</s:Body></s:Envelope>";

    private async Task SendAsync(string xml, IPEndPoint to)
    {
        // _udp is null when discovery is disabled, so in that case both Hello and Bye become
        // no-ops.
        if (_udp is null) return;
        try
        {
            var b = System.Text.Encoding.UTF8.GetBytes(xml);
            await _udp.SendAsync(b, b.Length, to);
        }
        catch (SocketException e) { _log.LogDebug("Discovery send to {To} failed: {Msg}", to, e.Message); }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        // Bye goes out first, while the socket is still open. The base stop then cancels the loop,
        // and disposal comes last.
        await SendAsync(Bye(), new IPEndPoint(Group, Port));
        await base.StopAsync(ct);
        _udp?.Dispose();
    }
}
