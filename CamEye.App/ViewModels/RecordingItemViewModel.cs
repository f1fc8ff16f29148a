/*
 * Presents one recorded segment as display strings and offers two actions on it: play it in the
 * Search tab's player, or open the file with the desktop's default application.
 */
using System;
using System.Globalization;
using CamEye.App.Services;
using CamEye.Core;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

/// <summary>One recorded segment in the Recordings list.</summary>
public sealed partial class RecordingItemViewModel
{
    private readonly RecordingSegment _seg;
    private readonly SearchViewModel _search;

    public RecordingItemViewModel(AppServices svc, RecordingSegment seg, string cameraName, SearchViewModel search)
    {
        _seg = seg;
        _search = search;
        CameraName = cameraName;
        // StartUtc is parsed as an invariant timestamp and shown in local time.
        Started = DateTimeOffset.Parse(seg.StartUtc, CultureInfo.InvariantCulture).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        // Whole seconds are shown. For example, 125.4 s gives "2:05", and 3725 s switches to the
        // hour format as "1:02:05".
        Duration = TimeSpan.FromSeconds(Math.Round(seg.DurationSec)).ToString(seg.DurationSec >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        // Sizes are in binary megabytes; 5242880 bytes shows as "5.0 MB".
        Size = $"{seg.SizeBytes / 1024.0 / 1024:0.0} MB";
    }

    public string CameraName { get; }
    public string Started { get; }
    public string Duration { get; }
    public string Size { get; }

    /// <summary>Plays the segment in the Search tab's player, which brings that tab forward.</summary>
    [RelayCommand]
    private void Play() => _search.PlaySegment(_seg, CameraName);

    [RelayCommand]
    private void Open()
    {
        try
        {
            // If the launcher fails, the error is swallowed and the row shows nothing.
            DesktopLauncher.Open(_seg.RelPath);
        }
        catch
        {
        }
    }
}
