/*
 * Edits application settings through bindable copies of each value, loaded from the shared
 * services when constructed. Save trims and clamps the edits, writes them into the same settings
 * object and persists it, then resets the recorder, clears its statuses and calls Refresh. Refresh
 * probes ffmpeg and the detection model through the recorder and adds database totals to a
 * multi-line Status text. Another command opens the storage folder in the platform file browser,
 * creating it first.
 */
using System.Diagnostics;
using System.IO;
using CamEye.App.Services;
using CamEye.Core.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppServices _svc;
    private readonly MainWindowViewModel _owner;

    [ObservableProperty]
    private string _storageDir;

    [ObservableProperty]
    private string _ffmpegPath;

    [ObservableProperty]
    private string _modelPath;

    [ObservableProperty]
    private int _segmentSeconds;

    [ObservableProperty]
    private int _sampleIntervalSec;

    [ObservableProperty]
    private float _confidenceThreshold;

    [ObservableProperty]
    private bool _reencodeVideo;

    [ObservableProperty]
    private int _onnxThreads;

    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Backing fields are set directly, so loading raises no property-change notifications.
    /// </summary>
    public SettingsViewModel(AppServices svc, MainWindowViewModel owner)
    {
        _svc = svc;
        _owner = owner;
        _storageDir = svc.Settings.StorageDir;
        _ffmpegPath = svc.Settings.FfmpegPath;
        _modelPath = svc.Settings.ModelPath;
        _segmentSeconds = svc.Settings.SegmentSeconds;
        _sampleIntervalSec = svc.Settings.SampleIntervalSec;
        _confidenceThreshold = svc.Settings.ConfidenceThreshold;
        _reencodeVideo = svc.Settings.ReencodeVideo;
        _onnxThreads = svc.Settings.OnnxThreads;
    }

    public void Refresh()
    {
        var lines = new List<string>();
        // When a probe returns null, the recorder's LastError is shown, or a fixed message if it
        // has none.
        if (_svc.Recorder.EnsureFfmpeg() is null)
        {
            lines.Add(_svc.Recorder.LastError ?? "ffmpeg not found");
        }
        else
        {
            lines.Add(_svc.Recorder.FfmpegInfo);
        }

        if (_svc.Recorder.EnsureDetector() is null)
        {
            lines.Add(_svc.Recorder.LastError ?? "model not loaded");
        }
        else
        {
            lines.Add("detection model: OK");
        }

        var (det, today, segs, bytes) = _svc.Db.GetStats();
        // Bytes become GB by dividing by 1024 three times, e.g. 1610612736 bytes shows as 1.50 GB.
        lines.Add($"{det} detections ({today} today) · {segs} segments · {bytes / 1024.0 / 1024 / 1024:0.00} GB");
        Status = string.Join("\n", lines);
    }

    [RelayCommand]
    private void Save()
    {
        var s = _svc.Settings;
        s.StorageDir = StorageDir.Trim();
        s.FfmpegPath = FfmpegPath.Trim();
        s.ModelPath = ModelPath.Trim();
        // Out-of-range input is pulled to the nearest bound, e.g. 10 saves as 30 and 7200 as 3600;
        // the view model's own properties keep the unclamped value.
        s.SegmentSeconds = Math.Clamp(SegmentSeconds, 30, 3600);
        s.SampleIntervalSec = Math.Clamp(SampleIntervalSec, 1, 60);
        s.ConfidenceThreshold = Math.Clamp(ConfidenceThreshold, 0.05f, 0.95f);
        s.ReencodeVideo = ReencodeVideo;
        // A negative thread count is stored as 0.
        s.OnnxThreads = Math.Max(0, OnnxThreads);
        SettingsStore.Save(s);
        // Runs after persisting, and Refresh comes last so its probes follow the reset.
        _svc.Recorder.ResetPathsAndModel();
        _svc.Recorder.ClearStatuses();
        Refresh();
    }

    [RelayCommand]
    private void OpenStorageFolder()
    {
        // Any failure creating the folder or starting the browser is caught and ignored, with no
        // Status change.
        try
        {
            // Uses the edited StorageDir, even if it has not been saved yet.
            if (!Directory.Exists(StorageDir))
            {
                Directory.CreateDirectory(StorageDir);
            }

            // ArgumentList passes the path as one argument, so spaces in it need no quoting.
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { StorageDir } });
            }
            else
            {
                Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { StorageDir } });
            }
        }
        catch
        {
        }
    }
}
