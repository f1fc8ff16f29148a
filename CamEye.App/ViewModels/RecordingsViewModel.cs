/*
 * Lists archived segments for a chosen camera and time window. Refresh rebuilds the camera filter
 * list with a leading "All cameras" entry whose Id is null, restores the previous selection when
 * its Id is still listed, and fills in unset dates. It then starts LoadAsync without awaiting it.
 * LoadAsync queries segments off the UI thread and reports progress and errors through Summary.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CamEye.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

/// <summary>Find archived footage by camera and date range.</summary>
public sealed partial class RecordingsViewModel : ObservableObject
{
    private readonly AppServices _svc;
    private readonly MainWindowViewModel _owner;

    public ObservableCollection<CamEyeFilter> Cameras { get; } = new();
    public ObservableCollection<RecordingItemViewModel> Items { get; } = new();

    [ObservableProperty] private CamEyeFilter? _selectedCamera;
    [ObservableProperty] private DateTimeOffset? _fromDate;
    [ObservableProperty] private DateTimeOffset? _toDate;
    [ObservableProperty] private string _summary = "";

    public RecordingsViewModel(AppServices svc, MainWindowViewModel owner)
    {
        _svc = svc;
        _owner = owner;
    }

    /// <summary>Reload the camera list and default the range to the last 24h.</summary>
    public void Refresh()
    {
        // Read before Clear, because clearing replaces the instance the selection pointed to; a
        // null Id matches the "All cameras" entry again.
        var prevId = SelectedCamera?.Id;
        Cameras.Clear();
        Cameras.Add(new CamEyeFilter(null, "All cameras"));
        foreach (var cam in _svc.Db.ListCameras())
            Cameras.Add(new CamEyeFilter(cam.Id, cam.Name));
        SelectedCamera = Cameras.FirstOrDefault(c => c.Id == prevId) ?? Cameras[0];

        // Only unset ends get defaults, so dates the user picked survive a refresh; with both
        // unset the window is now minus one day to now.
        ToDate ??= DateTimeOffset.Now;
        FromDate ??= ToDate.Value.AddDays(-1);
        // Discarding the task is safe here only because LoadAsync catches its own exceptions.
        _ = LoadAsync();
    }

    /// <summary>Query the index for matching segments.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        Summary = "loading…";
        try
        {
            var segments = await Task.Run(() => _svc.Db.ListSegments(
                SelectedCamera?.Id, FromDate?.UtcDateTime, ToDate?.UtcDateTime));
            var names = _svc.Db.ListCameras().ToDictionary(c => c.Id, c => c.Name);
            Items.Clear();
            foreach (var seg in segments)
            {
                // A segment whose camera is no longer listed leaves camName null and is shown as
                // "camera {id}".
                names.TryGetValue(seg.CameraId, out var camName);
                Items.Add(new RecordingItemViewModel(
                    _svc, seg, camName ?? $"camera {seg.CameraId}", _owner.Search));
            }
            Summary = $"{Items.Count} segment(s)";
        }
        catch (Exception ex)
        {
            Summary = "load failed: " + ex.Message;
        }
    }
}
