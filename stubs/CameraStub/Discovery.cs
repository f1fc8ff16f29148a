// Stand-in for an IP camera's WS-Discovery responder: answers a Probe sent to its UDP port with a
// ProbeMatch. Part of CameraStub, which is not a real camera; it joins no multicast group.
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CameraStub;

internal static class Discovery
{
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Disc = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    /// <summary>The device's endpoint reference stays the same for the life of the process.</summary>
    private static readonly string DeviceId = "urn:uuid:" + Guid.NewGuid();

    public static async Task ServeAsync(UdpClient udp, string deviceUrl)
    {
        while (true)
        {
            var r = await udp.ReceiveAsync();
            XDocument probe;
            try { probe = XDocument.Parse(Encoding.UTF8.GetString(r.Buffer)); }
            catch (XmlException) { continue; }
            var id = probe.Descendants(Addressing + "MessageID").FirstOrDefault()?.Value.Trim();
            var body = probe.Descendants(Disc + "Probe").FirstOrDefault();
            var types = body?.Element(Disc + "Types")?.Value.Trim() ?? "";
            // A Probe without Types asks for every device; one with Types must name what this device is.
            if (id is null || body is null
                || (types.Length > 0 && !types.Split(' ').Any(t => t.EndsWith(":NetworkVideoTransmitter")))) continue;
            var match = $"""<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:a="{Addressing}" xmlns:d="{Disc}" xmlns:dn="http://www.onvif.org/ver10/network/wsdl"><s:Header><a:Action>{Disc}/ProbeMatches</a:Action><a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID><a:RelatesTo>{id}</a:RelatesTo><a:To>{Addressing}/role/anonymous</a:To></s:Header><s:Body><d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>{DeviceId}</a:Address></a:EndpointReference><d:Types>dn:NetworkVideoTransmitter</d:Types><d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/CamEye_Stub</d:Scopes><d:XAddrs>{deviceUrl}</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>""";
            await udp.SendAsync(Encoding.UTF8.GetBytes(match), r.RemoteEndPoint);
        }
    }
}
