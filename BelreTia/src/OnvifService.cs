/*
 * Answers ONVIF SOAP calls over HTTP. HandleAsync reads the body into a Soap.Request, records the
 * caller in Clients, and checks credentials unless the action is in Open. It then asks AnswerAsync
 * for a body, which Soap.Envelope wraps. Calls at subscription addresses go to OnvifEvents; every
 * other call is chosen by its action name, and GetServiceCapabilities also by its namespace.
 * Answers are built from the configuration and CameraManager's active sources. An OnvifFault or an
 * XmlException becomes a SOAP fault with status 401 or 400.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Http;

namespace BelreTia;

/// <summary>
/// The ONVIF device, media (ver10) and event services: what an NVR calls to add this camera, find
/// its streams and receive its motion events. One handler serves every ONVIF address; the request's
/// action picks the answer.
/// </summary>
public sealed class OnvifService(CameraConfig cfg, CameraManager cam, OnvifEvents events, ILogger<OnvifService> log)
{
    /// <summary>An ONVIF client seen recently: listed on the control page's connections.</summary>
    public sealed record OnvifClient(string Ip, DateTime LastSeenUtc, string LastAction, string UserAgent);

    /// <summary>Answered as a SOAP fault with this subcode (e.g. "ter:InvalidArgVal").</summary>
    public sealed class OnvifFault(string code, string reason) : Exception(reason)
    {
        /// <summary>
        /// The ONVIF subcode written into the fault; HandleAsync turns "ter:NotAuthorized" into
        /// HTTP 401 and any other code into 400.
        /// </summary>
        public string Code { get; } = code;
    }

    /// <summary>
    /// These three namespaces serve twice: as the Namespace entries GetServices lists, and as the
    /// keys that tell apart the GetServiceCapabilities answers.
    /// </summary>
    private const string DeviceNs = "http://www.onvif.org/ver10/device/wsdl";
    private const string MediaNs = "http://www.onvif.org/ver10/media/wsdl";
    private const string EventsNs = "http://www.onvif.org/ver10/events/wsdl";

    /// <summary>The calls ONVIF lets a client make before it has logged in.</summary>
    private static readonly HashSet<string> Open =
        ["GetSystemDateAndTime", "GetCapabilities", "GetServices", "GetServiceCapabilities", "GetWsdlUrl", "GetHostname", "GetEndpointReference"];

    /// <summary>By client IP.</summary>
    public ConcurrentDictionary<string, OnvifClient> Clients { get; } = new();

    private string Base => $"http://{cam.Adapter.Ip}:{cam.OnvifPort}";

    /// <summary>The onvif:// scopes that Discovery announces and GetScopes lists.</summary>
    public static IEnumerable<string> ScopeUris(CameraConfig c) =>
    [
        "onvif://www.onvif.org/type/video_encoder",
        "onvif://www.onvif.org/type/Network_Video_Transmitter",
        "onvif://www.onvif.org/Profile/Streaming",
        "onvif://www.onvif.org/name/" + Uri.EscapeDataString(c.Device.Name),
        "onvif://www.onvif.org/hardware/" + Uri.EscapeDataString(c.Device.Model),
        "onvif://www.onvif.org/location/" + Uri.EscapeDataString(c.Device.Location),
    ];

    public async Task HandleAsync(HttpContext ctx)
    {
        // The body is read outside the try, so a cancellation here is not turned into a SOAP
        // fault.
        var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync(ctx.RequestAborted);
        string xml;
        var status = 200;
        try
        {
            // Throws XmlException on a body that is not XML, which the second catch answers as
            // ter:WellFormed.
            var r = new Soap.Request(body);
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
            // The caller is recorded before the credential check, so a client that fails it still
            // shows up, with the action it tried; an unknown remote address is keyed under an
            // empty IP.
            Clients[ip] = new OnvifClient(ip, DateTime.UtcNow, r.Action, ctx.Request.Headers.UserAgent.ToString());
            // Credentials are asked for only when users are configured, and either a WS-Security
            // UsernameToken or a Basic header is enough. Example: with one user set, GetProfiles
            // without either gets a 401 fault, while GetSystemDateAndTime is answered.
            if (cfg.Users.Count > 0 && !Open.Contains(r.Action)
                && UsernameToken(r) == null && Soap.BasicAuth(ctx.Request.Headers.Authorization.FirstOrDefault(), cfg.Users) == null)
                throw new OnvifFault("ter:NotAuthorized", "Sender not authorized");
            // The path matters only for subscription addresses; every other call is chosen by its
            // action alone.
            xml = await AnswerAsync(r, ctx.Request.Path.Value ?? "", ctx.RequestAborted);
        }
        catch (OnvifFault f)
        {
            // Only the not-authorized subcode gives 401; ter:NoProfile, ter:InvalidArgVal and
            // ter:ActionNotSupported give 400.
            status = f.Code == "ter:NotAuthorized" ? 401 : 400;
            xml = Fault(f.Code, f.Message);
        }
        catch (XmlException)
        {
            status = 400;
            xml = Fault("ter:WellFormed", "The request is not well-formed XML");
        }
        // A fault is still sent inside a full envelope, with its status code.
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
        await ctx.Response.WriteAsync(Soap.Envelope(xml), ctx.RequestAborted);
    }

    /// <summary>
    /// Always a Sender fault. The reason is escaped; the code is not, as it comes from the literals
    /// in this class.
    /// </summary>
    private static string Fault(string code, string reason) =>
        "<s:Fault><s:Code><s:Value>s:Sender</s:Value>" +
        $"<s:Subcode><s:Value>{code}</s:Value></s:Subcode></s:Code>" +
        $"<s:Reason><s:Text xml:lang=\"en\">{Soap.Escape(reason)}</s:Text></s:Reason></s:Fault>";

    /// <summary>The configured user a WS-Security UsernameToken names, checked as digest or as text.</summary>
    private OnvifUser? UsernameToken(Soap.Request r)
    {
        // Element and Value search the whole document by local name and take the first match, so
        // these may come from any header or body element of that name.
        var name = r.Value("Username");
        var pwd = r.Element("Password");
        if (name == null || pwd == null) return null;
        // The name comparison is exact and case-sensitive, and the first configured user with that
        // name is the one checked.
        var user = cfg.Users.FirstOrDefault(u => u.Username == name);
        if (user == null) return null;
        var given = pwd.Value.Trim();
        // A Type that is missing or does not end in #PasswordDigest is treated as a password in
        // plain text and compared as it was sent, after trimming.
        if (!(pwd.Attribute("Type")?.Value ?? "").EndsWith("#PasswordDigest")) return given == user.Password ? user : null;
        try
        {
            // Digest = Base64(SHA-1(nonce + created + password)).
            var nonce = Convert.FromBase64String(r.Value("Nonce") ?? "");
            // The decoded nonce bytes are followed by the UTF-8 bytes of Created plus the
            // password; a missing Created counts as empty text. A nonce that is not Base64 throws
            // FormatException and is answered with null.
            var digest = SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes((r.Value("Created") ?? "") + user.Password)]);
            // The Base64 of the hash must equal the given text exactly.
            return Convert.ToBase64String(digest) == given ? user : null;
        }
        catch (FormatException) { return null; }
    }

    private async Task<string> AnswerAsync(Soap.Request r, string path, CancellationToken ct)
    {
        // The rest of the path after this prefix is the id handed to events.Find, e.g.
        // "/onvif/subscription/abc" gives "abc". The prefix is matched in any letter case, but the
        // id keeps its case.
        const string sub = "/onvif/subscription/";
        if (path.StartsWith(sub, StringComparison.OrdinalIgnoreCase))
        {
            var s = events.Find(path[sub.Length..])
                ?? throw new OnvifFault("ter:InvalidArgVal", "Unknown subscription");
            // Only these four actions are answered at a subscription address; anything else there
            // is ActionNotSupported.
            return r.Action switch
            {
                "PullMessages" => await events.PullAsync(s, r, ct),
                "Renew" => events.Renew(s, r),
                "Unsubscribe" => events.Unsubscribe(s),
                "SetSynchronizationPoint" => events.SetSynchronizationPoint(s),
                _ => throw new OnvifFault("ter:ActionNotSupported", r.Action + " is not supported"),
            };
        }
        // Only calls to the service addresses are logged, not subscription traffic.
        log.LogDebug("ONVIF {Action}", r.Action);
        // Device, media and event calls are answered at any address. An unknown namespace on
        // GetServiceCapabilities falls through to the device answer.
        return r.Action switch
        {
            "GetServiceCapabilities" => r.Namespace switch
            {
                EventsNs => $"<tev:GetServiceCapabilitiesResponse>{OnvifEvents.ServiceCapabilities}</tev:GetServiceCapabilitiesResponse>",
                MediaNs => "<trt:GetServiceCapabilitiesResponse><trt:Capabilities SnapshotUri=\"true\">" +
                           $"<trt:ProfileCapabilities MaximumNumberOfProfiles=\"{cam.ActiveSources.Count}\"/>" +
                           "<trt:StreamingCapabilities RTP_TCP=\"true\" RTP_RTSP_TCP=\"true\"/></trt:Capabilities></trt:GetServiceCapabilitiesResponse>",
                _ => "<tds:GetServiceCapabilitiesResponse><tds:Capabilities><tds:Network/>" +
                     "<tds:Security UsernameToken=\"true\" HttpDigest=\"false\"/><tds:System/></tds:Capabilities></tds:GetServiceCapabilitiesResponse>",
            },
            // Device
            "GetSystemDateAndTime" => SystemDateAndTime(),
            "GetDeviceInformation" =>
                $"<tds:GetDeviceInformationResponse><tds:Manufacturer>{Soap.Escape(cfg.Device.Manufacturer)}</tds:Manufacturer>" +
                $"<tds:Model>{Soap.Escape(cfg.Device.Model)}</tds:Model><tds:FirmwareVersion>{Soap.Escape(cfg.Device.FirmwareVersion)}</tds:FirmwareVersion>" +
                $"<tds:SerialNumber>{Soap.Escape(cfg.Device.SerialNumber)}</tds:SerialNumber><tds:HardwareId>{Soap.Escape(cfg.Device.Model)}</tds:HardwareId></tds:GetDeviceInformationResponse>",
            "GetCapabilities" =>
                "<tds:GetCapabilitiesResponse><tds:Capabilities>" +
                $"<tt:Device><tt:XAddr>{Base}/onvif/device_service</tt:XAddr></tt:Device>" +
                $"<tt:Events><tt:XAddr>{Base}/onvif/event_service</tt:XAddr><tt:WSSubscriptionPolicySupport>false</tt:WSSubscriptionPolicySupport>" +
                "<tt:WSPullPointSupport>true</tt:WSPullPointSupport><tt:WSPausableSubscriptionManagerInterfaceSupport>false</tt:WSPausableSubscriptionManagerInterfaceSupport></tt:Events>" +
                $"<tt:Media><tt:XAddr>{Base}/onvif/media_service</tt:XAddr><tt:StreamingCapabilities><tt:RTPMulticast>false</tt:RTPMulticast>" +
                "<tt:RTP_TCP>true</tt:RTP_TCP><tt:RTP_RTSP_TCP>true</tt:RTP_RTSP_TCP></tt:StreamingCapabilities></tt:Media>" +
                "</tds:Capabilities></tds:GetCapabilitiesResponse>",
            "GetServices" => "<tds:GetServicesResponse>" +
                Service(DeviceNs, "device_service") + Service(MediaNs, "media_service") + Service(EventsNs, "event_service") +
                "</tds:GetServicesResponse>",
            "GetScopes" => "<tds:GetScopesResponse>" +
                string.Concat(ScopeUris(cfg).Select(u => $"<tds:Scopes><tt:ScopeDef>Fixed</tt:ScopeDef><tt:ScopeItem>{Soap.Escape(u)}</tt:ScopeItem></tds:Scopes>")) +
                "</tds:GetScopesResponse>",
            "GetNetworkInterfaces" =>
                $"<tds:GetNetworkInterfacesResponse><tds:NetworkInterfaces token=\"{Soap.Escape(cam.Adapter.Name)}\"><tt:Enabled>true</tt:Enabled>" +
                $"<tt:Info><tt:Name>{Soap.Escape(cam.Adapter.Name)}</tt:Name><tt:HwAddress>{cam.Adapter.Mac}</tt:HwAddress><tt:MTU>1500</tt:MTU></tt:Info>" +
                $"<tt:IPv4><tt:Enabled>true</tt:Enabled><tt:Config><tt:Manual><tt:Address>{cam.Adapter.Ip}</tt:Address><tt:PrefixLength>24</tt:PrefixLength></tt:Manual>" +
                "<tt:DHCP>false</tt:DHCP></tt:Config></tt:IPv4></tds:NetworkInterfaces></tds:GetNetworkInterfacesResponse>",
            "GetHostname" => "<tds:GetHostnameResponse><tds:HostnameInformation><tt:FromDHCP>false</tt:FromDHCP>" +
                $"<tt:Name>{Soap.Escape(Environment.MachineName)}</tt:Name></tds:HostnameInformation></tds:GetHostnameResponse>",
            "GetUsers" => "<tds:GetUsersResponse>" +
                string.Concat(cfg.Users.Select(u => $"<tds:User><tt:Username>{Soap.Escape(u.Username)}</tt:Username><tt:UserLevel>{u.Level}</tt:UserLevel></tds:User>")) +
                "</tds:GetUsersResponse>",
            // Media
            "GetProfiles" => "<trt:GetProfilesResponse>" +
                string.Concat(cam.ActiveSources.Select(s => Profile(s, "trt:Profiles"))) + "</trt:GetProfilesResponse>",
            "GetProfile" => $"<trt:GetProfileResponse>{Profile(FindProfile(r), "trt:Profile")}</trt:GetProfileResponse>",
            "GetVideoSources" => "<trt:GetVideoSourcesResponse>" +
                string.Concat(cam.ActiveSources.Select(s =>
                    $"<trt:VideoSources token=\"{Tokens.VideoSource(s)}\"><tt:Framerate>{s.Fps}</tt:Framerate>" +
                    $"<tt:Resolution><tt:Width>{s.Width}</tt:Width><tt:Height>{s.Height}</tt:Height></tt:Resolution></trt:VideoSources>")) +
                "</trt:GetVideoSourcesResponse>",
            "GetStreamUri" => $"<trt:GetStreamUriResponse>{MediaUri(cam.StreamUri(FindProfile(r)))}</trt:GetStreamUriResponse>",
            "GetSnapshotUri" => $"<trt:GetSnapshotUriResponse>{MediaUri($"{Base}/snapshot/{FindProfile(r).Id}.jpg")}</trt:GetSnapshotUriResponse>",
            // Events
            "GetEventProperties" => OnvifEvents.EventProperties(),
            "CreatePullPointSubscription" => events.CreatePullPoint(r),
            "Subscribe" => events.Subscribe(r),
            "SetSynchronizationPoint" => events.SetSynchronizationPoint(null),
            _ => throw new OnvifFault("ter:ActionNotSupported", r.Action + " is not supported"),
        };
    }

    /// <summary>
    /// Reports the clock in UTC with time zone "UTC0" and no daylight saving; the fields are plain
    /// numbers without leading zeros.
    /// </summary>
    private static string SystemDateAndTime()
    {
        // Read once, so every field comes from the same instant.
        var n = DateTime.UtcNow;
        return "<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>NTP</tt:DateTimeType>" +
               "<tt:DaylightSavings>false</tt:DaylightSavings><tt:TimeZone><tt:TZ>UTC0</tt:TZ></tt:TimeZone>" +
               $"<tt:UTCDateTime><tt:Time><tt:Hour>{n.Hour}</tt:Hour><tt:Minute>{n.Minute}</tt:Minute><tt:Second>{n.Second}</tt:Second></tt:Time>" +
               $"<tt:Date><tt:Year>{n.Year}</tt:Year><tt:Month>{n.Month}</tt:Month><tt:Day>{n.Day}</tt:Day></tt:Date></tt:UTCDateTime>" +
               "</tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>";
    }

    /// <summary>
    /// All three services are listed as version 2.5 at /onvif/ under Base.
    /// </summary>
    private string Service(string ns, string path) =>
        $"<tds:Service><tds:Namespace>{ns}</tds:Namespace><tds:XAddr>{Base}/onvif/{path}</tds:XAddr>" +
        "<tds:Version><tt:Major>2</tt:Major><tt:Minor>5</tt:Minor></tds:Version></tds:Service>";

    /// <summary>
    /// The URIs are declared valid across connects and reboots, with a zero timeout.
    /// </summary>
    private static string MediaUri(string uri) =>
        $"<trt:MediaUri><tt:Uri>{Soap.Escape(uri)}</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect>" +
        "<tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri>";

    /// <summary>
    /// The token GetProfiles writes is the same string FindProfile compares a requested token
    /// against.
    /// </summary>
    private static string ProfileToken(SourceConfig s) => "Profile_" + Soap.Escape(s.Id);

    private SourceConfig FindProfile(Soap.Request r)
    {
        // Taken from the first ProfileToken element anywhere in the request. When it is missing
        // the value is null, nothing matches, and the fault quotes an empty name.
        var token = r.Value("ProfileToken");
        // Only started sources are searched, so a source that is configured but not running
        // answers ter:NoProfile.
        return cam.ActiveSources.FirstOrDefault(s => ProfileToken(s) == token)
            ?? throw new OnvifFault("ter:NoProfile", $"No profile \"{token}\"");
    }

    /// <summary>One profile per active source: its video source, its H.264 encoder and, with audio, its audio encoder.</summary>
    private static string Profile(SourceConfig s, string element)
    {
        var id = Soap.Escape(s.Id);
        // A fixed multicast block with no address, port 0 and AutoStart off, which matches
        // RTPMulticast being false in GetCapabilities. The audio and video encoders share it.
        var multicast = "<tt:Multicast><tt:Address><tt:Type>IPv4</tt:Type><tt:IPv4Address>0.0.0.0</tt:IPv4Address></tt:Address>" +
                        "<tt:Port>0</tt:Port><tt:TTL>1</tt:TTL><tt:AutoStart>false</tt:AutoStart></tt:Multicast><tt:SessionTimeout>PT60S</tt:SessionTimeout>";
        // Audio appears only when the source has it: G711 is reported as 64 kbps at 8 kHz, and
        // anything else as AAC at the configured bitrate and 16 kHz.
        var audio = !s.HasAudio ? "" :
            $"<tt:AudioEncoderConfiguration token=\"AEC_{id}\"><tt:Name>{id} audio</tt:Name><tt:UseCount>1</tt:UseCount>" +
            (s.IsG711 ? "<tt:Encoding>G711</tt:Encoding><tt:Bitrate>64</tt:Bitrate><tt:SampleRate>8</tt:SampleRate>"
                      : $"<tt:Encoding>AAC</tt:Encoding><tt:Bitrate>{s.AudioBitrateKbps}</tt:Bitrate><tt:SampleRate>16</tt:SampleRate>") +
            multicast + "</tt:AudioEncoderConfiguration>";
        // The element name differs by call: trt:Profiles for each entry of GetProfiles,
        // trt:Profile for GetProfile. The video source tokens come from Tokens, so motion events
        // can name the same source.
        return $"<{element} token=\"{ProfileToken(s)}\" fixed=\"true\"><tt:Name>{Soap.Escape(s.DisplayName)}</tt:Name>" +
               $"<tt:VideoSourceConfiguration token=\"{Tokens.VideoSourceConfig(s)}\"><tt:Name>{id}</tt:Name><tt:UseCount>1</tt:UseCount>" +
               $"<tt:SourceToken>{Tokens.VideoSource(s)}</tt:SourceToken><tt:Bounds x=\"0\" y=\"0\" width=\"{s.Width}\" height=\"{s.Height}\"/></tt:VideoSourceConfiguration>" +
               $"<tt:VideoEncoderConfiguration token=\"VEC_{id}\"><tt:Name>{id}</tt:Name><tt:UseCount>1</tt:UseCount><tt:Encoding>H264</tt:Encoding>" +
               $"<tt:Resolution><tt:Width>{s.Width}</tt:Width><tt:Height>{s.Height}</tt:Height></tt:Resolution><tt:Quality>5</tt:Quality>" +
               $"<tt:RateControl><tt:FrameRateLimit>{s.Fps}</tt:FrameRateLimit><tt:EncodingInterval>1</tt:EncodingInterval><tt:BitrateLimit>{s.BitrateKbps}</tt:BitrateLimit></tt:RateControl>" +
               $"<tt:H264><tt:GovLength>{s.EffectiveGop}</tt:GovLength><tt:H264Profile>Main</tt:H264Profile></tt:H264>{multicast}</tt:VideoEncoderConfiguration>" +
               audio + $"</{element}>";
    }
}
