using Avalonia.Headless.XUnit;
using CamEye.App.Services;
using CamEye.App.ViewModels;
using CamEye.App.Views;
using CamEye.Core;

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
        var win = new PreviewWindow(svc, saved);
        win.Show();
        var vm = (LivePreviewViewModel)win.DataContext!;
        Assert.True(AppProfileTests.WaitUntil(() => vm.Status == "live" && vm.HasFrame, 30), vm.Status);
        Assert.Equal(cam.RtspUrl, svc.Db.ListCameras().Single(c => c.Id == saved.Id).Url);
        win.Close();
    }
}
