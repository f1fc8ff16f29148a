using System.Diagnostics;
using CamEye.Core.Onvif;
using Xunit;

namespace CamEye.Tests;

[CollectionDefinition("camera")]
public sealed class CameraCollection : ICollectionFixture<CameraStubFixture>;

/// <summary>
/// One camera stand-in (stubs/CameraStub) for the "camera" collection, on free ports, with user
/// admin and password secret; WS-Discovery probes go to it through WsDiscovery.EndpointVariable.
/// </summary>
public sealed class CameraStubFixture : IDisposable
{
    private readonly Process _stub;
    public string User => "admin";
    public string Pass => "secret";
    /// <summary>rtsp://127.0.0.1:port/stream, without credentials (the RTSP side takes any).</summary>
    public string RtspUrl { get; }
    /// <summary>http://127.0.0.1:port/onvif/device_service</summary>
    public string DeviceUrl { get; }

    public CameraStubFixture()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "CameraStub.dll");
        _stub = Process.Start(new ProcessStartInfo("dotnet",
            [dll, "--rtsp-port", "0", "--http-port", "0", "--wsd-port", "0", "--user", User, "--pass", Pass])
            { RedirectStandardOutput = true })!;
        // The ready line: "CameraStub ready <rtsp url> <device url> <wsd ip:port>".
        string[]? ready = null;
        try { ready = _stub.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result?.Split(' '); }
        catch (AggregateException) { }
        if (ready is not [_, "ready", var rtsp, var device, var wsd]) { Dispose(); throw new InvalidOperationException("CameraStub did not start"); }
        (RtspUrl, DeviceUrl) = (rtsp, device);
        Environment.SetEnvironmentVariable(WsDiscovery.EndpointVariable, wsd);
    }

    public void Dispose()
    {
        _stub.Kill(true);
        _stub.Dispose();
    }
}
