// CameraStub stands in for an IP camera device; it is not a real camera. On 127.0.0.1 only it serves
// a live H.264 test picture over RTSP (Gst.cs), the ONVIF device and media calls CamEye makes over
// HTTP (OnvifService.cs) and WS-Discovery answers over UDP (Discovery.cs).
// Usage: dotnet CameraStub.dll [--rtsp-port 8554] [--http-port 8080] [--wsd-port 3702] [--user U --pass P]
// A port of 0 picks a free one; the ready line gives the addresses in use.
using System.Net;
using System.Net.Sockets;
using CameraStub;

var opts = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string fallback) => opts.TryGetValue(name, out var v) ? v : fallback;

var rtspPort = Gst.StartRtsp(int.Parse(Opt("rtsp-port", "8554")));
var http = new TcpListener(IPAddress.Loopback, int.Parse(Opt("http-port", "8080")));
http.Start();
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(Opt("wsd-port", "3702"))));

var onvif = new OnvifService(((IPEndPoint)http.LocalEndpoint).Port, $"rtsp://127.0.0.1:{rtspPort}/stream", Opt("user", ""), Opt("pass", ""));
_ = onvif.ServeAsync(http);
_ = Discovery.ServeAsync(udp, onvif.DeviceUrl);

Console.WriteLine($"CameraStub ready {onvif.RtspUrl} {onvif.DeviceUrl} {udp.Client.LocalEndPoint}");
Gst.Run();
