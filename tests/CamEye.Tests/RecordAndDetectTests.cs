using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CamEye.Core;
using CamEye.Core.Capture;
using CamEye.Core.Storage;
using CamEye.Stubs;
using Xunit;

namespace CamEye.Tests;

public sealed class RecordAndDetectTests
{
    [Fact]
    public void RecordingACameraKeepsPlayableSegmentsAndDetections()
    {
        var dir = TestProfile.NewDir("record");
        var video = Path.Combine(dir, "cam.mp4");
        // A red box (RGB 200,0,16) on dark blue (0,0,16), a keyframe every second.
        Run("ffmpeg", $"-v error -f lavfi -i color=c=0x000010:s=640x360:r=10:d=4 -vf drawbox=x=100:y=100:w=160:h=100:color=0xC80010:t=fill -c:v libx264 -g 10 -pix_fmt yuv420p {video}");
        // A file as the URL is read at once and ends, so it is served live over HTTP, looped in real time.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var http = new HttpListener { Prefixes = { url } };
        http.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await http.GetContextAsync();
                _ = Task.Run(() =>
                {
                    using var p = Process.Start(new ProcessStartInfo("ffmpeg", $"-nostdin -v quiet -re -stream_loop -1 -i {video} -c copy -f matroska -") { RedirectStandardOutput = true })!;
                    try { p.StandardOutput.BaseStream.CopyTo(ctx.Response.OutputStream); }
                    catch { }
                    finally { p.Kill(); ctx.Response.Abort(); }
                });
            }
        });

        var settings = new AppSettings { StorageDir = dir, ModelPath = Path.Combine(dir, "yolov5n.onnx"), SampleIntervalSec = 1, SegmentSeconds = 2 };
        StandInModel.Write(settings.ModelPath);
        var db = new Database(Path.Combine(dir, "cameye.db"));
        var cam = new CameraConfig { Name = "lot", Url = url + "cam.mkv" };
        cam.Id = db.UpsertCamera(cam);
        using var recorder = new RecorderManager(db, settings);
        recorder.Start(cam);
        var segments = Path.Combine(dir, "recordings", cam.Id.ToString());
        // Until a detection is stored and a closed segment is registered while the camera records,
        // so a second segment is open and Stop has one to close.
        var deadline = DateTime.UtcNow.AddSeconds(40);
        while ((db.Search(new SearchFilters()).Count == 0 || db.ListSegments(cam.Id, null, null).Count == 0)
               && DateTime.UtcNow < deadline)
            Thread.Sleep(200);
        var whileRecording = db.ListSegments(cam.Id, null, null).Select(s => s.RelPath).ToList();
        // The file still being written is the newest one, and it is not registered yet.
        Assert.NotEmpty(whileRecording);
        Assert.DoesNotContain(Directory.GetFiles(segments).Max(StringComparer.Ordinal), whileRecording);
        recorder.Stop(cam.Id);

        var files = Directory.GetFiles(segments);
        var rows = db.ListSegments(cam.Id, null, null);
        Assert.True(files.Length >= 2, string.Join(" ", recorder.GetStatuses()));
        Assert.Equal(files.Order(), rows.Select(s => s.RelPath).Order());
        foreach (var s in rows)
        {
            Assert.Equal(new FileInfo(s.RelPath).Length, s.SizeBytes);
            Assert.True(double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {s.RelPath}")) > 0);
        }
        var hit = db.Search(new SearchFilters())[0];
        Assert.Equal(("car", "red", cam.Id), (hit.ClassName, hit.Color, hit.CameraId));
        Assert.True(File.Exists(hit.ThumbRelPath));
    }

    private static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(20000) && p.ExitCode == 0, exe + " " + args);
        return output;
    }
}
