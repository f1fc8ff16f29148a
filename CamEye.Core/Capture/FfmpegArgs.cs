using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CamEye.Core.Capture;

public static class FfmpegArgs
{
    // RTSP reads must always carry an I/O timeout so a dead camera can't hang
    // ffmpeg (and the UI thread waiting on it). 10 s is ample for handshake on a
    // LAN/WAN yet short enough that Cancel/reconnect stay responsive.
    internal const string TimeoutMicroseconds = "10000000";

    public static bool IsRtsp(string url) =>
        url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the input-side option list (placed before `-i`). `timeoutFlag` is the
    /// client-specific microsecond option ("-timeout" modern / "-stimeout" older) or
    /// null if neither is supported — older builds then rely on SIGKILL watchers.
    /// </summary>
    public static List<string> ForInput(string url, string transport, string? timeoutFlag)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error" };
        if (IsRtsp(url))
        {
            args.Add("-rtsp_transport");
            // Any transport value other than "udp" falls back to TCP.
            args.Add(transport == "udp" ? "udp" : "tcp");
            // The timeout is applied only to RTSP input, and only when the probe found a supported
            // flag.
            if (timeoutFlag is not null) { args.Add(timeoutFlag); args.Add(TimeoutMicroseconds); }
        }
        return args;
    }

    private static readonly object ProbeLock = new();
    private static string? _detectedTimeoutFlag;
    private static bool _probed;

    /// <summary>
    /// Runs `ffmpeg -hide_banner -h full` once and detects which I/O-timeout option
    /// the client actually has. Newer (7/8) use "-timeout", many 6/5 builds use
    /// "-stimeout", some none. Cached, and safe on any failure (returns null → no
    /// flag, still SIGKILL-watched).
    /// </summary>
    public static string? DetectTimeoutFlag(string ffmpeg)
    {
        // The lock makes concurrent first callers run the probe only once; every later call
        // returns the cached result, including a null result.
        lock (ProbeLock)
        {
            if (_probed) return _detectedTimeoutFlag;
            // The flag is set before probing so that a failed probe is not retried; the cache is
            // shared process-wide, whatever ffmpeg path is passed in later.
            _probed = true;
            _detectedTimeoutFlag = Probe(ffmpeg);
            return _detectedTimeoutFlag;
        }
    }

    internal static void SetDetectedTimeoutFlagForTests(string? flag, bool probed = true)
    {
        lock (ProbeLock) { _probed = probed; _detectedTimeoutFlag = flag; }
    }

    private static string? Probe(string ffmpeg)
    {
        string help;
        try
        {
            var psi = new ProcessStartInfo(ffmpeg)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-hide_banner");
            psi.ArgumentList.Add("-h");
            psi.ArgumentList.Add("full");
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Stdout is read to the end before waiting, so a full pipe cannot deadlock the child.
            // Stderr is redirected but never read.
            help = p.StandardOutput.ReadToEndAsync().GetAwaiter().GetResult();
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return null; }
        }
        catch { return null; }

        // The word-boundary match keeps "-timeout" from matching inside longer option names;
        // "-timeout" is checked before "-stimeout" and wins when both exist.
        if (Regex.IsMatch(help, @"(^|\s)-timeout(\s|$)", RegexOptions.Multiline)) return "-timeout";
        if (Regex.IsMatch(help, @"(^|\s)-stimeout(\s|$)", RegexOptions.Multiline)) return "-stimeout";
        return null;
    }
}
