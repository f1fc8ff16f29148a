using CamEye.Core.Detection;
using CamEye.Core.Models;
using CamEye.Core.Storage;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace CamEye.Core.Capture;

/// <summary>
/// Owns the ffmpeg segment recorders and the shared YOLO detector. When a tracked class is found
/// in a sample frame, a small thumbnail is saved and a detection row is written.
/// </summary>
public sealed class RecorderManager : IDisposable
{
    public string FfmpegInfo { get; private set; } = "";

    private readonly Database _db;
    private readonly AppSettings _settings;
    private readonly object _lock = new();
    private readonly Dictionary<long, SegmentRecorder> _recorders = new();
    private readonly Dictionary<long, CameraStatus> _status = new();
    private YoloDetector? _detector;
    private string? _ffmpeg;
    private readonly SemaphoreSlim _thumbGate = new(1, 1);
    private int _thumbSeq;
    private string? _lastError;
    private readonly Dictionary<long, string> _openSegment = new();

    public event Action<CameraStatus>? StatusChanged;
    public event Action<DetectionEvent>? DetectionRaised;

    public RecorderManager(Database db, AppSettings settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>Why the last EnsureFfmpeg or EnsureDetector call gave null.</summary>
    public string? LastError => _lastError;

    public string? EnsureFfmpeg()
    {
        // The path is cached until ResetPathsAndModel clears it.
        if (_ffmpeg != null) return _ffmpeg;
        _ffmpeg = FfmpegRunner.FindFfmpeg(_settings.FfmpegPath);
        if (_ffmpeg == null)
        {
            _lastError = "ffmpeg not found — install it or set its path in Settings.";
            return null;
        }
        var version = FfmpegRunner.Version(_ffmpeg);
        var tFlag = FfmpegArgs.DetectTimeoutFlag(_ffmpeg);
        FfmpegInfo = (version ?? "ffmpeg") + " · rtsp timeout option: " + (tFlag ?? "unsupported (watchdog only)");
        return _ffmpeg;
    }

    public YoloDetector? EnsureDetector()
    {
        if (_detector != null) return _detector;
        try
        {
            // Fall back to a model copied next to the executable when no path is configured
            // (or the configured one doesn't exist).
            var modelPath = _settings.ModelPath;
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                var beside = Path.Combine(AppContext.BaseDirectory, "models", "yolov5n.onnx");
                if (File.Exists(beside)) modelPath = beside;
            }
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                _lastError =
                    $"detection model not found — place yolov5n.onnx in models/ next to the app or set its path in Settings. (searched: '{modelPath}')";
                return null;
            }
            // A thread count of zero or less is passed as null.
            var loaded = new YoloDetector(modelPath, _settings.OnnxThreads > 0 ? _settings.OnnxThreads : null);
            // Cameras whose first samples arrive together may each load one; the first one stored
            // is kept and the others are released.
            if (Interlocked.CompareExchange(ref _detector, loaded, null) != null) loaded.Dispose();
            return _detector;
        }
        catch (Exception ex)
        {
            _lastError = "failed to load detection model: " + ex.Message;
            return null;
        }
    }

    public void StartAll(IReadOnlyList<CameraConfig> cams)
    {
        foreach (var c in cams) if (c.Enabled) Start(c);
    }

    public void Start(CameraConfig cam)
    {
        lock (_lock)
        {
            // A camera that is already running is left alone, so repeated starts do nothing.
            if (_recorders.ContainsKey(cam.Id)) return;
            if (EnsureFfmpeg() == null)
            {
                SetStatus(cam.Id, cam.Name, "error", _lastError ?? "ffmpeg missing");
                return;
            }
            // ffprobe is looked for beside ffmpeg. When it is not there, the recorder gets an
            // empty path.
            var ffprobe = Path.Combine(Path.GetDirectoryName(_ffmpeg!) ?? "", OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
            var rec = new SegmentRecorder(cam, _ffmpeg!, File.Exists(ffprobe) ? ffprobe : "", _settings);
            rec.SampleReady += f => { ReconcileClosedSegments(rec); OnSample(cam, f); };
            rec.StatusChanged += s =>
            {
                var (state, detail) = SplitStatus(s);
                SetStatus(cam.Id, cam.Name, state, detail);
            };
            _recorders[cam.Id] = rec;
            // The status is set before Start so that a status the recorder reports during startup
            // overwrites "starting" rather than being overwritten by it.
            SetStatus(cam.Id, cam.Name, "starting", "…");
            rec.Start();
        }
    }

    public void Stop(long camId)
    {
        SegmentRecorder? rec;
        lock (_lock)
        {
            // The recorder is removed under the lock, but it is stopped and reconciled outside the
            // lock so that other cameras aren't blocked while this one shuts down.
            if (!_recorders.Remove(camId, out rec)) return;
        }
        var name = rec!.CameraName;
        // The wait lets ffmpeg close the last segment before it is reconciled; Task.Run keeps it
        // off the caller's (UI) context, which the awaits inside would otherwise need.
        Task.Run(rec.StopAsync).Wait();
        // Reconciling after stopping picks up the last segment the recorder left on disk.
        ReconcileSegments(rec);
        rec.Dispose();
        SetStatus(camId, name, "stopped");
    }

    public void StopAll()
    {
        List<SegmentRecorder> list;
        lock (_lock)
        {
            list = _recorders.Values.ToList();
            _recorders.Clear();
        }
        foreach (var r in list)
        {
            Task.Run(r.StopAsync).Wait();
            ReconcileSegments(r);
            r.Dispose();
        }
    }

    public IReadOnlyList<CameraStatus> GetStatuses()
    {
        lock (_lock) return _status.Values.ToList();
    }

    public void ClearStatuses()
    {
        lock (_lock) _status.Clear();
    }

    public void ResetPathsAndModel()
    {
        _ffmpeg = null;
        YoloDetector? old;
        lock (_lock) { old = _detector; _detector = null; }
        if (old != null) lock (old) old.Dispose();
        _lastError = null;
    }

    private static (string state, string detail) SplitStatus(string s)
    {
        if (s.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        { var d = s.Length > 6 ? s[6..].TrimStart(':', ' ') : ""; return ("error", d); }
        if (s.StartsWith("running", StringComparison.OrdinalIgnoreCase)) return ("running", "");
        if (s.StartsWith("stopped", StringComparison.OrdinalIgnoreCase)) return ("stopped", "");
        // Any text that is not error, running or stopped counts as still starting, and the whole
        // text is kept as the detail.
        return ("starting", s);
    }

    private void SetStatus(long id, string name, string state, string detail = "")
    {
        var st = new CameraStatus(id, name, state, detail);
        // The status is stored under the lock, but the event is raised outside it so that handlers
        // can call GetStatuses without deadlocking.
        lock (_lock) _status[id] = st;
        StatusChanged?.Invoke(st);
    }

    /// <summary>
    /// Register any segment file in the recording folder that is not yet in the DB.
    /// </summary>
    public void ReconcileSegments(SegmentRecorder rec)
        => ReconcileSegments(rec.CameraId, rec.SegmentsDir);

    /// <summary>Same as above, for a camera id and its recording folder; <paramref name="open"/>, the file still being written, is left out.</summary>
    public void ReconcileSegments(long cameraId, string dir, string? open = null)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // The known paths are loaded once per folder scan, so files added to the database
            // during the scan are not seen by it.
            var known = _db.GetSegmentPaths().ToHashSet();
            foreach (var f in Directory.GetFiles(dir, "*.mp4"))
            {
                if (known.Contains(f) || f == open) continue;
                var fi = new FileInfo(f);
                // Segment filenames are "yyyyMMdd_HHmmss" in local time (strftime) — recover the
                // actual start time from the name rather than guessing from the file timestamp.
                var start = ParseSegmentStart(fi.Name, fi.LastWriteTimeUtc - TimeSpan.FromSeconds(_settings.SegmentSeconds));
                var end = fi.LastWriteTimeUtc;
                _db.UpsertSegment(new RecordingSegment
                {
                    CameraId = cameraId,
                    StartUtc = start.ToString("o"),
                    EndUtc = end.ToString("o"),
                    RelPath = f,
                    SizeBytes = fi.Length,
                    DurationSec = (end - start).TotalSeconds,
                });
            }
        }
        catch { /* a slow/locked folder shouldn't crash recording */ }
    }

    public void ReconcileAll(IEnumerable<CameraConfig> cams)
    {
        foreach (var c in cams)
            ReconcileSegments(c.Id, Path.Combine(_settings.StorageDir, "recordings", c.Id.ToString()));
    }

    private static DateTime ParseSegmentStart(string fileName, DateTime fallback)
    {
        // Only the first 15 characters are parsed, so anything after the timestamp in the name is
        // ignored. Names that are shorter or don't match fall back to the estimate from the file
        // time.
        if (fileName.Length >= 15 &&
            DateTime.TryParseExact(fileName[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local))
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        return fallback;
    }

    /// <summary>
    /// While a camera records, registers the segments ffmpeg has closed: once a newer file appears
    /// in its folder, every file but that newest one, which is still being written.
    /// </summary>
    private void ReconcileClosedSegments(SegmentRecorder rec)
    {
        try
        {
            var newest = Directory.GetFiles(rec.SegmentsDir, "*.mp4").Max(StringComparer.Ordinal);
            lock (_lock)
            {
                if (newest == null || _openSegment.GetValueOrDefault(rec.CameraId) == newest) return;
                _openSegment[rec.CameraId] = newest;
            }
            ReconcileSegments(rec.CameraId, rec.SegmentsDir, newest);
        }
        catch (IOException) { }
    }

    private void OnSample(CameraConfig cam, SampleFrame f)
    {
        var det = EnsureDetector();
        if (det == null) return;
        IReadOnlyList<DetectionBox> boxes;
        // The detector is locked while it runs, and one that ResetPathsAndModel has let go is not
        // run, so it is not disposed under another thread.
        try { lock (det) { if (det != _detector) return; boxes = det.Detect(f.Bgr, f.Width, f.Height, _settings.ConfidenceThreshold, 0.45f); } }
        catch (Exception ex) { SetStatus(cam.Id, cam.Name, "error", "detection: " + ex.Message); return; }
        if (boxes.Count == 0) return;

        string? thumbRel = null;
        foreach (var b in boxes)
        {
            // Boxes of classes that are not tracked are dropped without a thumbnail or a database
            // row.
            if (!CocoClasses.IsTracked(b.ClassName)) continue;
            var ev = new DetectionEvent
            {
                CameraId = cam.Id,
                CameraName = cam.Name,
                TimestampUtc = f.TimestampUtc.ToString("o"),
                ClassName = b.ClassName,
                Confidence = b.Confidence,
                BboxX = b.X / f.Width,
                BboxY = b.Y / f.Height,
                BboxW = b.Width / f.Width,
                BboxH = b.Height / f.Height,
            };
            if (CocoClasses.ColorTracked.Contains(b.ClassName))
            {
                // This keeps the crop inside the frame so the row copies stay within the frame
                // buffer.
                var (bx, by, bw, bh) = ClampCrop((int)b.X, (int)b.Y, (int)b.Width, (int)b.Height, f.Width, f.Height);
                // Crops of 24 pixels or less on either side are too small for a colour reading,
                // and the event is logged without a colour.
                if (bw > 24 && bh > 24)
                {
                    var crop = new byte[bw * bh * 3];
                    for (int row = 0; row < bh; row++)
                        Buffer.BlockCopy(f.Bgr, ((by + row) * f.Width + bx) * 3, crop, row * bw * 3, bw * 3);
                    ev.Color = ColorClassifier.ClassifyBgr(crop, bw, bh, out _);
                }
            }
            // One thumbnail per sample frame is shared by every tracked box in it, and it is
            // written only once a tracked box is found.
            thumbRel ??= SaveThumbnail(cam, f, ev.TimestampUtc);
            // If the thumbnail can't be written, no detection from this sample is recorded. That
            // includes boxes not yet visited in the loop.
            if (thumbRel == null) return;
            ev.ThumbRelPath = thumbRel;
            ev.RecordingId = _db.InsertDetection(ev);
            DetectionRaised?.Invoke(ev);
        }
    }

    private static (int x, int y, int w, int h) ClampCrop(int x, int y, int w, int h, int fw, int fh)
    {
        x = Math.Max(0, x); y = Math.Max(0, y);
        w = Math.Min(w, fw - x); h = Math.Min(h, fh - y);
        return (x, y, w, h);
    }

    /// <summary>Write the sample as a JPEG via a one-shot ffmpeg run, strictly one at a time.</summary>
    private string? SaveThumbnail(CameraConfig cam, SampleFrame f, string timestampUtc)
    {
        if (_ffmpeg == null) return null;
        var day = DateTimeOffset.Parse(timestampUtc).ToLocalTime().ToString("yyyyMMdd");
        var dir = Path.Combine(_settings.StorageDir, "thumbs", cam.Id.ToString(), day);
        Directory.CreateDirectory(dir);
        // The sequence number keeps names distinct when several thumbnails share the same
        // millisecond. It wraps after 9999.
        _thumbSeq = (_thumbSeq + 1) % 10000;
        var name = $"{DateTimeOffset.Parse(timestampUtc).ToUnixTimeMilliseconds()}_{_thumbSeq}.jpg";
        var outPath = Path.Combine(dir, name);

        // This allows only one thumbnail ffmpeg process at a time, across all cameras.
        // A gate already disposed by Dispose means the manager is closing, and no thumbnail is made.
        try { _thumbGate.Wait(); } catch (ObjectDisposedException) { return null; }
        try
        {
            var psi = new ProcessStartInfo(_ffmpeg)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-hide_banner"); psi.ArgumentList.Add("-loglevel"); psi.ArgumentList.Add("error");
            psi.ArgumentList.Add("-f"); psi.ArgumentList.Add("rawvideo");
            psi.ArgumentList.Add("-pix_fmt"); psi.ArgumentList.Add("bgr24");
            psi.ArgumentList.Add("-s"); psi.ArgumentList.Add($"{f.Width}x{f.Height}");
            psi.ArgumentList.Add("-i"); psi.ArgumentList.Add("-");
            psi.ArgumentList.Add("-frames:v"); psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-q:v"); psi.ArgumentList.Add("4");
            psi.ArgumentList.Add("-f"); psi.ArgumentList.Add("mjpeg");
            psi.ArgumentList.Add(outPath);
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Exactly one raw frame of width*height*3 bytes is written. Closing stdin marks the
            // end of the input for ffmpeg.
            p.StandardInput.BaseStream.Write(f.Bgr);
            p.StandardInput.Close();
            // A run that takes longer than 15 seconds is killed, and no thumbnail is returned.
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return null; }
            if (p.ExitCode != 0) return null;
            return outPath;
        }
        catch { return null; }
        finally { _thumbGate.Release(); }
    }

    public void Dispose()
    {
        // StopAll empties the recorder map first and disposes what it stopped, so the loop below
        // only sees recorders started after that point.
        StopAll();
        _thumbGate.Dispose();
        lock (_lock)
        {
            foreach (var r in _recorders.Values) r.Dispose();
            _recorders.Clear();
        }
        _detector?.Dispose();
    }
}
