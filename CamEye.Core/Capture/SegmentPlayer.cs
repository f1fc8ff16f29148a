using System.Diagnostics;
using System.Globalization;

namespace CamEye.Core.Capture;

/// <summary>
/// Plays a recorded segment file: `ffmpeg -re -ss POS -i FILE ... -f image2pipe -c:v mjpeg -`
/// parsed into frames in real time. Pause stops the process and keeps the position; resume
/// starts a new process from there.
/// </summary>
public sealed class SegmentPlayer : IDisposable
{
    private readonly string _ffmpeg;
    private readonly int _fps;
    private readonly JpegFrameParser _parser = new();
    private CancellationTokenSource? _cts;
    private Process? _process;
    private Task? _loop;
    /// <summary>Where the current process started, in seconds into the file.</summary>
    private double _offset;
    /// <summary>Frames of the current process; written by the reader thread, read by callers.</summary>
    private long _frames;
    private bool _ended;

    public SegmentPlayer(string ffmpeg, string path, int fps = 8)
    {
        _ffmpeg = ffmpeg;
        FilePath = path;
        // Frame rate is clamped to 1..30 like PreviewStream's; the position counts frames at it.
        _fps = Math.Clamp(fps, 1, 30);
    }

    public string FilePath { get; }

    /// <summary>JPEG frame bytes, raised on the reader thread; handler must not block.</summary>
    public event Action<byte[]>? FrameReady;

    /// <summary>playing / paused / end of recording / error: …</summary>
    public event Action<string>? StatusChanged;

    public bool IsPlaying { get; private set; }

    /// <summary>Seconds into the file: the start offset plus the frames delivered since.</summary>
    public double Position => _offset + Interlocked.Read(ref _frames) / (double)_fps;

    /// <summary>Starts playing from <paramref name="fromSec"/> seconds into the file.</summary>
    public void Play(double fromSec)
    {
        Stop();
        _offset = Math.Max(0, fromSec);
        _ended = false;
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsPlaying = true;
        _loop = Task.Run(() => RunAsync(cts.Token));
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        Stop();
        Status("paused");
    }

    /// <summary>Continues from the paused position; after the end it starts over.</summary>
    public void Resume() => Play(_ended ? 0 : Position);

    /// <summary>Ends the process and folds the frames it delivered into the offset.</summary>
    private void Stop()
    {
        IsPlaying = false;
        _cts?.Cancel();
        Kill(_process);
        // The loop has returned once this wait ends, so no frame of the old process is counted
        // after the offset is taken.
        try { _loop?.Wait(3000); } catch { }
        _offset = Position;
        Interlocked.Exchange(ref _frames, 0);
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        Process? p = null;
        try
        {
            _parser.Reset();
            p = Spawn();
            _process = p;
            var stderr = p.StandardError.ReadToEndAsync(ct);
            Status("playing");
            var stream = p.StandardOutput.BaseStream;
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
            {
                foreach (var frame in _parser.Push(buf.AsSpan(0, n)))
                {
                    Interlocked.Increment(ref _frames);
                    FrameReady?.Invoke(frame);
                }
            }
            await p.WaitForExitAsync(ct);
            var err = (await stderr).Trim();
            IsPlaying = false;
            // A run that gave no frame and failed is an error; any other exit is the file's end.
            if (Interlocked.Read(ref _frames) == 0 && p.ExitCode != 0)
            {
                Status("error: " + (err.Length == 0 ? $"ffmpeg exited with code {p.ExitCode}" : err.Split('\n')[^1]));
                return;
            }
            _ended = true;
            Status("end of recording");
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            IsPlaying = false;
            Status("error: " + ex.Message);
        }
        finally
        {
            _process = null;
            Kill(p);
            p?.Dispose();
        }
    }

    private Process Spawn()
    {
        // -re paces the reading at the file's own rate; -ss before -i seeks the input, so the
        // output starts at the position and the fps filter counts frames from there.
        var psi = StartInfo(_ffmpeg,
        [
            "-nostdin", "-hide_banner", "-loglevel", "error", "-re",
            "-ss", _offset.ToString("0.###", CultureInfo.InvariantCulture), "-i", FilePath, "-an",
            "-vf", $"fps={_fps},scale=854:-2", "-f", "image2pipe", "-c:v", "mjpeg", "-q:v", "3", "-",
        ]);
        return Process.Start(psi) ?? throw new InvalidOperationException("failed to start ffmpeg");
    }

    /// <summary>An ffmpeg run with <paramref name="args"/>, its output and errors read by the caller.</summary>
    private static ProcessStartInfo StartInfo(string ffmpeg, IEnumerable<string> args) => new(ffmpeg, args)
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
    };

    /// <summary>
    /// Copies <paramref name="seconds"/> of <paramref name="source"/> from <paramref name="fromSec"/>
    /// into <paramref name="dest"/> without re-encoding; returns null, or ffmpeg's error.
    /// </summary>
    public static string? ExtractClip(string ffmpeg, string source, double fromSec, double seconds, string dest)
    {
        // A stream copy cuts at the keyframe at or before the start, so the clip can begin a
        // little early.
        var psi = StartInfo(ffmpeg,
        [
            "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
            "-ss", fromSec.ToString("0.###", CultureInfo.InvariantCulture), "-i", source,
            "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-c", "copy", "-avoid_negative_ts", "make_zero", dest,
        ]);
        try
        {
            using var p = Process.Start(psi);
            if (p is null) return "failed to start ffmpeg";
            var err = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(60000)) { Kill(p); return "ffmpeg took too long"; }
            var text = err.Result.Trim();
            return p.ExitCode == 0 ? null : text.Length == 0 ? $"ffmpeg exited with code {p.ExitCode}" : text.Split('\n')[^1];
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private void Status(string s) => StatusChanged?.Invoke(s);

    private static void Kill(Process? p)
    {
        if (p is null) return;
        try
        {
            if (!p.HasExited) p.Kill(entireProcessTree: true);
            p.WaitForExit(2000);
        }
        catch { }
    }

    public void Dispose()
    {
        Stop();
    }
}
