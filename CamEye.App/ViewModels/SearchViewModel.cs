using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CamEye.App.Services;
using CamEye.Core;
using CamEye.Core.Capture;
using CamEye.Core.Detection;
using CamEye.Core.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

/// <summary>Find detections by class, colour, camera, dates and confidence, and play their footage.</summary>
public sealed partial class SearchViewModel : ObservableObject
{
    private const string Any = "Any";
    private readonly AppServices _svc;
    private SegmentPlayer? _player;
    private RecordingSegment? _segment;
    private string _cameraName = "";

    public IReadOnlyList<string> Classes { get; } = [Any, .. CocoClasses.Tracked];
    public IReadOnlyList<string> Colors { get; } = [Any, .. ColorClassifier.Names];
    public ObservableCollection<CamEyeFilter> Cameras { get; } = new();
    public ObservableCollection<SearchHitViewModel> Results { get; } = new();

    [ObservableProperty] private string _selectedClass = Any;
    [ObservableProperty] private string _selectedColor = Any;
    [ObservableProperty] private CamEyeFilter? _selectedCamera;
    [ObservableProperty] private DateTimeOffset? _fromDate;
    [ObservableProperty] private DateTimeOffset? _toDate;
    [ObservableProperty] private double _minConfidence;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private SearchHitViewModel? _selectedHit;
    [ObservableProperty] private string _previewStatus = "Select a detection to play its recording.";
    [ObservableProperty] private Bitmap? _previewFrame;

    /// <summary>Asks the window to bring the Search tab forward (a recording was sent to the player).</summary>
    public event Action? ShowRequested;

    public SearchViewModel(AppServices svc)
    {
        _svc = svc;
        _minConfidence = svc.Settings.ConfidenceThreshold;
    }

    /// <summary>Reload the camera list, keeping the chosen camera while it exists.</summary>
    public void Refresh()
    {
        var prevId = SelectedCamera?.Id;
        Cameras.Clear();
        // The null-Id entry is always at index 0 and means no camera filter.
        Cameras.Add(new CamEyeFilter(null, "All cameras"));
        foreach (var cam in _svc.Db.ListCameras())
            Cameras.Add(new CamEyeFilter(cam.Id, cam.Name));
        SelectedCamera = Cameras.FirstOrDefault(c => c.Id == prevId) ?? Cameras[0];
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        Summary = "searching…";
        try
        {
            // The dates are whole days: From from its midnight, To through the end of its day.
            var filters = new SearchFilters
            {
                ClassName = SelectedClass is null or Any ? null : SelectedClass,
                Color = SelectedColor is null or Any ? null : SelectedColor,
                CameraId = SelectedCamera?.Id,
                FromUtc = FromDate is { } f ? new DateTimeOffset(f.Date, f.Offset).UtcDateTime : null,
                ToUtc = ToDate is { } t ? new DateTimeOffset(t.Date.AddDays(1), t.Offset).UtcDateTime : null,
                MinConfidence = (float)MinConfidence,
            };
            // The query and the thumbnail decoding run off the UI thread; Results is filled after
            // the await, on the caller's context.
            var hits = await Task.Run(() => _svc.Db.Search(filters).Select(ev => new SearchHitViewModel(ev)).ToList());
            Results.Clear();
            foreach (var h in hits) Results.Add(h);
            Summary = $"{hits.Count} detection(s)";
        }
        catch (Exception ex)
        {
            Summary = "search failed: " + ex.Message;
        }
    }

    /// <summary>Loads the camera's segment covering the hit's time and plays it from that moment.</summary>
    partial void OnSelectedHitChanged(SearchHitViewModel? value)
    {
        if (value is null) return;
        var t = value.Time.UtcDateTime;
        var seg = _svc.Db.ListSegments(value.Event.CameraId, t, t).FirstOrDefault();
        if (seg is null || !File.Exists(seg.RelPath))
        {
            StopPlayer();
            PreviewStatus = $"{value.CameraName} · {value.LocalTime} · the recording is not available (yet)";
            return;
        }
        Play(seg, value.CameraName, (value.Time - Start(seg)).TotalSeconds);
    }

