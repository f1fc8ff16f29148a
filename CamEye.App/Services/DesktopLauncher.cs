using System.Diagnostics;

namespace CamEye.App.Services;

/// <summary>Hands a file to the desktop's default application, as Settings opens the storage folder.</summary>
public static class DesktopLauncher
{
    /// <summary>Throws when the launcher can't be started.</summary>
    public static void Open(string path)
    {
        // ArgumentList passes the path as one argument, so spaces in it are not split.
        var launcher = OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open";
        Process.Start(new ProcessStartInfo(launcher) { ArgumentList = { path } })?.Dispose();
    }
}
