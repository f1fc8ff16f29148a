/*
 * Supervises one camera by running two ffmpeg processes against the same stream URL: one writes
 * video-only MP4 segments into a per-camera folder, the other emits one raw BGR24 frame per sample
 * interval on stdout, which is read in fixed-size chunks and raised as events. A background loop
 * starts both processes and waits until either exits or the stall watcher returns. It then stops
 * both, reports a status built from the last stderr lines of each process, sleeps with a growing
 * backoff and starts again. The frame size is probed with ffprobe until a probe succeeds and is
 * then cached; while probing fails, the sampler is made to scale to 640x360 so the chunk size
 * still matches. A shared cancellation token ends the loop, the delays, the stderr drains and the
 * frame reader together.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CamEye.Core.Capture;

/// <summary>
/// Manages one camera's two ffmpeg processes: a single RTSP connection feeding
/// (1) a segment muxer that writes MP4 segments to disk, and (2) a low-rate
/// rawvideo sampler whose frames are raised through <see cref="SampleReady"/>.
/// Auto-reconnects until stopped; never touches the audio track (video only).
/// </summary>
public sealed class SegmentRecorder : IDisposable
{
    private readonly CameraConfig _cam;
    private readonly string _ffmpeg;
    private readonly string _ffprobe;
    private readonly AppSettings _settings;

    /// <summary>
    /// Current process pair; replaced by each StartProcesses call and set back to null by
    /// StopProcesses.
    /// </summary>
    private Process? _recorder;
    private Process? _sampler;
    /// <summary>
    /// Cached probed frame size; zero until a probe succeeds, after which later reconnects skip
    /// ffprobe.
    /// </summary>
    private int _width, _height;

    private readonly CancellationTokenSource _cts = new();
    /// <summary>Taken once, so the loop can still read it after Dispose has disposed <see cref="_cts"/>.</summary>
    private readonly CancellationToken _token;
    private Task? _loop;
    private volatile bool _running;
    /// <summary>
    /// Counts complete frames over every connection of this recorder and is never reset, so once
    /// any frame has arrived, later drops report "reconnecting" rather than "error".
    /// </summary>
    private long _samples;
    /// <summary>
    /// Held as ticks so the frame reader and the stall watcher can read and write it atomically
    /// through Interlocked.
    /// </summary>
    private long _lastSampleTicks = DateTime.MinValue.Ticks;
    private DateTime LastSampleAt { get => new(Interlocked.Read(ref _lastSampleTicks), DateTimeKind.Utc); set => Interlocked.Exchange(ref _lastSampleTicks, value.Ticks); }

    public event Action<SampleFrame>? SampleReady;
    public event Action<string>? StatusChanged;

    public SegmentRecorder(CameraConfig cam, string ffmpeg, string ffprobe, AppSettings settings)
    {
        _cam = cam; _ffmpeg = ffmpeg; _ffprobe = ffprobe; _settings = settings;
        _token = _cts.Token;
    }

    public string CameraName => _cam.Name;
    public long CameraId => _cam.Id;
    public string SegmentsDir => Path.Combine(_settings.StorageDir, "recordings", _cam.Id.ToString());
    public long Samples => _samples;

    public void Start()
    {
        // The _running guard keeps a second Start from launching a second loop.
        if (_running) return;
        _running = true;
        _loop = Task.Run(RunAsync);
    }

    public async Task StopAsync()
    {
        _running = false;
        _cts.Cancel();
        if (_loop != null)
        {
            // Waits at most 5 s; a timeout or fault is swallowed, so the loop may still be
            // finishing when this returns.
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }
    }

    /// <summary>
    /// Guards both stderr tail queues, which drain tasks write while FailureDetail and Tail read
    /// them.
    /// </summary>
    private readonly object _errLock = new();
    private readonly Queue<string> _recErr = new();
    private readonly Queue<string> _sampErr = new();

    private async Task RunAsync()
    {
        var failCount = 0;
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // A throw here, such as a bad URL or a failed spawn, lands in the general catch
                // below and counts as a failure.
                StartProcesses();
                Status("connecting…");

                // Done when ANY process exits OR samples stall OR no samples
                // arrive (camera offline). All mean: tear down, reconnect.
                await Task.WhenAny(
                    SpawnExitTask(_recorder!),
                    SpawnExitTask(_sampler!),
                    WatchStallAsync());
                StopProcesses();

                // Read after StopProcesses, so the tails hold whatever stderr lines were drained
                // before the processes ended.
                var detail = FailureDetail();
                if (_samples == 0)
                {
                    Status("error: " + (string.IsNullOrEmpty(detail) ? "no video from camera" : detail));
                    failCount++;
                }
                else
                {
                    Status("reconnecting" + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
                    failCount = 0;
                    // Without this the watcher would compare against the last frame of the old
                    // connection and could declare a stall at once.
                    LastSampleAt = DateTime.UtcNow;   // fresh window for the new connection
                }
                // Backoff gives 3 s for failCount 0 or 1, 6 s for 2, 15 s for 5 and 30 s from 10
                // upward.
                await DelayOrFail(Backoff(failCount));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                failCount++;
                Status("error: " + ex.Message);
                await DelayOrFail(Backoff(failCount));
            }
        }
        StopProcesses();
        Status("stopped");
    }

    /// <summary>Reconnect backoff: flat 3 s while settling, climbing to 30 s for persistent failures.</summary>
    private static int Backoff(int failCount) => Math.Min(30, 3 * Math.Max(1, failCount));

    /// <summary>Sleep between retries but stop promptly when cancellation is requested.</summary>
    private async Task DelayOrFail(int seconds)
    {
        // Cancellation is swallowed so the caller's loop condition decides the exit instead of an
        // exception.
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), _token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Blocks a pool thread until exit; -1 if the process can no longer be queried. Only completion
    /// matters to WhenAny.
    /// </summary>
    private Task SpawnExitTask(Process p) => Task.Run(() =>
    {
        try { p.WaitForExit(); return p.ExitCode; } catch { return -1; }
    });

    private async Task WatchStallAsync()
    {
        var interval = Math.Max(1, _settings.SampleIntervalSec);
        // With SampleIntervalSec 10 the limit is 10*4+20 = 60 s; zero or negative intervals clamp
        // to 1, giving 24 s.
        var stallLimit = TimeSpan.FromSeconds(interval * 4 + 20);
        while (!_cts.IsCancellationRequested)
        {
            // ContinueWith turns a cancelled delay into normal completion, so the check below
            // handles the exit.
            await Task.Delay(2000, _token).ContinueWith(_ => { }, CancellationToken.None);
            if (_cts.IsCancellationRequested) return;

            if (_samples == 0)
            {
                // Nothing yet - bail if a process already died, else keep waiting.
                if (Exited(_recorder) || Exited(_sampler)) return;
                continue;
            }
            if (DateTime.UtcNow - LastSampleAt > stallLimit)
            {
                Status($"error: stream stalled {(int)stallLimit.TotalSeconds}s — restarting");
                return;
            }
            // Also ends the wait when a process has died while frames were still flowing.
            if (Exited(_recorder) || Exited(_sampler)) return;
        }
    }

    private static bool Exited(Process? p)
    {
        // A null process or one whose state can't be read counts as exited.
        try { return p == null || p.HasExited; } catch { return true; }
    }

    private void StartProcesses()
    {
        // Any transport value other than "udp" falls back to TCP.
        var transport = _cam.Transport == "udp" ? "udp" : "tcp";
        var url = BuildCamUrl(_cam);
        var timeout = FfmpegArgs.DetectTimeoutFlag(_ffmpeg);

        // Resolve the frame size once; ffprobe connection failure => default 640x360.
        var probeFailed = false;
        if (_width == 0 || _height == 0)
        {
            var (w, h) = ProbeSize(url, transport, timeout);
            if (w > 0 && h > 0) { _width = w; _height = h; }
            else probeFailed = true;
        }
        // Pairs with the scale filter below: only a failed probe forces 640x360, so the chunk size
        // matches what ffmpeg emits.
        var sampW = probeFailed ? 640 : _width;
        var sampH = probeFailed ? 360 : _height;

        // Clearing the tails makes a later failure message describe only this connection.
        lock (_errLock) { _recErr.Clear(); _sampErr.Clear(); }

        Directory.CreateDirectory(SegmentsDir);

        // Process 1: recorder - RTSP in, MP4 segments out.
        var recArgs = FfmpegArgs.ForInput(url, transport, timeout);
        // Keeps just the first video stream and drops audio.
        recArgs.AddRange(new[] { "-i", url, "-map", "0:v:0", "-an" });
        if (_settings.ReencodeVideo)
            recArgs.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "23" });
        else
            recArgs.AddRange(new[] { "-c:v", "copy" });
        // Segment muxer: each file lasts about SegmentSeconds, restarts timestamps at zero and is
        // named from the time it opens.
        recArgs.AddRange(new[]
        {
            "-f", "segment",
            "-segment_time", _settings.SegmentSeconds.ToString(),
            "-reset_timestamps", "1",
            "-avoid_negative_ts", "make_zero",
            "-strftime", "1",
            Path.Combine(SegmentsDir, "%Y%m%d_%H%M%S.mp4"),
        });

        // Process 2: sampler - 1 frame every SampleIntervalSec as raw BGR24.
        var interval = Math.Max(1, _settings.SampleIntervalSec);
        // An interval of 5 gives fps=1/5, one frame every five seconds.
        var vf = $"fps=1/{interval}" + (probeFailed ? ",scale=640:360" : "");
        var sampArgs = FfmpegArgs.ForInput(url, transport, timeout);
        // Raw bytes go to stdout ("-"), three bytes per pixel, with no framing, so frames are cut
        // purely by size.
        sampArgs.AddRange(new[] { "-i", url, "-an", "-vf", vf, "-f", "rawvideo", "-pix_fmt", "bgr24", "-" });

        _recorder = Spawn(_ffmpeg, recArgs, _recErr);
        _sampler = Spawn(_ffmpeg, sampArgs, _sampErr);
        if (_recorder is null || _sampler is null)
            throw new InvalidOperationException(("ffmpeg failed to start: " + Tail(_recErr) + " " + Tail(_sampErr)).Trim());
        // Not awaited; for 640x360 the chunk is 640*360*3 = 691200 bytes.
        _ = ReadSamplerAsync(_sampler, sampW * sampH * 3, sampW, sampH, _token);
    }

    private Process? Spawn(string exe, List<string> args, Queue<string> tail)
    {
        try
        {
            // Stdin is redirected so StopProcesses can send 'q' to the recorder.
            var psi = new ProcessStartInfo(exe)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            if (p != null)
                _ = DrainAsync(p.StandardError.BaseStream, tail, _token);   // keep the tail for the failure message
            return p;
        }
        catch (Exception ex) { lock (_errLock) tail.Enqueue(ex.Message); return null; }
    }

    /// <summary>
    /// Keeps only the last eight non-blank stderr lines of a process, trimmed, for status messages.
    /// </summary>
    private async Task DrainAsync(Stream s, Queue<string> tail, CancellationToken ct)
    {
        using var reader = new StreamReader(s);
        string? line;
        while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync(ct)) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            lock (_errLock) { tail.Enqueue(line.Trim()); while (tail.Count > 8) tail.Dequeue(); }
        }
    }

    private string FailureDetail()
    {
        lock (_errLock)
        {
            var p = string.Join(" · ", _recErr);
            var s = string.Join(" · ", _sampErr);
            var combined = string.Join(" | ", new[] { p, s }.Where(x => !string.IsNullOrEmpty(x)));
            // Joins each process's lines with " · " and the two processes with " | ", cutting at
            // 240 characters plus an ellipsis.
            return combined.Length > 240 ? combined[..240] + "…" : combined;
        }
    }

    private string Tail(Queue<string> q) { lock (_errLock) return string.Join(" · ", q); }

    private async Task ReadSamplerAsync(Process p, int frameSize, int width, int height, CancellationToken ct)
    {
        var stream = p.StandardOutput.BaseStream;
        var buf = new byte[frameSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = 0;
                // A pipe read can return part of a frame, so reads continue until the buffer is
                // full; zero bytes means the sampler closed stdout.
                while (read < frameSize)
                {
                    var n = await stream.ReadAsync(buf.AsMemory(read, frameSize - read), ct);
                    if (n == 0) return;
                    read += n;
                }
                _samples++;
                LastSampleAt = DateTime.UtcNow;
                Status("running");
                // The buffer is reused for the next frame, so each subscriber receives a copy.
                SampleReady?.Invoke(new SampleFrame((byte[])buf.Clone(), width, height, DateTimeOffset.UtcNow));
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private void Status(string s) => StatusChanged?.Invoke(s);

    private (int w, int h) ProbeSize(string url, string transport, string? timeoutFlag)
    {
        try
        {
            // Any failure path returns (0, 0), which StartProcesses treats as a failed probe.
            if (string.IsNullOrEmpty(_ffprobe) || !File.Exists(_ffprobe)) return (0, 0);
            var psi = new ProcessStartInfo(_ffprobe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-v"); psi.ArgumentList.Add("error");
            if (FfmpegArgs.IsRtsp(url))
            {
                psi.ArgumentList.Add("-rtsp_transport"); psi.ArgumentList.Add(transport == "udp" ? "udp" : "tcp");
                if (timeoutFlag is not null) { psi.ArgumentList.Add(timeoutFlag); psi.ArgumentList.Add(FfmpegArgs.TimeoutMicroseconds); }
            }
            psi.ArgumentList.Add("-select_streams"); psi.ArgumentList.Add("v:0");
            psi.ArgumentList.Add("-show_entries"); psi.ArgumentList.Add("stream=width,height");
            // Prints e.g. "1920x1080", which the regex below splits into width and height.
            psi.ArgumentList.Add("-of"); psi.ArgumentList.Add("csv=s=x:p=0");
            psi.ArgumentList.Add(url);

            using var proc = Process.Start(psi);
            if (proc == null) return (0, 0);
            var outTask = proc.StandardOutput.ReadToEndAsync();
            // Stderr is read so a full pipe can't block ffprobe before it exits.
            proc.StandardError.ReadToEndAsync();
            // Gives ffprobe 15 s, then kills it and reports failure.
            if (!proc.WaitForExit(15000)) { try { proc.Kill(); } catch { } return (0, 0); }

            var m = Regex.Match(outTask.Result.Trim(), @"^(\d+)x(\d+)$");
            return m.Success && proc.ExitCode == 0
                ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))
                : (0, 0);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Adds the camera's credentials to its URL when the URL carries none.
    /// Username/password are URI-escaped so passwords containing '@', ':', '/'
    /// or '?' don't corrupt the URL.
    /// </summary>
    public static string BuildCamUrl(CameraConfig cam)
    {
        var raw = cam.Url.Trim();
        if (string.IsNullOrEmpty(raw)) throw new InvalidOperationException("camera has no URL");
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u))
            throw new InvalidOperationException("invalid camera URL: " + raw);

        // Credentials are added only when the URL has none and a username is set; a password
        // "p@ss" is escaped to "p%40ss".
        var haveUserInfo = !string.IsNullOrEmpty(u.UserInfo);
        if (!haveUserInfo && !string.IsNullOrEmpty(cam.Username))
        {
            var b = new UriBuilder(u)
            {
                UserName = Uri.EscapeDataString(cam.Username),
                Password = Uri.EscapeDataString(cam.Password),
            };
            raw = b.Uri.AbsoluteUri;
        }
        return raw;
    }

    private void StopProcesses()
    {
        // Each process is disposed after stopping, and both fields are cleared below so later
        // calls skip them.
        foreach (var p in new[] { _recorder, _sampler })
        {
            if (p is null) continue;
            // The recorder is first asked to quit with 'q' on its stdin, so that it writes the open
            // segment's index; a killed one leaves that MP4 unplayable.
            if (p == _recorder) { try { p.StandardInput.Write('q'); p.StandardInput.Flush(); p.WaitForExit(3000); } catch { } }
            // Whatever is still running after the 'q' request, including the sampler, is killed
            // with its child processes.
            try { if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(3000); } } catch { }
            p.Dispose();
        }
        _recorder = null; _sampler = null;
    }

    public void Dispose()
    {
        // Cancels first so the loop and readers stop; they use the token captured in the
        // constructor, not the disposed source.
        _cts.Cancel();
        StopProcesses();
        _cts.Dispose();
    }
}

/// <summary>Short-lived RTSP reachability probe used by the Add camera dialog's Test button.</summary>
public static class StreamProbe
{
    /// <summary>True if ffprobe can open the stream quickly, false otherwise. null if ffprobe is unavailable.</summary>
    public static bool? Reachable(string ffprobe, string url, int timeoutSec = 12, string transport = "tcp")
    {
        if (string.IsNullOrEmpty(ffprobe) || !File.Exists(ffprobe)) return null;
        try
        {
            // Transport is passed through unchanged and RTSP transport is always set, whatever the
            // URL scheme.
            var psi = new ProcessStartInfo(ffprobe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-v", "error", "-rtsp_transport", transport, "-i", url, "-show_entries", "format=duration", "-of", "default=nw=1:nk=1" }
            };
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Stderr is drained so ffprobe can't block on a full pipe.
            p.StandardError.ReadToEndAsync();
            // A timeout kills ffprobe and returns false; otherwise exit code 0 means reachable.
            if (!p.WaitForExit(timeoutSec * 1000)) { try { p.Kill(entireProcessTree: true); } catch { } return false; }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
