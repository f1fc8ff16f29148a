using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CamEye.App.Services;
using CamEye.App.ViewModels;
using CamEye.Core;
using CamEye.Core.Capture;
using CamEye.Core.Onvif;

namespace CamEye.App.Views;

/// <summary>
/// Live viewing straight off the camera — independent of recording, so you can see
/// a feed before (and without) committing to record it. Spawns a preview-only ffmpeg pull
/// pinned to the camera's saved transport; frames are decoded straight into the window.
/// </summary>
public partial class PreviewWindow : Window
{
    /// <summary>
    /// At 120 ms the window decodes at most about 8 frames per second (1000 / 120 ≈ 8.3), whatever
    /// the preview rate is.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private AppServices? _svc;
    private PreviewStream? _stream;
    /// <summary>
    /// Written by the reader thread and read by the UI timer. Only the latest frame is kept, so a
    /// frame that has not been picked up yet is replaced by the next one.
    /// </summary>
    private volatile byte[]? _newFrame;
    private bool _started;

    public PreviewWindow() => InitializeComponent();

    public PreviewWindow(AppServices svc, CameraConfig cam) : this()
    {
        _svc = svc;
        Title = $"{cam.Name} — live";
        DataContext = new LivePreviewViewModel();

        // UI-thread poll: if the reader thread delivered a frame, decode it into a Bitmap here
        // and publish it to the VM.
        _timer.Tick += (_, _) =>
        {
            var b = _newFrame;
            if (b is null) return;
            if (DataContext is not LivePreviewViewModel vm) return;
            try { vm.Frame = new Bitmap(new MemoryStream(b)); }
            catch { /* keep showing last good frame if a bad frame lands */ }
        };
        _timer.Start();

        // _started is set too, so a lookup that ends after the close opens no stream.
        Closing += (_, _) => { _started = true; _timer.Stop(); _stream?.Dispose(); };
        _ = StartAsync(cam);
    }

    private async Task StartAsync(CameraConfig cam)
    {
        var svc = _svc;
        var vm = (LivePreviewViewModel)DataContext!;
        if (svc is null) return;

        try
        {
            var ff = svc.Recorder.EnsureFfmpeg();
            if (ff is null) { vm.Status = svc.Recorder.LastError ?? "ffmpeg not found"; return; }

            var url = cam.Url;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                vm.Status = "resolving ONVIF → RTSP …";
                try
                {
                    var (user, pass) = (string.IsNullOrWhiteSpace(cam.Username) ? null : cam.Username,
                                        string.IsNullOrWhiteSpace(cam.Password) ? null : cam.Password);
                    // After the await, work resumes on the UI thread, so the status updates below
                    // can touch the view model directly.
                    var resolved = await Task.Run(() => OnvifResolver.ResolveAsync(url, user, pass));
                    url = resolved.Streams.Count > 0 ? resolved.Streams[0].Uri : url;
                    // The camera is saved only when resolving gave an RTSP address, so later opens
                    // can skip the ONVIF lookup.
                    if (url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase))
                    {
                        var fixedCam = cam with { Url = url, XAddr = resolved.Endpoint, Vendor = resolved.Manufacturer };
                        svc.Db.UpsertCamera(fixedCam);
                    }
                }
                catch (Exception ex) { vm.Status = $"ONVIF resolve failed: {OnvifResolver.Summarize(ex)}"; return; }
            }

            // If the URL still equals the saved one, resolving did not produce a new address, so
            // the stream URL is built from the camera config instead.
            if (string.IsNullOrWhiteSpace(url) || url == cam.Url)
            {
                try { url = SegmentRecorder.BuildCamUrl(cam); }
                catch (Exception ex) { vm.Status = ex.Message; return; }
            }

            OpenStream(ff, url, cam.Transport);
            vm.Status = "connecting…";
        }
        catch (Exception ex) { vm.Status = ex.Message; }
    }

    private void OpenStream(string ffmpeg, string url, string transport)
    {
        // This guard makes the stream open at most once per window, and never once it is closing.
        if (_started || _svc is null) return;
        _started = true;
        _stream = new PreviewStream(ffmpeg, url, _svc.Settings.PreviewFps, transport);
        // Status events come from the stream's thread and are posted to the UI thread.
        _stream.StatusChanged += s => Dispatcher.UIThread.Post(() =>
        {
            ((LivePreviewViewModel)DataContext!).Status = s;
        });
        _stream.FrameReady += b => _newFrame = b; // picked up by the timer above
        _stream.Start();
    }
}
