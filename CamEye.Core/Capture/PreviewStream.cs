/*
 * Runs one ffmpeg process at a time that turns a camera URL into scaled MJPEG on stdout, splits it
 * with JpegFrameParser and raises FrameReady per image. Start runs RunLoopAsync on the thread
 * pool. Each pass spawns ffmpeg, reads stdout until it ends, and meanwhile a watchdog kills a
 * process that goes 12 s without a frame while a drain task keeps the last stderr lines. After
 * each exit the loop waits and respawns until Dispose cancels _cts and kills the current process.
 */
using System.Diagnostics;

namespace CamEye.Core.Capture;

/// <summary>
/// Live MJPEG preview subprocess: `ffmpeg ... -f image2pipe -c:v mjpeg -` parsed into
/// frames pushed back to the UI, with a stall watchdog and fixed-delay reconnect.
/// </summary>
public sealed class PreviewStream : IDisposable
{
    private readonly string _ffmpeg;
    private readonly string _url;
    private readonly int _fps;
    private readonly string _transport;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Taken once, so the loop can still read it after Dispose has disposed <see cref="_cts"/>.</summary>
    private readonly CancellationToken _token;
    private readonly JpegFrameParser _parser = new();
    private readonly object _errLock = new();
    private readonly Queue<string> _stderrTail = new();
    /// <summary>
    /// The read loop writes it and the watchdog task reads it, so access goes through Interlocked.
    /// </summary>
    private long _lastFrameTicks = DateTime.UtcNow.Ticks;
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Kept so Dispose can kill the running ffmpeg from another thread and end a blocked read.
    /// </summary>
    private Process? _process;
    private Task? _loop;

    /// <summary>Last ffmpeg diagnostic.</summary>
    public string LastError { get; private set; } = "";

    private DateTime LastFrameAt
    {
        get => new(Interlocked.Read(ref _lastFrameTicks), DateTimeKind.Utc);
        set => Interlocked.Exchange(ref _lastFrameTicks, value.Ticks);
    }

    public PreviewStream(string ffmpeg, string url, int fps = 8, string transport = "tcp")
    {
        _ffmpeg = ffmpeg;
        _url = url;
        // For example, 60 becomes 30 and 0 becomes 1.
        _fps = Math.Clamp(fps, 1, 30);
        _transport = transport;
        _token = _cts.Token;
    }

    /// <summary>JPEG frame bytes; handler must not block (dispatch to UI).</summary>
    public event Action<byte[]>? FrameReady;

    /// <summary>connecting… / live / reconnecting… / error: … / stopped</summary>
    public event Action<string>? StatusChanged;

    public long FramesDelivered { get; private set; }

    public void Start()
    {
        // Calls after the first do nothing.
        if (_loop is not null) return;
        LastFrameAt = DateTime.UtcNow;
        _loop = Task.Run(RunLoopAsync);
    }