    /// <summary>Plays a segment from its start and asks for the Search tab (the Recordings tab's Play).</summary>
    public void PlaySegment(RecordingSegment seg, string cameraName)
    {
        SelectedHit = null;
        Play(seg, cameraName, 0);
        ShowRequested?.Invoke();
    }

    private void Play(RecordingSegment seg, string cameraName, double offset)
    {
        StopPlayer();
        var ff = _svc.Recorder.EnsureFfmpeg();
        if (ff is null)
        {
            PreviewStatus = _svc.Recorder.LastError ?? "ffmpeg not found";
            return;
        }
        _segment = seg;
        _cameraName = cameraName;
        var p = new SegmentPlayer(ff, seg.RelPath, _svc.Settings.PreviewFps);
        // Both events come from the player's thread and are posted to the UI thread; posts of a
        // player that was replaced or paused meanwhile are dropped there.
        p.FrameReady += b => Dispatcher.UIThread.Post(() =>
        {
            if (p != _player || !p.IsPlaying) return;
            try { PreviewFrame = new Bitmap(new MemoryStream(b)); }
            catch { /* keep showing last good frame if a bad frame lands */ }
            PreviewStatus = Describe(p, "playing");
        });
        p.StatusChanged += s => Dispatcher.UIThread.Post(() =>
        {
            if (p == _player) PreviewStatus = Describe(p, s);
        });
        _player = p;
        p.Play(Math.Clamp(offset, 0, seg.DurationSec));
    }

    /// <summary>What plays and where, e.g. "Door · 2025-01-02 10:00:00 · playing 01:12 / 05:00".</summary>
    private string Describe(SegmentPlayer p, string state) =>
        $"{_cameraName} · {Start(_segment!).ToLocalTime():yyyy-MM-dd HH:mm:ss} · {state} {Clock(p.Position)} / {Clock(_segment!.DurationSec)}";

    private static string Clock(double sec) => TimeSpan.FromSeconds(Math.Floor(sec)).ToString(@"mm\:ss");

    private static DateTimeOffset Start(RecordingSegment seg) =>
        DateTimeOffset.Parse(seg.StartUtc, CultureInfo.InvariantCulture);

    private void StopPlayer()
    {
        _player?.Dispose();
        _player = null;
        _segment = null;
        PreviewFrame = null;
    }

    [RelayCommand]
    private void TogglePlayback()
    {
        if (_player is null) return;
        if (_player.IsPlaying) _player.Pause();
        else _player.Resume();
    }

    [RelayCommand]
    private void OpenRecording()
    {
        if (_segment is null) return;
        try
        {
            DesktopLauncher.Open(_segment.RelPath);
        }
        catch (Exception ex)
        {
            PreviewStatus = "could not open the recording: " + ex.Message;
        }
    }

    /// <summary>Pauses and copies the 20 s around the player's position (kept inside the segment) to StorageDir/clips.</summary>
    [RelayCommand]
    private async Task ExtractClipAsync()
    {
        if (_player is null || _segment is null) return;
        var ff = _svc.Recorder.EnsureFfmpeg();
        if (ff is null)
        {
            PreviewStatus = _svc.Recorder.LastError ?? "ffmpeg not found";
            return;
        }
        // Pausing holds the position the clip is cut around and keeps the result on screen.
        _player.Pause();
        var seg = _segment;
        // Example: at 0:04 of a 5:00 segment the clip is 0:00–0:20; at 4:55 it is 4:40–5:00.
        var from = Math.Max(0, Math.Min(_player.Position - 10, seg.DurationSec - 20));
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(_cameraName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        var dir = Path.Combine(_svc.Settings.StorageDir, "clips");
        var dest = Path.Combine(dir, $"{name}_{Start(seg).AddSeconds(from).ToLocalTime():yyyyMMdd_HHmmss}.mp4");
        PreviewStatus = "extracting clip…";
        var error = await Task.Run(() =>
        {
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { return ex.Message; }
            return SegmentPlayer.ExtractClip(ff, seg.RelPath, from, 20, dest);
        });
        PreviewStatus = error is null ? "clip saved: " + dest : "extract failed: " + error;
    }
}
