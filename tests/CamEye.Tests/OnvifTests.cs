/*
 * Tests ONVIF resolution and WS-Discovery against the camera stub that the "camera" collection
 * fixture shares, which supplies the device URL, RTSP URL and credentials. Given only host:port,
 * resolution must rebuild the full device service URL, read the manufacturer and find exactly one
 * stream. Each of three failure kinds must reduce to a summary line with a known prefix.
 */
using CamEye.Core.Onvif;
using Xunit;

namespace CamEye.Tests;

[Collection("camera")]
public sealed class OnvifTests(CameraStubFixture cam)
{
    [Fact]
    public async Task ResolveCompletesHostPortAndFindsTheRtspStream()
    {
        var device = await OnvifResolver.ResolveAsync(new Uri(cam.DeviceUrl).Authority, cam.User, cam.Pass);
        Assert.Equal((cam.DeviceUrl, "CamEye Stub"), (device.Endpoint, device.Manufacturer));
        Assert.Equal(cam.RtspUrl, Assert.Single(device.Streams).Uri);
    }

    /// <summary>
    /// The {0} placeholder receives the stub's host:port. Port 1 on loopback is expected to have no
    /// listener.
    /// </summary>
    [Theory]
    [InlineData("{0}", "wrong", "not authorized")]
    [InlineData("http://{0}/nothing", "secret", "HTTP 404")]
    [InlineData("127.0.0.1:1", "secret", "connection refused")]
    public async Task FailuresAreSummarizedInOneLine(string url, string pass, string expected)
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(() =>
            OnvifResolver.ResolveAsync(string.Format(url, new Uri(cam.DeviceUrl).Authority), cam.User, pass));
        Assert.StartsWith(expected, OnvifResolver.Summarize(ex));
    }

    [Fact]
    public async Task ProbeFindsTheDeviceServiceAddress()
    {
        // Waits one second for replies, and the stub's device address must be the only one
        // returned.
        Assert.Equal([cam.DeviceUrl], await WsDiscovery.ProbeAsync(TimeSpan.FromSeconds(1)));
    }
}
