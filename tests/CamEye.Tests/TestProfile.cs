using System.Runtime.CompilerServices;

namespace CamEye.Tests;

/// <summary>
/// Points the user profile (settings.json, the database, the default storage folder) at a
/// temporary folder before any test runs, so tests never touch the real profile.
/// </summary>
internal static class TestProfile
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cameye-tests-" + Environment.ProcessId);

    /// <summary>.NET gives an empty ApplicationData path when the folder does not exist, so it is created.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
    }

    /// <summary>A new empty folder under the temporary profile.</summary>
    public static string NewDir(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
