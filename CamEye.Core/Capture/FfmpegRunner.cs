using System.Diagnostics;

namespace CamEye.Core.Capture;

public static class FfmpegRunner
{
    private static string? _cachedPath;
    private static string? _cachedFor;

    /// <summary>
    /// Locates ffmpeg in precedence order: explicit path, app directory, app/ffmpeg,
    /// app/bin, LocalAppData bootstrap dir, then PATH. Returns null if not found.
    /// A found path is cached for the explicit path it was found with.
    /// </summary>
    public static string? FindFfmpeg(string? explicitPath)
    {
        // A found path is cached while explicitPath stays the same; a new explicitPath (a path
        // saved in Settings) or an earlier miss searches again. The fields are not locked.
        if (_cachedPath != null && _cachedFor == explicitPath) return _cachedPath;
        _cachedFor = explicitPath;

        var candidates = new List<string?>();
        if (!string.IsNullOrWhiteSpace(explicitPath)) candidates.Add(explicitPath);
        var appDir = AppContext.BaseDirectory;
        var exeName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        candidates.Add(Path.Combine(appDir, exeName));
        candidates.Add(Path.Combine(appDir, "ffmpeg", exeName));
        candidates.Add(Path.Combine(appDir, "bin", exeName));
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            candidates.Add(Path.Combine(local, "CamEye", "ffmpeg", exeName));
        }

        // File-based candidates are checked in insertion order, and the PATH search runs only if
        // none of them exist.
        _cachedPath = candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && File.Exists(c))
                      ?? Which(exeName);
        return _cachedPath;
    }

    private static string? Which(string name)
    {
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in paths)
        {
            // Each PATH entry is trimmed to tolerate spaces around the separators.
            var full = Path.Combine(dir.Trim(), name);
            if (File.Exists(full)) return full;
        }
        return null;
    }

    public static async Task<bool> VerifyAsync(string ffmpeg)
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpeg, "-version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // Neither output stream is read, so a large -version output could fill a pipe before
            // exit; the result depends only on the exit code.
            await p.WaitForExitAsync();
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public static string? Version(string ffmpeg)
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpeg, "-version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            // "ffmpeg version 7.x.x..."
            var line = p.StandardOutput.ReadLine();
            // A process that does not exit within 5 s is killed, but the line already read is
            // still returned.
            if (!p.WaitForExit(5000))
            {
                try { p.Kill(); } catch { }
            }
            return line;
        }
        catch
        {
            return null;
        }
    }
}
