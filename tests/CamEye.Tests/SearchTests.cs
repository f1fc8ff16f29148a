/*
 * Tests the Search and Recordings view models over the shared profile database. Each test inserts
 * cameras, detections and segments on its own days, then sets filter properties and runs commands
 * as the UI would. Playback is followed by polling the preview status and frame. Real MP4 segments
 * come from ffmpeg, and clip lengths are measured with ffprobe.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using CamEye.App.Services;
using CamEye.App.ViewModels;
using CamEye.Core;
using Xunit;

namespace CamEye.Tests;

/// <summary>The Search and Recordings tabs over a database the tests fill, with real MP4 segments.</summary>
[Collection("profile")]
public class SearchTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets fresh services and a fresh
    /// main view model.
    /// </summary>
    private readonly AppServices _svc = AppServices.Create();
    private readonly MainWindowViewModel _mw;
    /// <summary>
    /// The counter is shared by all instances. Each instance moves its day three days further on:
    /// the first gets the base plus 3 days, the second plus 6. Tests reach at most two days past
    /// their own day, so their rows never mix.
    /// </summary>
    private static int _n;
    /// <summary>Local noon of days no other test uses, so "All cameras" sees only this test's rows.</summary>
    private readonly DateTimeOffset _day = new(new DateTime(2001, 1, 1, 12, 0, 0).AddDays(3 * Interlocked.Increment(ref _n)));

    public SearchTests() => _mw = new MainWindowViewModel(_svc);

    /// <summary>
    /// Every camera gets the same URL. The returned row id is what Detect and Segment take.
    /// </summary>
    private long Cam(string name) => _svc.Db.UpsertCamera(new CameraConfig { Name = name, Url = "rtsp://127.0.0.1/x" });

    /// <summary>
    /// The timestamp is stored as a round-trip UTC string. An empty thumb means the hit has no
    /// thumbnail.
    /// </summary>
    private void Detect(long cam, DateTimeOffset t, string cls, string color, float conf, string thumb = "") =>
        _svc.Db.InsertDetection(new DetectionEvent
        {
            CameraId = cam, CameraName = "c" + cam, TimestampUtc = t.UtcDateTime.ToString("o"),
            ClassName = cls, Color = color, Confidence = conf, ThumbRelPath = thumb,
        });

    private RecordingSegment Segment(long cam, DateTimeOffset start, string path = "none.mp4", double sec = 30)
    {
        // The default path "none.mp4" gets a fresh GUID prefix, so repeated calls create distinct
        // rows for files that do not exist.
        var seg = new RecordingSegment
        {
            CameraId = cam, StartUtc = start.UtcDateTime.ToString("o"), EndUtc = start.AddSeconds(sec).UtcDateTime.ToString("o"),
            RelPath = path == "none.mp4" ? Guid.NewGuid() + path : path, DurationSec = sec,
        };
        _svc.Db.UpsertSegment(seg);
        return seg;
    }

    private static string Run(string exe, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full pipe cannot block the child. The
        // exit code is not checked here.
        p.WaitForExit();
        return o;
    }

    /// <summary>A 30 s 10 fps test picture with a keyframe every second.</summary>
    private static string Mp4()
    {
        // Every call writes into a new folder, so tests never share a file.
        var f = Path.Combine(TestProfile.NewDir("seg"), "20010101_120000.mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10", "-t", "30", "-g", "10", "-pix_fmt", "yuv420p", f);
        return f;
    }

    private static async Task Until(Func<bool> cond)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        // Polls every 50 ms and fails with "timed out" after 15 s instead of hanging.
        while (!cond()) { Assert.True(DateTime.UtcNow < end, "timed out"); await Task.Delay(50); }
    }

    /// <summary>
    /// Rows: A car red 0.9 and A person 0.5 three hours later on the day, then B car blue 0.8 and B
    /// dog 0.3 on the next day. A minimum of 0.35 drops the dog, so "Any" over two days gives 3,
    /// and B alone gives 1.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Any", "Any", null, 1, 3)]   // 0.3 is under the min confidence
    [InlineData("car", "Any", null, 1, 2)]
    [InlineData("Any", "red", null, 1, 1)]
    [InlineData("Any", "Any", "B", 1, 1)]
    [InlineData("Any", "Any", null, 0, 2)]   // To on the first day takes that whole day only
    public async Task Search_filters_narrow_the_hits(string cls, string color, string? cam, int toDays, int expected)
    {
        long a = Cam("A"), b = Cam("B");
        Detect(a, _day, "car", "red", 0.9f);
        Detect(a, _day.AddHours(3), "person", "", 0.5f);
        Detect(b, _day.AddDays(1), "car", "blue", 0.8f);
        Detect(b, _day.AddDays(1), "dog", "", 0.3f);
        var vm = _mw.Search;
        _mw.SelectedTabIndex = 1;
        (vm.SelectedClass, vm.SelectedColor, vm.FromDate, vm.ToDate, vm.MinConfidence) = (cls, color, _day, _day.AddDays(toDays), 0.35);
        // Only the null check matters; any non-null value selects camera B.
        if (cam is not null) vm.SelectedCamera = vm.Cameras.Single(c => c.Id == b);
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal($"{expected} detection(s)", vm.Summary);
        Assert.Equal(expected, vm.Results.Count);
    }

    [AvaloniaFact]
    public async Task Selected_hit_plays_pauses_resumes_extracts_and_reports_missing_recording()
    {
        var mp4 = Mp4();
        var thumb = mp4 + ".jpg";
        Run("ffmpeg", "-v", "error", "-i", mp4, "-frames:v", "1", thumb);
        var cam = Cam("Door");
        Segment(cam, _day, mp4);
        Detect(cam, _day.AddSeconds(5), "person", "", 0.9f, thumb);
        // This hit falls 100 s in, past the 30 s segment, so it has no recording. Being newest, it
        // becomes Results[0].
        Detect(cam, _day.AddSeconds(100), "person", "", 0.9f);
        var vm = _mw.Search;
        _mw.SelectedTabIndex = 1;
        (vm.SelectedCamera, vm.MinConfidence) = (vm.Cameras.Single(c => c.Id == cam), 0.35);
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.NotNull(vm.Results[1].Thumbnail);

        vm.SelectedHit = vm.Results[1];
        // Reads the two-digit number just before " /" in the status. Waiting until it reaches 6
        // shows playback ran past the hit at 5 s.
        int Pos() => int.Parse(Regex.Match(vm.PreviewStatus, @"(\d\d) /").Groups[1].Value);
        await Until(() => vm.PreviewFrame is not null && vm.PreviewStatus.Contains("playing") && Pos() >= 6);
        vm.TogglePlaybackCommand.Execute(null);
        await Until(() => vm.PreviewStatus.Contains("paused"));
        var paused = vm.PreviewFrame;
        await Task.Delay(700);
        // While paused, the very same frame object must stay for 700 ms.
        Assert.Same(paused, vm.PreviewFrame);
        vm.TogglePlaybackCommand.Execute(null);
        await Until(() => vm.PreviewFrame != paused);
        // Resuming must continue from the paused point, not restart below 6.
        Assert.True(Pos() >= 6, vm.PreviewStatus);

        await vm.ExtractClipCommand.ExecuteAsync(null);
        var clip = vm.PreviewStatus.Replace("clip saved: ", "");
        Assert.StartsWith(Path.Combine(_svc.Settings.StorageDir, "clips"), clip);
        var len = double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", clip), CultureInfo.InvariantCulture);
        // The clip is expected to last about 20 s, give or take 1.5 s.
        Assert.InRange(len, 18.5, 21.5);

        vm.SelectedHit = vm.Results[0];
        // Results[0] is the hit beyond the segment, so no frame is shown.
        Assert.Contains("not available", vm.PreviewStatus);
        Assert.Null(vm.PreviewFrame);
    }

    [AvaloniaFact]
    public async Task Recordings_narrow_by_camera_and_date_and_Play_uses_the_search_player()
    {
        // "gone" has no camera row. Its segment must still be listed, under the fallback name
        // "camera {id}".
        long a = Cam("A"), b = Cam("B"), gone = b + 1000;
        Segment(a, _day, Mp4());
        Segment(b, _day.AddDays(1));
        // It starts 30 minutes before the day's noon, which is still inside the range that begins
        // an hour earlier.
        Segment(gone, _day.AddMinutes(-30));
        var rec = _mw.Recordings;
        _mw.SelectedTabIndex = 2;
        // A null cam picks the entry whose Id is null, which is the all-cameras choice.
        async Task<string[]> Load(long? cam, int days)
        {
            (rec.SelectedCamera, rec.FromDate, rec.ToDate) = (rec.Cameras.Single(c => c.Id == cam), _day.AddHours(-1), _day.AddDays(days));
            await rec.LoadCommand.ExecuteAsync(null);
            return rec.Items.Select(i => i.CameraName).ToArray();
        }
        // Newest first: B on the next day, then A at noon, then gone half an hour earlier. With
        // days set to 0, B falls outside.
        Assert.Equal(["B", "A", $"camera {gone}"], await Load(null, 2));
        Assert.Equal(["A", $"camera {gone}"], await Load(null, 0));
        Assert.Equal(["A"], await Load(a, 2));

        // Play switches to the Search tab and plays there. The status starts with the camera name
        // followed by " · ".
        rec.Items[0].PlayCommand.Execute(null);
        Assert.Equal(1, _mw.SelectedTabIndex);
        await Until(() => _mw.Search.PreviewFrame is not null);
        Assert.Contains("A · ", _mw.Search.PreviewStatus);
    }
}
