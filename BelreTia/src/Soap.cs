using System.Security;
using System.Text;
using System.Xml.Linq;

namespace BelreTia;

/// <summary>
/// The SOAP plumbing that the ONVIF services share: escaping, the response envelope, reading a
/// request, and HTTP Basic credentials. The bodies themselves are written by the services.
/// </summary>
public static class Soap
{
    public static string Escape(string? s) => SecurityElement.Escape(s ?? "");

    /// <summary>A SOAP 1.2 envelope that declares every prefix the ONVIF bodies use, so that a body
    /// never has to declare its own.</summary>
    public static string Envelope(string body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"" +
        " xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\"" +
        " xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\"" +
        " xmlns:tt=\"http://www.onvif.org/ver10/schema\"" +
        " xmlns:tev=\"http://www.onvif.org/ver10/events/wsdl\"" +
        " xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\"" +
        " xmlns:wsa=\"http://www.w3.org/2005/08/addressing\"" +
        " xmlns:wstop=\"http://docs.oasis-open.org/wsn/t-1\"" +
        " xmlns:tns1=\"http://www.onvif.org/ver10/topics\"" +
        " xmlns:ter=\"http://www.onvif.org/ver10/error\"" +
        " xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">" +
        $"<s:Body>{body}</s:Body></s:Envelope>";

    /// <summary>A parsed request: what it asks for and the values it carries.</summary>
    public sealed class Request
    {
        private readonly XDocument _doc;

        /// <summary>Throws XmlException on a body that is not XML.</summary>
        public Request(string xml)
        {
            _doc = XDocument.Parse(xml);
            var call = _doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault();
            Action = call?.Name.LocalName ?? "";
            Namespace = call?.Name.NamespaceName ?? "";
        }

        /// <summary>The first Body child's local name, e.g. "GetProfiles".</summary>
        public string Action { get; }
        /// <summary>Its namespace, which tells apart calls that several services share.</summary>
        public string Namespace { get; }

        public XElement? Element(string localName) =>
            _doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

        public string? Value(string localName) => Element(localName)?.Value.Trim();
    }

    /// <summary>The configured user whose name and password the Basic header carries, or null.</summary>
    public static OnvifUser? BasicAuth(string? header, IEnumerable<OnvifUser> users)
    {
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { return null; }
        var i = pair.IndexOf(':');
        if (i < 0) return null;
        var (name, pass) = (pair[..i], pair[(i + 1)..]);
        return users.FirstOrDefault(u => u.Username == name && u.Password == pass);
    }
}

/// <summary>The ONVIF tokens of a source, shared by the media service and the motion events so
/// that an NVR can pair an event with the profile it belongs to.</summary>
public static class Tokens
{
    public static string VideoSource(SourceConfig s) => "VS_" + Soap.Escape(s.Id);
    public static string VideoSourceConfig(SourceConfig s) => "VSC_" + Soap.Escape(s.Id);
}