    private async Task RunLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            Process? p = null;
            try
            {
                Status("connecting…");
                // Cleared per attempt so the diagnostic describes only this ffmpeg run.
                lock (_errLock) _stderrTail.Clear();
                p = Spawn();
                _process = p;
                // A failed spawn waits 2 s and retries until cancelled; the cause Spawn recorded is kept.
                if (p is null) { Error("failed to start ffmpeg: " + LastError); await DelayOrFail(2000); continue; }

                using var watchdog = new CancellationTokenSource();
                // A kill by the watchdog closes stdout and ends ReadAsync. Cancelling the watchdog
                // afterwards stops it when ffmpeg ended on its own.
                var watch = Task.Run(() => WatchStallAsync(p, watchdog.Token));
                await ReadAsync(p);
                watchdog.Cancel();
                try { await watch; } catch { }

                if (_cts.IsCancellationRequested) break;

                // ffmpeg stopped producing (exit or stall). If it never produced a
                // single frame, that's almost always a bad source — surface the
                // diagnostic.
                var diag = Tail();
                // Gives the new process a fresh 12 s before the watchdog counts it as stalled, however
                // long ago the stream was started or its last frame came.
                LastFrameAt = DateTime.UtcNow;
                // FramesDelivered counts across all attempts, so this branch runs only until some
                // attempt has produced a frame.
                if (FramesDelivered == 0)
                {
                    Error(string.IsNullOrEmpty(diag) ? "no video (ffmpeg exited)" : diag);
                    Status("error: " + LastError);
                }
                else
                {
                    // Discards a half-received frame so the next process's bytes start clean.
                    _parser.Reset();
                    if (string.IsNullOrEmpty(diag))
                    {
                        Status("reconnecting…");
                    }
                    else
                    {
                        Error(diag);
                        Status("error: " + diag);
                    }
                }
                // Cancellation ends this wait early, and the while check then exits.
                await DelayOrFail(1500);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Error(ex.Message);
                Status("error: " + ex.Message);
                try { await Task.Delay(2000, _token); } catch (OperationCanceledException) { break; }
            }
            finally
            {
                // Runs on every exit path, including cancellation, so each spawned process is
                // killed and disposed.
                Kill(p);
                _process = null;
            }
        }
        Status("stopped");
    }

    private async Task ReadAsync(Process p)
    {
        var stream = p.StandardOutput.BaseStream;
        var buf = new byte[64 * 1024];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // _token lets Dispose cancel a pending read, and n == 0 means ffmpeg closed
                // stdout.
                var n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), _token);
                if (n == 0) return;
                foreach (var frame in _parser.Push(buf.AsSpan(0, n)))
                {
                    FramesDelivered++;
                    LastFrameAt = DateTime.UtcNow;
                    if (FramesDelivered == 1) Status("live");
                    // Raised on the loop's pool thread. A slow handler delays reading, and one
                    // blocking past 12 s triggers the watchdog.
                    FrameReady?.Invoke(frame);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task WatchStallAsync(Process p, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // ContinueWith swallows the cancellation, so stopping never throws. Because checks run
            // every 2 s, a stall is caught 12 to about 14 s after the last frame.
            await Task.Delay(2000, ct).ContinueWith(_ => { }, CancellationToken.None);
            if (ct.IsCancellationRequested) return;
            try { if (p.HasExited) break; } catch { break; }
            if (DateTime.UtcNow - LastFrameAt > StallLimit)
            {
                Error($"no frames for {(int)StallLimit.TotalSeconds}s — source stalled");
                // Killing closes stdout, which ends ReadAsync and returns control to the loop.
                try { p.Kill(entireProcessTree: true); } catch { }
                return;
            }
        }
    }

    private Process? Spawn()
    {
        var psi = new ProcessStartInfo(_ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The flag probe is cached after its first run.
        var args = FfmpegArgs.ForInput(_url, _transport, FfmpegArgs.DetectTimeoutFlag(_ffmpeg));
        args.Add("-i"); args.Add(_url);
        args.Add("-an");
        // Scales to 854 px wide, where -2 keeps the aspect with an even height: 1920x1080 becomes
        // 854x480.
        args.Add("-vf"); args.Add($"fps={_fps},scale=854:-2");
        args.Add("-f"); args.Add("image2pipe");
        args.Add("-c:v"); args.Add("mjpeg");
        args.Add("-q:v"); args.Add("3");
        args.Add("-");
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            var p = Process.Start(psi);
            // Stderr is redirected, so it must be read or ffmpeg can block once the pipe fills;
            // the drain also feeds Tail.
            if (p is not null) _ = DrainStderrAsync(p.StandardError.BaseStream, _token);
            return p;
        }
        catch (Exception ex)
        {
            Error(ex.Message);
            return null;
        }
    }

    private async Task DrainStderrAsync(Stream s, CancellationToken ct)
    {
        using var reader = new StreamReader(s);
        string? line;
        while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync(ct)) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            lock (_errLock)
            {
                // Keeps only the last 12 nonblank lines.
                _stderrTail.Enqueue(line.Trim());
                while (_stderrTail.Count > 12) _stderrTail.Dequeue();
            }
        }
    }

    private string Tail()
    {
        lock (_errLock) return _stderrTail.Count == 0 ? "" : string.Join(" · ", _stderrTail);
    }

    private void Error(string msg) => LastError = msg;
    private void Status(string s) => StatusChanged?.Invoke(s);

    private async Task DelayOrFail(int ms)
    {
        try { await Task.Delay(ms, _token); } catch (OperationCanceledException) { }
    }

    private static void Kill(Process? p)
    {
        if (p is null) return;
        try
        {
            if (!p.HasExited) p.Kill(entireProcessTree: true);
            // The wait is bounded so disposal is not held up by a process that ignores the kill.
            p.WaitForExit(2000);
        }
        catch { }
        p.Dispose();
    }

    public void Dispose()
    {
        // Cancelling before the kill makes the loop break instead of treating the exit as a
        // failure and reconnecting.
        _cts.Cancel();
        var p = _process;
        _process = null;
        if (p is not null) Kill(p);
        // The loop goes on using _token, which was taken in the constructor.
        _cts.Dispose();
    }
}
