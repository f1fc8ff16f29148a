/*
 * Tests that share the process-wide temporary profile: the main window's tabs and adding a camera,
 * saving settings with out-of-range values, and loading a missing or broken settings file. The
 * "profile" collection makes xUnit run these one at a time, since each reads or rewrites the same
 * settings.json and database. PickDialogs stands in for the dialogs, so AddCameraCommand gets a
 * fixed camera with no window opened. WaitUntil pumps the Avalonia dispatcher while it polls, so
 * state changes posted to the UI thread can land while the test thread waits.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CamEye.App;
using CamEye.App.Services;
using CamEye.App.ViewModels;
using CamEye.App.Views;
using CamEye.Core;
using CamEye.Core.Storage;

namespace CamEye.Tests;

/// <summary>Tests that use the process-wide temporary profile (settings.json and its database).</summary>
[Collection("profile")]
public class AppProfileTests
{
    /// <summary>
    /// Answers the add prompt with the camera it was built with and the discover prompt with null,
    /// and opens no preview.
    /// </summary>
    private sealed class PickDialogs(CameraConfig picked) : ICamEyeDialogs
    {
        public Task<CameraConfig?> PromptAddCameraAsync(CameraConfig draft) => Task.FromResult<CameraConfig?>(picked);
        public Task<CameraConfig?> PromptDiscoverAsync(string username, string password) => Task.FromResult<CameraConfig?>(null);
        public void ShowLivePreview(CameraConfig cam) { }
    }

    /// <summary>
    /// Runs queued UI-thread jobs between 50 ms sleeps; done is checked once more after the
    /// deadline, so a condition that turns true during the last sleep still counts.
    /// </summary>
    internal static bool WaitUntil(Func<bool> done, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(50); }
        return done();
    }

    [AvaloniaFact]
    public void MainWindowHasFourTabsAndAddedCameraRecords()
    {
        var svc = AppServices.Create();
        var window = App.App.CreateMainWindow(svc);
        window.Show();
        var tabs = window.GetVisualDescendants().OfType<TabControl>().Single().Items.Cast<TabItem>().ToList();
        Assert.Equal(new[] { "Cameras", "Search", "Recordings", "Settings" }, tabs.Select(t => (string)t.Header!));
        Assert.IsType<SearchView>(tabs[1].Content);
        Assert.IsType<RecordingsView>(tabs[2].Content);
        Assert.IsType<SettingsView>(tabs[3].Content);

        var vm = (MainWindowViewModel)window.DataContext!;
        // The camera is stored in the database as soon as the command runs, before its stream has
        // been tried; the test then waits up to 30 s for the job to report "error" on this
        // address.
        svc.Dialogs = new PickDialogs(new CameraConfig { Name = "Nothing there", Url = "rtsp://127.0.0.1:9/none" });
        vm.AddCameraCommand.Execute(null);
        var item = vm.Cameras.Single(c => c.Name == "Nothing there");
        Assert.Contains(svc.Db.ListCameras(), c => c.Id == item.Id);
        Assert.True(WaitUntil(() => item.State == "error", 30), item.State + " " + item.Detail);
        svc.Shutdown();
        window.Close();
    }

    [AvaloniaFact]
    public void SaveClampsWritesAndRechecksWithNewFfmpegPath()
    {
        var svc = AppServices.Create();
        var settings = new MainWindowViewModel(svc).Settings;
        settings.Refresh();   // the first ffmpeg lookup, as opening the Settings tab does
        var bin = TestProfile.NewDir("ffbin");
        // A new path that differs from the one found by the first lookup, so EnsureFfmpeg
        // returning it shows that Save looked ffmpeg up again.
        File.CreateSymbolicLink(Path.Combine(bin, "ffmpeg"), "/usr/bin/ffmpeg");
        settings.FfmpegPath = Path.Combine(bin, "ffmpeg");
        // Each value is out of range, and the reloaded file holds them clamped: 10 s becomes 30,
        // 0.99 becomes 0.95 and -1 threads becomes 0.
        settings.SegmentSeconds = 10;
        settings.ConfidenceThreshold = 0.99f;
        settings.OnnxThreads = -1;
        settings.SaveCommand.Execute(null);

        var saved = SettingsStore.Load();
        Assert.Equal((30, 0.95f, 0), (saved.SegmentSeconds, saved.ConfidenceThreshold, saved.OnnxThreads));
        Assert.Equal(Path.Combine(bin, "ffmpeg"), svc.Recorder.EnsureFfmpeg());
        // After the save the status has three lines: the ffmpeg version, the model, then
        // detection, segment and disk counts.
        var lines = settings.Status.Split('\n');
        Assert.StartsWith("ffmpeg version", lines[0]);
        Assert.Contains("model", lines[1]);
        Assert.Matches(@"^\d+ detections \(\d+ today\) · \d+ segments · [\d.]+ GB$", lines[2]);
    }

    [Fact]
    public void MissingOrBrokenSettingsFileGivesDefaults()
    {
        // A missing file and a file that is not valid JSON both load as defaults, so the segment
        // length is 300.
        File.Delete(AppSettings.SettingsPath);
        Assert.Equal(300, SettingsStore.Load().SegmentSeconds);
        File.WriteAllText(AppSettings.SettingsPath, "{ not json");
        Assert.Equal(300, SettingsStore.Load().SegmentSeconds);
    }
}
