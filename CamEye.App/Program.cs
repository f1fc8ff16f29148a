using Avalonia;

namespace CamEye.App;

internal static class Program
{
    /// <summary>Starts the desktop program: Avalonia's classic desktop lifetime with the main window.</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
