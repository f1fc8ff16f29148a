using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CamEye.Core.Onvif;

/// <summary>
/// WS-Discovery (SOAP over UDP): one Probe for dn:NetworkVideoTransmitter, then the XAddrs of the
/// ProbeMatches that answer it. The Probe goes to the multicast group, which reaches this subnet
/// only, unless <see cref="EndpointVariable"/> names another ip:port.
/// </summary>
public static class WsDiscovery
{
    public const string EndpointVariable = "CAMEYE_WSD_ENDPOINT";
    private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

    /// <summary>Listens for answers for <paramref name="duration"/>; returns each device service address once.</summary>
    public static async Task<IReadOnlyList<string>> ProbeAsync(TimeSpan duration, CancellationToken ct = default)
    {
        var target = Environment.GetEnvironmentVariable(EndpointVariable) is { Length: > 0 } ep
            ? IPEndPoint.Parse(ep.Trim())
            : new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
        var id = "urn:uuid:" + Guid.NewGuid();
        var probe = $"""<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:a="{Addressing}" xmlns:d="{Discovery}" xmlns:dn="http://www.onvif.org/ver10/network/wsdl"><s:Header><a:Action s:mustUnderstand="1">{Discovery}/Probe</a:Action><a:MessageID>{id}</a:MessageID><a:ReplyTo><a:Address>{Addressing}/role/anonymous</a:Address></a:ReplyTo><a:To s:mustUnderstand="1">urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To></s:Header><s:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></s:Body></s:Envelope>""";

        using var udp = new UdpClient(0);
        await udp.SendAsync(Encoding.UTF8.GetBytes(probe), target, ct);
        var found = new List<string>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(duration);
        try
        {
            while (true)
            {
                var r = await udp.ReceiveAsync(window.Token);
                XDocument doc;
                try { doc = XDocument.Parse(Encoding.UTF8.GetString(r.Buffer)); }
                catch (XmlException) { continue; }
                // Answers to other probes (or stray traffic) do not relate to this MessageID.
                if (doc.Descendants(Addressing + "RelatesTo").FirstOrDefault()?.Value.Trim() != id) continue;
                // A match may list several addresses (e.g. IPv4 and IPv6) for one device; the first stands for it.
                foreach (var x in doc.Descendants(Discovery + "XAddrs"))
                    if (x.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is { } addr && !found.Contains(addr))
                        found.Add(addr);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        return found;
    }
}
