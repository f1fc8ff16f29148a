using CamEye.App.Services;
using CamEye.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

/// <summary>One camera in the Cameras tab, with its live recording state.</summary>
public sealed partial class CameraItemViewModel : ObservableObject
{
    private readonly AppServices _svc;
    private readonly CameraConfig _cam;

    public CameraItemViewModel(AppServices svc, CameraConfig cam)
    {
        _svc = svc;
        _cam = cam;
    }

    public long Id => _cam.Id;
    public string Name => _cam.Name;
    public string Url => _cam.RedactedUrl;

    [ObservableProperty] private string _state = "stopped";
    [ObservableProperty] private string _detail = "";

    [RelayCommand]
    private void Preview() => _svc.Dialogs?.ShowLivePreview(_cam);

    [RelayCommand]
    private void Start() => _svc.Recorder.Start(_cam);

    /// <summary>Stopping waits for ffmpeg and registers the last segment, so it runs off the UI thread.</summary>
    [RelayCommand]
    private Task StopAsync() => Task.Run(() => _svc.Recorder.Stop(_cam.Id));
}
