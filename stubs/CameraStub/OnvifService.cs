// Stand-in for an IP camera's ONVIF device and media services: SOAP 1.2 over a small HTTP/1.1
// server on 127.0.0.1 answering GetDeviceInformation, GetCapabilities, GetProfiles and GetStreamUri
// with this process's own addresses. Part of CameraStub, which is not a real camera.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CameraStub;

internal sealed class OnvifService(int port, string rtspUrl, string user, string pass)
{
    public const string Manufacturer = "CamEye Stub", Model = "Test Pattern 640";
    private const string Profile = "profile_1";
    private const string Ns = """xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:tds="http://www.onvif.org/ver10/device/wsdl" xmlns:trt="http://www.onvif.org/ver10/media/wsdl" xmlns:tt="http://www.onvif.org/ver10/schema" xmlns:ter="http://www.onvif.org/ver10/error" """;
    private static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    public string RtspUrl => rtspUrl;
    public string DeviceUrl => $"http://127.0.0.1:{port}/onvif/device_service";
    private string MediaUrl => $"http://127.0.0.1:{port}/onvif/media_service";

    public async Task ServeAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await HandleAsync(client.GetStream()); }
                    catch (IOException) { }
            });
        }
    }

    /// <summary>Reads one request (headers, then Content-Length bytes), answers it and closes.</summary>
    private async Task HandleAsync(NetworkStream net)
    {
        // Only one request is read on each connection, which closes after the answer, where
        // HTTP/1.1 keeps connections open by default; a body must come with Content-Length,
        // because a chunked body is not decoded and is then parsed as empty.
        var buf = new List<byte>();
        var chunk = new byte[8192];
        int end, length = 0;
        while (true)
        {
            var text = Encoding.Latin1.GetString(buf.ToArray());
            end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                var m = Regex.Match(text[..end], @"(?im)^content-length:\s*(\d+)");
                length = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                if (buf.Count >= end + 4 + length) break;
            }
            var n = await net.ReadAsync(chunk);
            if (n == 0) return;
            buf.AddRange(chunk.AsSpan(0, n));
        }
        var head = Encoding.Latin1.GetString(buf.ToArray(), 0, end);
        var path = head.Split(' ')[1];
        var (status, body) = path is "/onvif/device_service" or "/onvif/media_service"
            ? Answer(Encoding.UTF8.GetString(buf.ToArray(), end + 4, length))
            : ("404 Not Found", "");
        var bytes = Encoding.UTF8.GetBytes(body);
        var header = $"HTTP/1.1 {status}\r\nContent-Type: application/soap+xml; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await net.WriteAsync(Encoding.ASCII.GetBytes(header));
        await net.WriteAsync(bytes);
    }

    /// <summary>The answer to one SOAP request, chosen by the name of the Body's first element.</summary>
    private (string Status, string Xml) Answer(string request)
    {
        XDocument doc;
        try { doc = XDocument.Parse(request); }
        catch (XmlException) { return Fault("s:Sender", "ter:WellFormed", "Malformed request"); }
        // When a user is set, every call needs a matching UsernameToken. Only the four calls below
        // are answered, so GetSystemDateAndTime, which ONVIF devices answer without credentials,
        // gets a fault.
        if (!Authorized(doc)) return Fault("s:Sender", "ter:NotAuthorized", "Sender not Authorized");
        var call = doc.Root?.Element(Env + "Body")?.Elements().FirstOrDefault();
        // Device information is fixed: firmware 1.0, hardware id stub and the HTTP port as serial
        // number, where a camera reports its own.
        return call?.Name.LocalName switch
        {
            "GetDeviceInformation" => Ok($"<tds:GetDeviceInformationResponse><tds:Manufacturer>{Manufacturer}</tds:Manufacturer><tds:Model>{Model}</tds:Model><tds:FirmwareVersion>1.0</tds:FirmwareVersion><tds:SerialNumber>{port}</tds:SerialNumber><tds:HardwareId>stub</tds:HardwareId></tds:GetDeviceInformationResponse>"),
            "GetCapabilities" => Ok($"<tds:GetCapabilitiesResponse><tds:Capabilities><tt:Device><tt:XAddr>{DeviceUrl}</tt:XAddr></tt:Device><tt:Media><tt:XAddr>{MediaUrl}</tt:XAddr><tt:StreamingCapabilities><tt:RTPMulticast>false</tt:RTPMulticast><tt:RTP_TCP>true</tt:RTP_TCP><tt:RTP_RTSP_TCP>true</tt:RTP_RTSP_TCP></tt:StreamingCapabilities></tt:Media></tds:Capabilities></tds:GetCapabilitiesResponse>"),
            "GetProfiles" => Ok($"""<trt:GetProfilesResponse><trt:Profiles token="{Profile}" fixed="true"><tt:Name>MainStream</tt:Name><tt:VideoEncoderConfiguration token="encoder_1"><tt:Name>H264</tt:Name><tt:UseCount>1</tt:UseCount><tt:Encoding>H264</tt:Encoding><tt:Resolution><tt:Width>{Gst.Width}</tt:Width><tt:Height>{Gst.Height}</tt:Height></tt:Resolution><tt:RateControl><tt:FrameRateLimit>{Gst.Fps}</tt:FrameRateLimit></tt:RateControl></tt:VideoEncoderConfiguration></trt:Profiles></trt:GetProfilesResponse>"""),
            "GetStreamUri" => StreamUri(call),
            _ => Fault("s:Receiver", "ter:ActionNotSupported", $"{call?.Name.LocalName} is not supported"),
        };
    }

    /// <summary>Only RTSP for the one profile is served; anything else is refused as ONVIF does.</summary>
    private (string, string) StreamUri(XElement call)
    {
        var token = call.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProfileToken")?.Value.Trim();
        if (token != Profile) return Fault("s:Sender", "ter:InvalidArgVal", $"No profile {System.Security.SecurityElement.Escape(token)}");
        var protocol = call.Descendants().FirstOrDefault(e => e.Name.LocalName == "Protocol")?.Value.Trim();
        if (protocol is not ("RTSP" or null)) return Fault("s:Sender", "ter:InvalidArgVal", $"Transport {System.Security.SecurityElement.Escape(protocol)} is not supported");
        return Ok($"<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>{rtspUrl}</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect><tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri></trt:GetStreamUriResponse>");
    }

    /// <summary>Without a user every request passes; with one, the UsernameToken digest must match Base64(SHA1(nonce + created + password)).</summary>
    private bool Authorized(XDocument doc)
    {
        if (user == "") return true;
        var token = doc.Descendants(Wsse + "UsernameToken").FirstOrDefault();
        if (token?.Element(Wsse + "Username")?.Value != user) return false;
        try
        {
            var nonce = Convert.FromBase64String(token.Element(Wsse + "Nonce")?.Value ?? "");
            var created = token.Element(Wsu + "Created")?.Value ?? "";
            var digest = SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created + pass)]);
            return Convert.ToBase64String(digest) == token.Element(Wsse + "Password")?.Value.Trim();
        }
        catch (FormatException) { return false; }
    }

    private static (string, string) Ok(string body) => ("200 OK", Envelope(body));

    private static (string, string) Fault(string code, string subcode, string reason) => ("400 Bad Request",
        Envelope($"""<s:Fault><s:Code><s:Value>{code}</s:Value><s:Subcode><s:Value>{subcode}</s:Value></s:Subcode></s:Code><s:Reason><s:Text xml:lang="en">{reason}</s:Text></s:Reason></s:Fault>"""));

    private static string Envelope(string body) => $"""<?xml version="1.0" encoding="utf-8"?><s:Envelope {Ns}><s:Body>{body}</s:Body></s:Envelope>""";
}
