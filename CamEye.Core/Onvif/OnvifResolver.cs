using System.Globalization;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CamEye.Core.Onvif;

public sealed record OnvifStream(string ProfileToken, string Name, string Uri);

public sealed record OnvifDevice(string Endpoint, string Manufacturer, string Model, IReadOnlyList<OnvifStream> Streams);

/// <summary>
/// Turns an ONVIF device service address into the camera's RTSP streams: GetDeviceInformation,
/// GetCapabilities (the Media address), GetProfiles, then GetStreamUri for each profile, as
/// SOAP 1.2 posts. A user name adds a WS-Security UsernameToken with a PasswordDigest.
/// </summary>
public static class OnvifResolver
{
    private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";
    private const string MessageSecurity = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0";
    private static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";

    /// <summary>Each call gives up after 10 s, which Summarize reports as a timeout.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<OnvifDevice> ResolveAsync(string url, string? user, string? pass, CancellationToken ct = default)
    {
        var endpoint = DeviceServiceUrl(url);
        var info = await CallAsync(endpoint, "<tds:GetDeviceInformation/>", user, pass, ct);
        var caps = await CallAsync(endpoint, "<tds:GetCapabilities><tds:Category>Media</tds:Category></tds:GetCapabilities>", user, pass, ct);
        // A device that names no Media address is asked on its device service address.
        var media = caps.Descendants(Tt + "Media").Elements(Tt + "XAddr").FirstOrDefault()?.Value.Trim() ?? endpoint;
        var profiles = await CallAsync(media, "<trt:GetProfiles/>", user, pass, ct);

        var streams = new List<OnvifStream>();
        foreach (var p in profiles.Descendants(Trt + "Profiles"))
        {
            var token = (string?)p.Attribute("token") ?? "";
            var answer = await CallAsync(media,
                "<trt:GetStreamUri><trt:StreamSetup><tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport></trt:StreamSetup>" +
                $"<trt:ProfileToken>{SecurityElement.Escape(token)}</trt:ProfileToken></trt:GetStreamUri>", user, pass, ct);
            var uri = answer.Descendants(Tt + "Uri").FirstOrDefault()?.Value.Trim();
            if (!string.IsNullOrEmpty(uri)) streams.Add(new OnvifStream(token, p.Element(Tt + "Name")?.Value ?? token, uri));
        }
        return new OnvifDevice(endpoint, info.Descendants(Tds + "Manufacturer").FirstOrDefault()?.Value ?? "",
            info.Descendants(Tds + "Model").FirstOrDefault()?.Value ?? "", streams);
    }

    /// <summary>One short line for the user about a failed resolve.</summary>
    public static string Summarize(Exception ex)
    {
        if (ex is AggregateException { InnerException: { } inner }) return Summarize(inner);
        switch (ex)
        {
            case OnvifFaultException f:
                return f.Subcodes.Contains("NotAuthorized") ? "not authorized (check user name and password)" : $"device fault: {f.Message}";
            case TimeoutException or TaskCanceledException { InnerException: TimeoutException }:
                return "timed out";
            case OperationCanceledException:
                return "cancelled";
            case HttpRequestException { StatusCode: { } code }:
                return $"HTTP {(int)code} {code}";
            case HttpRequestException { InnerException: SocketException s }:
                return s.SocketErrorCode == SocketError.ConnectionRefused ? "connection refused" : s.Message;
            case XmlException:
                return "not an ONVIF answer";
        }
        var line = ex.Message.Split('\n')[0].Trim();
        return line.Length > 120 ? line[..120] + "…" : line;
    }

    /// <summary>A bare host, host:port or an http URL without a path gets /onvif/device_service.</summary>
    private static string DeviceServiceUrl(string url)
    {
        var s = url.Trim();
        if (!s.Contains("://")) s = "http://" + s;
        var u = new Uri(s);
        return u.AbsolutePath is "" or "/" ? $"{u.Scheme}://{u.Authority}/onvif/device_service" : s;
    }

    /// <summary>Posts one SOAP 1.2 request and returns the answer's Body; a SOAP fault is thrown, even under HTTP 200.</summary>
    private static async Task<XElement> CallAsync(string address, string body, string? user, string? pass, CancellationToken ct)
    {
        var xml = $"""<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="{Env}" xmlns:tds="{Tds}" xmlns:trt="{Trt}" xmlns:tt="{Tt}"><s:Header>{Security(user, pass)}</s:Header><s:Body>{body}</s:Body></s:Envelope>""";
        using var content = new StringContent(xml, Encoding.UTF8, "application/soap+xml");
        using var resp = await Http.PostAsync(address, content, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        XElement? answer = null;
        // Error pages are often not XML; their HTTP status is reported instead.
        try { answer = XDocument.Parse(text).Root?.Element(Env + "Body"); }
        catch (XmlException) when (!resp.IsSuccessStatusCode) { }
        if (answer?.Element(Env + "Fault") is { } fault)
        {
            var subcodes = fault.Descendants(Env + "Subcode").Elements(Env + "Value")
                .Select(v => v.Value.Trim()).Select(v => v[(v.IndexOf(':') + 1)..]).ToArray();
            var reason = fault.Element(Env + "Reason")?.Elements(Env + "Text").FirstOrDefault()?.Value.Trim();
            throw new OnvifFaultException(subcodes, string.IsNullOrEmpty(reason) ? string.Join(" ", subcodes) : reason);
        }
        resp.EnsureSuccessStatusCode();
        return answer ?? throw new XmlException("no SOAP body");
    }

    /// <summary>Password digest = Base64(SHA1(nonce + created + password)), as the UsernameToken profile defines it.</summary>
    private static string Security(string? user, string? pass)
    {
        if (string.IsNullOrEmpty(user)) return "";
        var nonce = RandomNumberGenerator.GetBytes(16);
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var digest = SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created + pass)]);
        return $"""<wsse:Security s:mustUnderstand="1" xmlns:wsse="{Wsse}" xmlns:wsu="{Wsu}"><wsse:UsernameToken><wsse:Username>{SecurityElement.Escape(user)}</wsse:Username><wsse:Password Type="{TokenProfile}#PasswordDigest">{Convert.ToBase64String(digest)}</wsse:Password><wsse:Nonce EncodingType="{MessageSecurity}#Base64Binary">{Convert.ToBase64String(nonce)}</wsse:Nonce><wsu:Created>{created}</wsu:Created></wsse:UsernameToken></wsse:Security>""";
    }

    /// <summary>A SOAP fault from the device: the local names of its Subcodes (e.g. NotAuthorized) and its reason.</summary>
    private sealed class OnvifFaultException(string[] subcodes, string reason) : Exception(reason)
    {
        public string[] Subcodes { get; } = subcodes;
    }
}
