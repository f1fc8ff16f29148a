using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(CamEye.Tests.TestApp))]

namespace CamEye.Tests;

/// <summary>The program's App (its theme and data templates) on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CamEye.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
