/*
 * Holds the main window's state: the camera list shown in the Cameras tab and the view models of
 * the Search, Recordings and Settings tabs, all built over one AppServices. Recorder status
 * reports arrive on recorder threads and are posted to the UI thread before they touch the list.
 * Adding or discovering a camera goes through the dialogs in AppServices, then stores, lists and
 * possibly starts the camera.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CamEye.App.Services;
using CamEye.Core;
using CamEye.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

/// <summary>The main window: the Cameras tab's list and the view models of the other tabs.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly AppServices _svc;

    public SearchViewModel Search { get; }
    public RecordingsViewModel Recordings { get; }
    public SettingsViewModel Settings { get; }
    public ObservableCollection<CameraItemViewModel> Cameras { get; } = new();

    /// <summary>0 Cameras, 1 Search, 2 Recordings, 3 Settings.</summary>
    [ObservableProperty] private int _selectedTabIndex;

    public MainWindowViewModel(AppServices svc)
    {
        _svc = svc;
        Search = new SearchViewModel(svc);
        Recordings = new RecordingsViewModel(svc, this);
        Settings = new SettingsViewModel(svc, this);
        // Recordings' Play reaches the Search player, and this handler then shows tab 1.
        Search.ShowRequested += () => SelectedTabIndex = 1;
        foreach (var cam in svc.Db.ListCameras()) Cameras.Add(new CameraItemViewModel(svc, cam));
        // This runs after the list is filled, because ApplyStatus drops the status of any camera
        // not listed.
        foreach (var st in svc.Recorder.GetStatuses()) ApplyStatus(st);
        // Recorder threads report states; the list is changed on the UI thread only.
        svc.Recorder.StatusChanged += st => Dispatcher.UIThread.Post(() => ApplyStatus(st));
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Each tab reloads from the database when it is shown. Tab 0 has nothing to reload.
        if (value == 1) Search.Refresh();
        else if (value == 2) Recordings.Refresh();
        else if (value == 3) Settings.Refresh();
    }

    private void ApplyStatus(CameraStatus st)
    {
        var item = Cameras.FirstOrDefault(c => c.Id == st.CameraId);
        if (item is null) return;
        item.State = st.State;
        item.Detail = st.Detail;
    }

    [RelayCommand]
    private async Task AddCameraAsync()
    {
        // Dialogs is assigned only after this view model is built, so commands do nothing until
        // then.
        if (_svc.Dialogs is null) return;
        var cam = await _svc.Dialogs.PromptAddCameraAsync(new CameraConfig());
        if (cam is not null) SaveCamera(cam);
    }

    [RelayCommand]
    private async Task DiscoverAsync()
    {
        if (_svc.Dialogs is null) return;
        var picked = await _svc.Dialogs.PromptDiscoverAsync("", "");
        if (picked is null) return;
        // A discovered camera opens in the Add dialog, so it can be edited before anything is
        // saved.
        var cam = await _svc.Dialogs.PromptAddCameraAsync(picked);
        if (cam is not null) SaveCamera(cam);
    }

    /// <summary>Stores the camera, lists it and starts recording it when it is enabled.</summary>
    private void SaveCamera(CameraConfig cam)
    {
        // The Id from the store is set before the item is created, so status reports keyed by that
        // Id find it.
        cam.Id = _svc.Db.UpsertCamera(cam);
        Cameras.Add(new CameraItemViewModel(_svc, cam));
        if (cam.Enabled) _svc.Recorder.Start(cam);
    }
}
