using Avalonia.Headless.XUnit;
using CamEye.App.Services;
using CamEye.App.ViewModels;
using CamEye.App.Views;
using CamEye.Core;
using CamEye.Core.Capture;

namespace CamEye.Tests;

/// <summary>The Discover dialog and the live preview against the camera stand-in.</summary>
[Collection("camera")]
public sealed class CameraJobTests(CameraStubFixture cam)
{
    private CameraConfig Expected => new()
    {
        Name = "CamEye Stub Test Pattern 640", Url = cam.RtspUrl, Username = cam.User, Password = cam.Pass,
        Vendor = "CamEye Stub", XAddr = cam.DeviceUrl, ProfileToken = "profile_1",
    };

    [Fact]
    public async Task ScanListsTheCameraAndUseHandsItOn()
    {
        CameraConfig? picked = null;
        var vm = new DiscoveryViewModel(c => picked = c) { Username = cam.User, Password = cam.Pass };
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(("1 camera(s) found", "Scan"), (vm.Status, vm.ScanLabel));
        vm.Results.Single().UseCommand.Execute(null);
        Assert.Equal(Expected, picked);
    }

    [Fact]
    public async Task ResolveByAddressListsTheCameraAndRefusesAnEmptyAddress()
    {
        var vm = new DiscoveryViewModel(_ => { }) { Username = cam.User, Password = cam.Pass };
        await vm.ResolveByAddressCommand.ExecuteAsync(null);
        Assert.Equal("type a camera address first", vm.Status);
        vm.Host = new Uri(cam.DeviceUrl).Authority;
        await vm.ResolveByAddressCommand.ExecuteAsync(null);
        Assert.Equal(cam.RtspUrl, vm.Results.Single().Stream);
    }

    [AvaloniaFact]
    public void PreviewResolvesOnvifAddressAndShowsLiveFrames()
    {
        var svc = AppServices.Create();
        var saved = Expected with { Url = cam.DeviceUrl, Enabled = false };
        saved.Id = svc.Db.UpsertCamera(saved);
        // A preview closed while its ONVIF lookup still runs must open no stream when the lookup ends.
        var closed = new PreviewWindow(svc, saved);
        closed.Show();
        closed.Close();
        var win = new PreviewWindow(svc, saved);
        win.Show();
        var vm = (LivePreviewViewModel)win.DataContext!;
        Assert.True(AppProfileTests.WaitUntil(() => vm.Status == "live" && vm.HasFrame, 30), vm.Status);
        Assert.Equal(cam.RtspUrl, svc.Db.ListCameras().Single(c => c.Id == saved.Id).Url);
        Assert.False(AppProfileTests.WaitUntil(() => ((LivePreviewViewModel)closed.DataContext!).Status == "live", 3));
        win.Close();
    }

    [Fact]
    public void PreviewWhoseFirstTryFailsGetsAFullStallLimitOnItsRetry()
    {
        // The rtsp timeout option is probed once per process, so the real ffmpeg is probed first.
        FfmpegArgs.DetectTimeoutFlag("ffmpeg");
        // An "ffmpeg" whose first run ends after 8 s without a picture, and whose retry sends its
        // first picture 6 s after it starts, 14 s or more after the stream was started.
        var ffmpeg = Path.Combine(TestProfile.NewDir("slowcam"), "ffmpeg");
        File.WriteAllText(ffmpeg, "#!/bin/sh\nif [ ! -e \"$0.ran\" ]; then touch \"$0.ran\"; sleep 8; exit 1; fi\n" +
                                  "sleep 6; while true; do printf '\\377\\330jpeg\\377\\331'; sleep 1; done\n");
        System.Diagnostics.Process.Start("chmod", ["+x", ffmpeg]).WaitForExit();
        using var stream = new PreviewStream(ffmpeg, cam.RtspUrl);
        var live = new ManualResetEventSlim();
        stream.StatusChanged += s => { if (s == "live") live.Set(); };
        stream.Start();
        Assert.True(live.Wait(TimeSpan.FromSeconds(25)), stream.LastError);
    }
}
